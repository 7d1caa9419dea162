/*
 * Checks WaterBerry: it gets the mod's sprite while a plain Strawberry keeps the game's, it sends
 * up a particle on a fixed frame count, and it is removed once the player has touched water with a
 * water-dash setter in the room.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod.ScuffedHelper;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace ScuffedHelper.Tests
{
    public class WaterBerryTests : ModTest
    {
        [Fact]
        public void WaterBerryGetsItsOwnSpriteWhileAPlainStrawberryKeepsItsOwn()
        {
            Load(Data("WaterBerry", 20, 0, 0, 0));
            // The plain berry shows the sprite change is limited to WaterBerry, and the count of 2
            // shows the tracker also lists WaterBerry under Strawberry.
            Strawberry plain = Add(new Strawberry(Data("strawberry", 40, 0, 0, 0), Vector2.Zero, new EntityID("a", 2)));
            Sprite sprite = Level.Tracker.GetEntity<WaterBerry>().Components.Get<Sprite>();
            Assert.Equal("collectables/ScuffedHelper/waterberry/", sprite.Path);
            Assert.Equal("idle", sprite.CurrentAnimationID);
            Assert.Equal("collectables/strawberry/", plain.Components.Get<Sprite>().Path);
            Assert.Equal(2, Level.Tracker.GetEntities<Strawberry>().Count);
        }

        [Fact]
        public void ParticleRisesOnTheFirstFrameAndEveryFifthAfter()
        {
            Load(Data("WaterBerry", 20, 0, 0, 0));
            WaterBerry berry = Level.Tracker.GetEntity<WaterBerry>();
            // Over 11 updates the running particle count reaches 1 on the first, 2 on the sixth
            // and 3 on the eleventh: one particle at once, then one every fifth update.
            int[] emitted = Enumerable.Range(0, 11).Select(_ =>
            {
                berry.Update();
                return Level.ParticlesFG.Emitted.Count;
            }).ToArray();
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 2, 2, 2, 2, 2, 3 }, emitted);
            // The direction is -π/2, upward since screen Y grows downward, compared to 4 decimals.
            Assert.All(Level.ParticlesFG.Emitted, particle => Assert.Equal(-MathF.PI / 2, particle.Direction, 4));
        }

        [Fact]
        public void BerryIsRemovedOnlyOnceWaterWasTouched()
        {
            // The berry is still present two frames after load, and it is removed within two
            // frames of the player swimming.
            Player player = Load(Data("SetWaterDashesEntity", 0, 0, 0, 0, ("isEnabled", true)), Data("WaterBerry", 20, 0, 0, 0));
            WaterBerry berry = Level.Tracker.GetEntity<WaterBerry>();
            Frames(2);
            Assert.Contains(berry, Level.Entities);
            WaterAround(player);
            player.SwimUnderwaterCheck();
            Frames(2);
            Assert.DoesNotContain(berry, Level.Entities);
        }
    }
}
