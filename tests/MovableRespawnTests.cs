/*
 * Checks the MovableRespawn marker. It carries along whatever it stands on, and after death the
 * player is brought back at the marker. Two cases fall back to a plain level reload instead: a
 * retry corpse, or a room with no marker. The last test checks how the marker is drawn. DieAndWait
 * kills the player, runs 65 update-and-render frames through ModTest.Frames, and then returns
 * whichever player the tracker holds.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.ScuffedHelper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Xunit;

namespace ScuffedHelper.Tests
{
    public class MovableRespawnTests : ModTest
    {
        /// <summary>
        /// Every marker stands at y=40, so the platforms the tests add at y=56 lie under it.
        /// </summary>
        private static EntityData Marker(float x, params (string, object)[] values) => Data("MovableRespawn", x, 40, 0, 0, values);

        /// <summary>Kills the player and waits out the death animation; returns the player then in the level.</summary>
        private Player DieAndWait(Player player)
        {
            player.Die(Vector2.UnitX);
            Frames(65);
            return Level.Tracker.GetEntity<Player>();
        }

        [Fact]
        public void DeadPlayerComesBackAtTheMarkerThatRodeAPlatform()
        {
            Level.Session.Inventory.Backpack = false;
            Player player = Load(Marker(100));
            MovableRespawn marker = Level.Tracker.GetEntity<MovableRespawn>();
            Solid platform = Add(new Solid(new Vector2(90, 56), 32, 8, false));
            // Moving the platform by (24, -8) carries the marker from (100, 40) to (124, 32).
            platform.MoveTo(platform.Position + new Vector2(24, -8));
            Assert.Equal(new Vector2(124, 32), marker.Position);
            Player respawned = DieAndWait(player);
            Assert.NotSame(player, respawned);
            // The new player appears at (125, 48), one px right of the marker and 16 px below it.
            Assert.Equal(new Vector2(125, 48), respawned.Position);
            Assert.Equal(Player.IntroTypes.Respawn, respawned.IntroType);
            Assert.Equal(PlayerSpriteMode.MadelineNoBackpack, respawned.SpriteMode);
            Assert.True(Level.LastWipeIn);
        }

        [Fact]
        public void RetryCorpseReloadsTheLevelInstead()
        {
            Level.Session.LevelData.Spawn = new Vector2(10, 10);
            Player player = Load(Marker(100));
            MovableRespawn marker = Level.Tracker.GetEntity<MovableRespawn>();
            // Marking the player as the retry corpse makes death reload the room, so the player
            // returns at the spawn (10, 10) and the marker is a new instance.
            Level.RetryPlayerCorpse = player;
            Assert.Equal(new Vector2(10, 10), DieAndWait(player).Position);
            Assert.NotSame(marker, Level.Tracker.GetEntity<MovableRespawn>());
        }

        [Fact]
        public void RoomWithoutAMarkerReloads()
        {
            Level.Session.LevelData.Spawn = new Vector2(10, 10);
            Player player = Load();
            // With no marker, the death sets no DeathAction, so the game's own respawn runs.
            Assert.Null(player.Die(Vector2.UnitX).DeathAction);
            Frames(65);
            Assert.Equal(Player.IntroTypes.Respawn, Level.Tracker.GetEntity<Player>().IntroType);
        }

        [Fact]
        public void MarkerRidesWhatItStandsOnButNotASolidItOverlaps()
        {
            Load(Marker(100), Marker(200), Marker(300));
            // The first marker stands on a Solid and the second on a JumpThru. The third Solid, at
            // y=50, covers the marker's spot instead of lying under it. After each platform moves
            // 10 right, the markers stand at 110, 210 and an unmoved 300.
            Platform[] platforms =
            {
                Add(new Solid(new Vector2(90, 56), 32, 8, false)),
                Add(new JumpThru(new Vector2(190, 56), 32, false)),
                Add(new Solid(new Vector2(290, 50), 32, 8, false)),
            };
            foreach (Platform platform in platforms)
                platform.MoveTo(platform.Position + new Vector2(10, 0));
            Assert.Equal(new[] { 110f, 210f, 300f }, Level.Tracker.GetEntities<MovableRespawn>().Select(marker => marker.X));
        }

        [Fact]
        public void MarkerDrawsFaintlyMirroredWhenFlippedAndOffsetByShake()
        {
            Load(Marker(100, ("flipped", true)));
            MovableRespawn marker = Level.Tracker.GetEntity<MovableRespawn>();
            // Shaking the static movers by (2, 0) moves only the drawing: the sprite is drawn at
            // (103, 40) while the marker stays at (100, 40).
            Add(new Solid(new Vector2(90, 56), 32, 8, false)).ShakeStaticMovers(new Vector2(2, 0));
            marker.Render();
            Drawing drawn = Draw.Drawn.Single(drawing => drawing.What == "characters/player/sleep00");
            Assert.Equal(new Vector2(103, 40), drawn.Position);
            // The marker is drawn at alpha 0.3 and mirrored because flipped is true.
            Assert.Equal(new Color(1f, 1f, 1f, 0.3f), drawn.Color);
            Assert.Equal(SpriteEffects.FlipHorizontally, drawn.Extra);
            Assert.Equal(new Vector2(100, 40), marker.Position);
        }
    }
}
