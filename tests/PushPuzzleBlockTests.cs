/*
 * Checks PushPuzzleBlock. Edge-touching blocks with the same index form a group, and a dash into
 * any block slides the whole group one 32 px step. The tests cover the tiles and colour the group
 * draws in, a Solid blocking the step, and a second dash given during a slide.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.ScuffedHelper;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace ScuffedHelper.Tests
{
    public class PushPuzzleBlockTests : ModTest
    {
        /// <summary>
        /// Set by Blocks, so the tests can pass the loaded player to OnDashCollide.
        /// </summary>
        private Player player;

        /// <summary>Loads 16x16 blocks at (x, y) with the given index, in that order.</summary>
        private PushPuzzleBlock[] Blocks(params (float X, float Y, int Index)[] blocks)
        {
            player = Load(blocks.Select(block => Data("PushPuzzleBlock", block.X, block.Y, 16, 16, ("index", block.Index))).ToArray());
            return Level.Tracker.GetEntities<PushPuzzleBlock>().Cast<PushPuzzleBlock>().ToArray();
        }

        [Fact]
        public void DashSlidesTheGroupOneStepWithOneTileGrid()
        {
            PushPuzzleBlock[] blocks = Blocks((0, 0, 1), (16, 0, 1));
            // Only the first block of the group owns a TileGrid. In its 5 by 3 cells, 8 use the
            // tilesets/P texture.
            TileGrid tiles = blocks[0].Components.Get<TileGrid>();
            Assert.Null(blocks[1].Components.Get<TileGrid>());
            Assert.Equal(8, Enumerable.Range(0, 15).Count(i => tiles.Tiles[i % 5, i / 5]?.AtlasPath == "tilesets/P"));
            // A downward dash into the second block returns Bounce, and both blocks move.
            Assert.Equal(DashCollisionResults.Bounce, blocks[1].OnDashCollide(player, Vector2.UnitY));
            Frames(2);
            // After 2 frames the group is partway along its slide, and after 60 more it ends one
            // step of 32 px down.
            Assert.InRange(blocks[0].Y, 1, 31);
            Frames(60);
            Assert.Equal(new[] { new Vector2(0, 32), new Vector2(16, 32) }, blocks.Select(block => block.Position));
            Draw.Drawn.Clear();
            Level.Render();
            Assert.Equal(new[] { new Vector2(0, 32), new Vector2(16, 32) }, Draw.Drawn.Where(d => d.What == "rect").Select(d => d.Position));
            Assert.All(Draw.Drawn.Where(d => d.What == "rect"), d => Assert.Equal(new Color(36, 8, 78) * 0.8f, d.Color));
        }

        [Fact]
        public void BlocksGroupOnlyAlongAnEdgeWithTheSameIndex()
        {
            // Block 2 at (32, 16) touches block 1 only at a corner, and block 3 under block 0 has
            // index 2, so each of them leads a group of its own.
            PushPuzzleBlock[] blocks = Blocks((0, 0, 1), (16, 0, 1), (32, 16, 1), (0, 16, 2));
            Assert.Equal(new[] { blocks[0], blocks[1] }, blocks[0].Group);
            Assert.True(blocks[2].MasterOfGroup && blocks[3].MasterOfGroup);
        }

        [Fact]
        public void SolidInTheWayStopsTheWholeGroup()
        {
            PushPuzzleBlock[] blocks = Blocks((0, 0, 1), (16, 0, 1));
            // The Solid's left edge at x=40 stops the group after 8 px, when the group's right
            // edge (16 + 16 = 32) reaches it, so the blocks end at 8 and 24.
            Add(new Solid(new Vector2(40, 0), 8, 16, false));
            blocks[0].OnDashCollide(player, Vector2.UnitX);
            Frames(60);
            Assert.Equal(new[] { 8f, 24f }, blocks.Select(block => block.X));
        }

        [Fact]
        public void DashDuringASlideFinishesItFirst()
        {
            PushPuzzleBlock block = Blocks((0, 0, 1)).Single();
            block.OnDashCollide(player, Vector2.UnitX);
            Frames(2);
            // The second dash first snaps the running slide to x=32, then starts another slide
            // that ends at 64.
            block.OnDashCollide(player, Vector2.UnitX);
            Assert.Equal(32, block.X);
            Frames(60);
            Assert.Equal(64, block.X);
        }
    }
}
