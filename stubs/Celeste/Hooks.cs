// Stand-in for the hook assembly Everest generates (not served here): for each hooked method an
// orig_X and hook_X delegate and an event in On.Celeste, and the IL events in IL.Celeste.
using System.Collections.Generic;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;
using Game = Celeste;

namespace On
{
    /// <summary>
    /// The hooks of one method: the hook added last runs first, and its orig calls the next one;
    /// the last orig is the method's own body.
    /// </summary>
    internal class Hooks<TOrig, THook>
    {
        private readonly List<THook> hooks = new();
        private readonly System.Func<THook, TOrig, TOrig> bind;

        public Hooks(System.Func<THook, TOrig, TOrig> bind)
        {
            this.bind = bind;
        }

        public void Add(THook hook) => hooks.Add(hook);

        public void Remove(THook hook)
        {
            int index = hooks.LastIndexOf(hook);
            if (index >= 0)
                hooks.RemoveAt(index);
        }

        public TOrig Chain(TOrig body)
        {
            foreach (THook hook in hooks)
                body = bind(hook, body);
            return body;
        }
    }
}

namespace On.Celeste
{
    public static class Level
    {
        public delegate void orig_LoadLevel(Game.Level self, Game.Player.IntroTypes playerIntro, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, Game.Level self, Game.Player.IntroTypes playerIntro, bool isFromLoader);
        internal static readonly Hooks<orig_LoadLevel, hook_LoadLevel> LoadLevelHooks = new((hook, orig) => (self, intro, fromLoader) => hook(orig, self, intro, fromLoader));
        public static event hook_LoadLevel LoadLevel { add => LoadLevelHooks.Add(value); remove => LoadLevelHooks.Remove(value); }
    }

    public static class Player
    {
        public delegate Game.PlayerDeadBody orig_Die(Game.Player self, Microsoft.Xna.Framework.Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate Game.PlayerDeadBody hook_Die(orig_Die orig, Game.Player self, Microsoft.Xna.Framework.Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        internal static readonly Hooks<orig_Die, hook_Die> DieHooks = new((hook, orig) => (self, direction, invincible, stats) => hook(orig, self, direction, invincible, stats));
        public static event hook_Die Die { add => DieHooks.Add(value); remove => DieHooks.Remove(value); }

        public delegate bool orig_SwimUnderwaterCheck(Game.Player self);
        public delegate bool hook_SwimUnderwaterCheck(orig_SwimUnderwaterCheck orig, Game.Player self);
        internal static readonly Hooks<orig_SwimUnderwaterCheck, hook_SwimUnderwaterCheck> SwimUnderwaterCheckHooks = new((hook, orig) => self => hook(orig, self));
        public static event hook_SwimUnderwaterCheck SwimUnderwaterCheck { add => SwimUnderwaterCheckHooks.Add(value); remove => SwimUnderwaterCheckHooks.Remove(value); }

        public delegate int orig_DashUpdate(Game.Player self);
        public delegate int hook_DashUpdate(orig_DashUpdate orig, Game.Player self);
        internal static readonly Hooks<orig_DashUpdate, hook_DashUpdate> DashUpdateHooks = new((hook, orig) => self => hook(orig, self));
        public static event hook_DashUpdate DashUpdate { add => DashUpdateHooks.Add(value); remove => DashUpdateHooks.Remove(value); }

        public delegate void orig_DashEnd(Game.Player self);
        public delegate void hook_DashEnd(orig_DashEnd orig, Game.Player self);
        internal static readonly Hooks<orig_DashEnd, hook_DashEnd> DashEndHooks = new((hook, orig) => self => hook(orig, self));
        public static event hook_DashEnd DashEnd { add => DashEndHooks.Add(value); remove => DashEndHooks.Remove(value); }

        public delegate void orig_Render(Game.Player self);
        public delegate void hook_Render(orig_Render orig, Game.Player self);
        internal static readonly Hooks<orig_Render, hook_Render> RenderHooks = new((hook, orig) => self => hook(orig, self));
        public static event hook_Render Render { add => RenderHooks.Add(value); remove => RenderHooks.Remove(value); }
    }

    public static class Water
    {
        public delegate void orig_RenderDisplacement(Game.Water self);
        public delegate void hook_RenderDisplacement(orig_RenderDisplacement orig, Game.Water self);
        internal static readonly Hooks<orig_RenderDisplacement, hook_RenderDisplacement> RenderDisplacementHooks = new((hook, orig) => self => hook(orig, self));
        public static event hook_RenderDisplacement RenderDisplacement { add => RenderDisplacementHooks.Add(value); remove => RenderDisplacementHooks.Remove(value); }

        public static class Ray
        {
            public delegate void orig_Reset(Game.Water.Ray self, float percent);
            public delegate void hook_Reset(orig_Reset orig, Game.Water.Ray self, float percent);
            internal static readonly Hooks<orig_Reset, hook_Reset> ResetHooks = new((hook, orig) => (self, percent) => hook(orig, self, percent));
            public static event hook_Reset Reset { add => ResetHooks.Add(value); remove => ResetHooks.Remove(value); }
        }

        public static class Surface
        {
            public delegate void orig_Update(Game.Water.Surface self);
            public delegate void hook_Update(orig_Update orig, Game.Water.Surface self);
            internal static readonly Hooks<orig_Update, hook_Update> UpdateHooks = new((hook, orig) => self => hook(orig, self));
            public static event hook_Update Update { add => UpdateHooks.Add(value); remove => UpdateHooks.Remove(value); }
        }
    }
}

namespace IL.Celeste
{
    public static class Strawberry
    {
        private static readonly MethodBase added = typeof(Game.Strawberry).GetMethod(nameof(Game.Strawberry.Added));
        public static event ILContext.Manipulator Added { add => HookEndpointManager.Modify(added, value); remove => HookEndpointManager.Unmodify(added, value); }
    }

    public static class Water
    {
        public static class Surface
        {
            /// <summary>The body that the On hooks of Update end in.</summary>
            private static readonly MethodBase update = typeof(Game.Water.Surface).GetMethod("orig_Update", BindingFlags.NonPublic | BindingFlags.Instance);
            public static event ILContext.Manipulator Update { add => HookEndpointManager.Modify(update, value); remove => HookEndpointManager.Unmodify(update, value); }
        }
    }
}
