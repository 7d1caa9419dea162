/*
 * Places a faded sleeping-player marker that rides solids and jump-throughs as a static mover and
 * acts as a respawn point. A hook on Player.Die replaces the dead body's DeathAction with this
 * entity's RespawnPlayer. That method spawns a fresh player here with the respawn intro and a
 * screen wipe, except when the level holds a retry corpse, where it reloads as usual.
 */
using Celeste.Mod.Entities;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FMOD.Studio;
using Monocle;
using MonoMod;
using MonoMod.Utils;
using MonoMod.Cil;
using MonoMod.ModInterop;
using MonoMod.RuntimeDetour;
using System.Reflection;
using System.Reflection.Emit;
using Cil = Mono.Cecil.Cil;

namespace Celeste.Mod.ScuffedHelper{
    [CustomEntity("ScuffedHelper/MovableRespawn")]
    [Tracked(false)]
    class MovableRespawn : Entity{
        Monocle.MTexture texture;
        Vector2 imageOffset;
        bool flipped;
        /// <summary>
        /// Private static Level.LoadNewPlayer, invoked by reflection to build a player at a given
        /// position and sprite mode.
        /// </summary>
        private static MethodInfo levelLoadNewPlayer = typeof(Level).GetMethod("LoadNewPlayer", BindingFlags.Static | BindingFlags.NonPublic);
        public MovableRespawn(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset){
            texture = GFX.Game["characters/player/sleep00"];
            // A high depth keeps the marker drawn behind most entities.
            Depth = 9999;
            flipped = data.Bool("flipped", false);
            Collider = new Hitbox(13f, 17f, -7f, -1f);
            Add(new StaticMover
            {
                OnShake = OnShake,
                SolidChecker = IsRiding,
                JumpThruChecker = IsRiding
            });
        }
        public static void Load(){
            On.Celeste.Player.Die += modPlayerDie;
        }
        public static void Unload(){
            On.Celeste.Player.Die -= modPlayerDie;
        }
        private static PlayerDeadBody modPlayerDie(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            Level level = self.Scene as Level;
            PlayerDeadBody deadBody = orig.Invoke(self, direction, evenIfInvincible, registerDeathInStats);
            // The Tracker returns the first tracked MovableRespawn, so with several in a room only
            // one becomes the respawn point. With none, or when orig returned no body, the default
            // death action stays.
            MovableRespawn movableRespawn = level.Tracker.GetEntity<MovableRespawn>();
            if (movableRespawn != null && deadBody != null){
                deadBody.DeathAction = movableRespawn.RespawnPlayer;
            }
            return deadBody;
        }
        public void RespawnPlayer(){
            Level level = Scene as Level;
            // A retry corpse bypasses the custom spawn and reloads the level.
            if(level.RetryPlayerCorpse != null){
                level.Reload();
                return;
            }
            // Sprite mode follows the session's backpack flag. The spawn point is 1 pixel right
            // and 16 down from this entity's position.
            PlayerSpriteMode mode = (level.Session.Inventory.Backpack ? PlayerSpriteMode.Madeline : PlayerSpriteMode.MadelineNoBackpack);
            // LoadNewPlayer is static, so the target passed to Invoke is ignored.
            Player player = (Player)levelLoadNewPlayer.Invoke(this, new object[]{(Position + new Vector2(1f, 16f)), mode});
            player.IntroType = Player.IntroTypes.Respawn;
            Scene.Add(player);
            level.DoScreenWipe(wipeIn: true, null);
        }
        public static void modDeathEnd(ILContext il){
            ILCursor cursor = new ILCursor(il);
            while (cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdftn(typeof(Level), "Reload"))){
                Level level = Engine.Scene as Level;
                level.Update();
            }
        }
        /// <summary>
        /// Shake amounts accumulate into imageOffset, which only Render applies; the hitbox does
        /// not move.
        /// </summary>
        private void OnShake(Vector2 amount)
        {
            imageOffset += amount;
        }
        /// <summary>
        /// CollideCheckOutside counts a solid only if the marker is not already inside it, so a
        /// solid it overlaps is not ridden.
        /// </summary>
        private bool IsRiding(Solid solid)
        {
            return CollideCheckOutside(solid, Position + Vector2.UnitY);
        }

        private bool IsRiding(JumpThru jumpThru)
        {
            return CollideCheck(jumpThru, Position + Vector2.UnitY);
        }

        public override void Update(){
            base.Update();
        }
        /// <summary>
        /// The offset is applied only while drawing. The sleep frame is drawn at 30% alpha and
        /// mirrored when flipped, then Position is restored.
        /// </summary>
        public override void Render(){
            Vector2 orig = Position;
            Position += imageOffset;
            texture.DrawCentered(Position + Vector2.UnitX, new Color(1f, 1f, 1f, 0.3f), 1f, 0f, flipped ? Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally : Microsoft.Xna.Framework.Graphics.SpriteEffects.None);
            base.Render();
            Position = orig;
        }
        public static PlayerDeadBody Mod_PlayerDie(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            return orig.Invoke(self, direction, evenIfInvincible, registerDeathInStats);
        }
    }
}
