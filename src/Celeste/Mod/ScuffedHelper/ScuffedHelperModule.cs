/*
 * Mod entry point: keeps the module instance and typed views of its settings, session and save
 * data. Load registers every helper's static hooks plus shared hooks for level loading, player
 * death and water surface rays, and Unload removes the same set. Each level load also stamps
 * LastLoadTime, which PushPuzzleBlock uses as the zero point of its animation.
 */
using System;
using ScuffedHelperCode;
using MonoMod.ModInterop;

namespace Celeste.Mod.ScuffedHelper;

public class ScuffedHelperModule : EverestModule
{
    public static ScuffedHelperModule Instance { get; private set; }

    public override Type SettingsType => typeof(ScuffedHelperModuleSettings);
    /// <summary>
    /// Casts the base fields to this module's types; valid only once the constructor has set
    /// Instance.
    /// </summary>
    public static ScuffedHelperModuleSettings Settings => (ScuffedHelperModuleSettings)Instance._Settings;

    public override Type SessionType => typeof(ScuffedHelperModuleSession);
    public static ScuffedHelperModuleSession Session => (ScuffedHelperModuleSession)Instance._Session;

    public override Type SaveDataType => typeof(ScuffedHelperModuleSaveData);
    public static ScuffedHelperModuleSaveData SaveData => (ScuffedHelperModuleSaveData)Instance._SaveData;

    /// <summary>
    /// Wall-clock time of the last level load; holds DateTime's default until a level loads.
    /// </summary>
    public static DateTime LastLoadTime = new DateTime();

    public ScuffedHelperModule()
    {
        Instance = this;
        Logger.SetLogLevel(nameof(ScuffedHelperModule), LogLevel.Verbose);
    }

    public override void Load()
    {
        SetWaterDashesEntity.Load();
        WaterBerry.Load();
        MovableRespawn.Load();
        FourSurfaceWater.Load();
        ScuffedHelperCode.RandomSpinner.Load();
        // Each += here has a matching -= in Unload; a hook without its pair would stay attached
        // after the mod unloads.
        On.Celeste.Level.LoadLevel += Mod_LoadLevel;
        On.Celeste.Player.Die += MovableRespawn.Mod_PlayerDie;
        On.Celeste.Water.Ray.Reset += FourSurfaceWater.CustomSurface.Mod_RayReset;
    }

    public override void Unload()
    {
        SetWaterDashesEntity.Unload();
        WaterBerry.Unload();
        MovableRespawn.Unload();
        FourSurfaceWater.Unload();
        ScuffedHelperCode.RandomSpinner.Unload();
        On.Celeste.Level.LoadLevel -= Mod_LoadLevel;
        On.Celeste.Player.Die -= MovableRespawn.Mod_PlayerDie;
        On.Celeste.Water.Ray.Reset -= FourSurfaceWater.CustomSurface.Mod_RayReset;
    }

    private void Mod_LoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader)
    {
        // The original runs first, so the timestamp marks the end of loading.
        orig(self, playerIntro, isFromLoader);
        LastLoadTime = DateTime.Now;
    }
}
