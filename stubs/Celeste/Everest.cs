// Stand-in for Everest, the mod loader (not served here): module registration, CustomEntity
// names, logging; and the namespaces the mod only imports.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Celeste.Mod
{
    public class EverestModuleSettings
    {
    }

    public class EverestModuleSession
    {
    }

    public class EverestModuleSaveData
    {
    }

    public abstract class EverestModule
    {
        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public virtual Type SaveDataType => null;
        public EverestModuleSettings _Settings;
        public EverestModuleSession _Session;
        public EverestModuleSaveData _SaveData;

        public abstract void Load();

        public abstract void Unload();
    }

    public static class Everest
    {
        /// <summary>Entity name from a [CustomEntity] to the type a level builds for it.</summary>
        public static readonly Dictionary<string, Type> EntityTypes = new();

        public static void Register(EverestModule module)
        {
            // Settings start as new instances here, while Everest loads a module's saved settings
            // when it registers it.
            module._Settings = (EverestModuleSettings)Create(module.SettingsType);
            module._Session = (EverestModuleSession)Create(module.SessionType);
            module._SaveData = (EverestModuleSaveData)Create(module.SaveDataType);
            foreach (Type type in module.GetType().Assembly.GetTypes())
                foreach (Entities.CustomEntityAttribute attribute in type.GetCustomAttributes<Entities.CustomEntityAttribute>())
                    foreach (string id in attribute.IDs)
                        EntityTypes[id] = type;
            module.Load();
        }

        public static void Unregister(EverestModule module) => module.Unload();

        private static object Create(Type type) => type == null ? null : Activator.CreateInstance(type);
    }

    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warn,
        Error
    }

    public static class Logger
    {
        private static readonly Dictionary<string, LogLevel> levels = new();

        public static void SetLogLevel(string tag, LogLevel level) => levels[tag] = level;

        public static void Log(string tag, string text) => Log(LogLevel.Verbose, tag, text);

        public static void Log(LogLevel level, string tag, string text)
        {
            if (level >= (levels.TryGetValue(tag, out LogLevel min) ? min : LogLevel.Info))
                Console.WriteLine($"({level}) [{tag}] {text}");
        }
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute
    {
        public readonly string[] IDs;

        public CustomEntityAttribute(params string[] ids)
        {
            IDs = ids;
        }
    }
}

namespace Celeste.Mod.Helpers
{
    /// <summary>Stand-in: the mod only imports this namespace.</summary>
    public static class HelpersNamespace
    {
    }
}

namespace FMOD.Studio
{
    /// <summary>Stand-in for the audio library: the mod only imports this namespace.</summary>
    public class EventInstance
    {
    }
}
