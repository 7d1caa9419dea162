/*
 * Grants a set number of dashes whenever the player is checked for swimming underwater, if a
 * SetWaterDashesEntity is in the scene and was placed enabled. All configuration and state are
 * static, so the most recently constructed entity's values apply to every player. While a water
 * dash is active the hair takes the configured colour and each dash frame emits light-blue
 * particles. The state ends when a dash finishes with a count other than the granted one, on
 * death, or on a level load flagged isFromLoader; player rendering also draws the
 * WaterDashParticle list.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;
using System;
using static Celeste.Player;
using Celeste.Mod.ScuffedHelper;

namespace Celeste.Mod.ScuffedHelper
{
    [CustomEntity("ScuffedHelper/SetWaterDashesEntity")]
    [Tracked(false)]
    internal class SetWaterDashesEntity : Entity
    {
        /// <summary>
        /// Dashes granted per refill; default 3.
        /// </summary>
        public static int numDashes;
        public static bool persistent = false;
        public static bool enabled = false;
        public static bool isWaterDash = false;
        public static string hairColour;

        /// <summary>
        /// Stays set after the first refill until a level load flagged isFromLoader; WaterBerry
        /// removes itself once this is true.
        /// </summary>
        public static bool hasTouchedWater = false;

        /// <summary>
        /// Particles per dash update, and the largest per-channel jitter in 0 to 255 units around
        /// LightSkyBlue.
        /// </summary>
        const int pixelCount = 5;
        const int colourRange = 10;

        /// <summary>
        /// The fields are static, so constructing a second entity overwrites the first one's
        /// settings.
        /// </summary>
        public SetWaterDashesEntity(EntityData data, Microsoft.Xna.Framework.Vector2 offset) : base(data.Position + offset)
        {
            numDashes = data.Int("waterDashes", 3);
            persistent = data.Bool("isPersistent", false);
            enabled = data.Bool("isEnabled", false);
            hairColour = data.Attr("waterDashHairColour", "#0000FF");
        }

        public static void Load()
        {
            On.Celeste.Player.SwimUnderwaterCheck += modSwimUnderwaterCheck;
            On.Celeste.Player.DashUpdate += modDashUpdate;
            On.Celeste.Player.DashEnd += modDashEnd;
            On.Celeste.Player.Render += modRender;
            On.Celeste.Player.Die += modDie;
            On.Celeste.Level.LoadLevel += modLoadLevel;

        }
        public static void Unload()
        {
            On.Celeste.Player.SwimUnderwaterCheck -= modSwimUnderwaterCheck;
            On.Celeste.Player.DashUpdate -= modDashUpdate;
            On.Celeste.Player.DashEnd -= modDashEnd;
            On.Celeste.Player.Render -= modRender;
            On.Celeste.Player.Die -= modDie;
            On.Celeste.Level.LoadLevel -= modLoadLevel;
        }

        /// <summary>
        /// A scene with no tracked entity turns the feature off; if still enabled, the dash count
        /// is set, not added, to numDashes before the original check runs.
        /// </summary>
        static bool modSwimUnderwaterCheck(On.Celeste.Player.orig_SwimUnderwaterCheck orig, Player self)
        {
            try
            {
                if (self.Scene.Tracker.GetEntities<SetWaterDashesEntity>().Count == 0)
                {
                    enabled = false;
                }
            }
            catch (KeyNotFoundException)
            {
                // A tracker lookup that throws is treated the same as no entity being present.
                enabled = false;
            }
            if(enabled)
            {
                self.Dashes = numDashes;
                isWaterDash = true;
                hasTouchedWater = true;
            }
            return orig(self);
        }

        static void modRender(On.Celeste.Player.orig_Render orig, Player self)
        {
            if (isWaterDash)
            {
                self.Hair.Color = HexToColor(hairColour);
            }

            // Iterates a copy because each particle's Render removes itself from, and adds to, the
            // shared list; drawing before orig puts particles behind the player.
            List<WaterDashParticle> particlesToRender = new List<WaterDashParticle>(WaterDashParticle.waterDashParticles);
            foreach (WaterDashParticle particle in particlesToRender)
            {
                particle.Render();
            }

            orig(self);
        }


        static int modDashUpdate(On.Celeste.Player.orig_DashUpdate orig, Player self)
        {
            if (isWaterDash)
            {
                for (int i = 0; i < pixelCount; i++)
                {
                    Random random = new Random();
                    // Each channel shifts by Next(-10, 10) / 255, from -10/255 to 9/255, since the
                    // upper bound is exclusive.
                    Color col = new Color(Color.LightSkyBlue.ToVector3() + new Vector3(random.Next(-colourRange, colourRange) / 255f, random.Next(-colourRange, colourRange) / 255f, random.Next(-colourRange, colourRange) / 255f));
                    Level level = self.Scene as Level;

                    ParticleType edgeParticle = new ParticleType
                    {
                        Color = col,
                        Color2 = Color.Transparent,
                        ColorMode = ParticleType.ColorModes.Fade,
                        LifeMin = 1f,
                        LifeMax = 1.5f,
                        SpeedMin = -30f,
                        SpeedMax = -50f,
                        Size = 1f
                    };
                    // Emitted within 4 pixels of the player's centre on each axis, heading up at
                    // -π/2.
                    level.ParticlesFG.Emit(edgeParticle, self.Center + Calc.Range(Calc.Random, Vector2.One * -4f, Vector2.One * 4f), -(float)Math.PI / 2);
                }
            }
            return orig(self);
        }

        static void modDashEnd(On.Celeste.Player.orig_DashEnd orig, Player self)
        {
            orig(self);
            // Once the count no longer equals numDashes, say 3 granted and 2 left, the water state
            // ends until another refill.
            if (self.Dashes != numDashes) isWaterDash = false;
        }

        static void modLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader)
        {
            orig(self, playerIntro, isFromLoader);
            // Only a load flagged isFromLoader clears both flags; other level loads keep them.
            if (isFromLoader)
            {
                hasTouchedWater = false;
                isWaterDash = false;
            }
        }

        static PlayerDeadBody modDie(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            isWaterDash = false;
            return orig(self, direction, evenIfInvincible, registerDeathInStats);
        }

        /// <summary>
        /// Expects six hex digits once any '#' is removed: "#0000FF" gives r 0, g 0, b 255; shorter
        /// strings throw from Substring, later digits are ignored, and alpha is fully opaque.
        /// </summary>
        public static Color HexToColor(string hexString)
        {
            //replace # occurences
            if (hexString.IndexOf('#') != -1)
                hexString = hexString.Replace("#", "");

            int r, g, b = 0;
            r = int.Parse(hexString.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            g = int.Parse(hexString.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            b = int.Parse(hexString.Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

            return new Color(r, g, b);
        }
    }
}
