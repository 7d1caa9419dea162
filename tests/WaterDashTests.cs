/*
 * Checks the water dash. Swimming with an enabled SetWaterDashesEntity in the room sets the
 * player's dashes and the static flags isWaterDash and hasTouchedWater, and colours the hair. The
 * tests also cover the dash particles, and which events clear the flags: death, DashEnd after a
 * dash is spent, and a load from the loader.
 */
using Celeste;
using Celeste.Mod.ScuffedHelper;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace ScuffedHelper.Tests
{
    public class WaterDashTests : ModTest
    {
        /// <summary>
        /// Sets 4 water dashes and green hair; enabled can be turned off for the disabled case.
        /// </summary>
        private static EntityData Setter(bool enabled = true) =>
            Data("SetWaterDashesEntity", 0, 0, 0, 0, ("waterDashes", 4), ("isEnabled", enabled), ("waterDashHairColour", "#00FF00"));

        private Player SwimmingPlayer(params EntityData[] entities)
        {
            Player player = Load(entities);
            WaterAround(player);
            player.SwimUnderwaterCheck();
            return player;
        }

        [Fact]
        public void SwimmingStartsAWaterDashThatColoursHairAndEmitsParticles()
        {
            Player player = SwimmingPlayer(Setter());
            Assert.Equal(4, player.Dashes);
            Assert.True(SetWaterDashesEntity.hasTouchedWater);
            player.Render();
            Assert.Equal(new Color(0, 255, 0), player.Hair.Color);
            // One DashUpdate during a water dash emits 5 particles, each bluer than it is red.
            player.DashUpdate();
            Assert.Equal(5, Level.ParticlesFG.Emitted.Count);
            Assert.All(Level.ParticlesFG.Emitted, particle => Assert.True(particle.Type.Color.B > particle.Type.Color.R));
            player.Die(Vector2.UnitX);
            Assert.False(SetWaterDashesEntity.isWaterDash);
        }

        [Fact]
        public void WaterDashParticleIsDrawnInItsColourAndFades()
        {
            Player player = Load();
            // The particle is built but never added to the level, yet each player Render draws it,
            // at alpha 0.5 and then 0.48.
            new WaterDashParticle(Vector2.Zero, Color.Blue, 0.5f, duplicate: false);
            player.Render();
            player.Render();
            Assert.Equal(new[] { Color.Blue * 0.5f, Color.Blue * 0.48f }, Draw.Drawn.FindAll(drawing => drawing.What == "pixel").ConvertAll(drawing => drawing.Color));
        }

        [Fact]
        public void DashEndEndsTheWaterDashOnlyOnceADashIsSpent()
        {
            Player player = SwimmingPlayer(Setter());
            // DashEnd with the full 4 dashes keeps the water dash; after one dash is spent, the
            // next DashEnd ends it.
            player.DashEnd();
            Assert.True(SetWaterDashesEntity.isWaterDash);
            player.Dashes--;
            player.DashEnd();
            Assert.False(SetWaterDashesEntity.isWaterDash);
        }

        [Fact]
        public void LoaderLoadClearsTheWaterDashButARoomChangeKeepsIt()
        {
            SwimmingPlayer(Setter());
            // A room transition not from the loader keeps both flags, while a loader load clears
            // both.
            Level.LoadLevel(Player.IntroTypes.Transition, isFromLoader: false);
            Assert.True(SetWaterDashesEntity.isWaterDash && SetWaterDashesEntity.hasTouchedWater);
            Level.LoadLevel(Player.IntroTypes.None, isFromLoader: true);
            Assert.False(SetWaterDashesEntity.isWaterDash || SetWaterDashesEntity.hasTouchedWater);
        }

        [Fact]
        public void SwimCheckChangesNothingWhenDisabledOrWithoutTheEntityInTheRoom()
        {
            Assert.Equal(1, SwimmingPlayer(Setter(enabled: false)).Dashes);
            // The setter is only constructed here, not loaded; the room is then reloaded with no
            // entities, so swimming leaves the single dash and isWaterDash false.
            new SetWaterDashesEntity(Setter(), Vector2.Zero);
            Level.Session.LevelData.Entities.Clear();
            Level.Reload();
            Player player = Level.Tracker.GetEntity<Player>();
            WaterAround(player);
            player.SwimUnderwaterCheck();
            Assert.Equal(1, player.Dashes);
            Assert.False(SetWaterDashesEntity.isWaterDash);
        }
    }
}
