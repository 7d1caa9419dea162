/*
 * Checks FourSurfaceWater, a 64x48 pool loaded through the room loader, by reading its surfaces,
 * their vertex meshes, its fill rectangle and the calls recorded in Draw.Drawn, which ModTest's
 * constructor clears. Mesh reads a surface's private vertex array through DynData and slices it
 * from one of the surface's stored start indices. RayTops reads ray colours from that slice.
 * Several tests put a plain game Water at x=200 beside the pool, to show that only the mod's water
 * behaves differently.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.ScuffedHelper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;
using Xunit;

namespace ScuffedHelper.Tests
{
    public class FourSurfaceWaterTests : ModTest
    {
        /// <summary>
        /// Turns on all four sides; every other key keeps whatever value the entity uses when the
        /// key is absent.
        /// </summary>
        private static readonly (string, object)[] FourSides = { ("hasTop", true), ("hasBottom", true), ("hasLeft", true), ("hasRight", true) };

        /// <summary>A 64x48 FourSurfaceWater at the origin.</summary>
        private FourSurfaceWater Pool(params (string, object)[] values)
        {
            Load(Data("FourSurfaceWater", 0, 0, 64, 48, values));
            // The tracker files the pool under Water, so OfType narrows the list to the mod's
            // subclass, and Single fails unless the load made exactly one.
            return Level.Tracker.GetEntities<Water>().OfType<FourSurfaceWater>().Single();
        }

        /// <summary>
        /// Each quad takes six vertices (two triangles), so count quads means count * 6 vertices,
        /// starting at the index held in the field named by start.
        /// </summary>
        private static VertexPositionColor[] Mesh(Water.Surface surface, string start, int count)
        {
            DynData<Water.Surface> data = new DynData<Water.Surface>(surface);
            return data.Get<VertexPositionColor[]>("mesh").Skip(data.Get<int>(start)).Take(count * 6).ToArray();
        }

        /// <summary>
        /// Index i % 6 == 0 keeps the first vertex of each ray's six, giving one colour per ray.
        /// </summary>
        private static IEnumerable<Color> RayTops(Water.Surface surface) => Mesh(surface, "rayStartIndex", surface.Rays.Count).Where((_, i) => i % 6 == 0).Select(v => v.Color);

        [Fact]
        public void EachSideGetsItsOwnSurfaceWithItsColoursAndRays()
        {
            FourSurfaceWater water = Pool(FourSides.Concat(new (string, object)[] { ("fillColour", "00306080"), ("topSurfaceColour", "ff0000"), ("leftRaysDensity", 0.5f) }).ToArray());
            Assert.All(water.Surfaces, surface => Assert.IsType<FourSurfaceWater.CustomSurface>(surface));
            Assert.Equal(new[] { -Vector2.UnitY, -Vector2.UnitX, Vector2.UnitY, Vector2.UnitX }, water.Surfaces.Select(surface => surface.Outwards));
            Assert.Equal(new[] { new Vector2(32, 8), new Vector2(8, 24), new Vector2(32, 40), new Vector2(56, 24) }, water.Surfaces.Select(surface => surface.Position));
            Assert.Equal(new[] { 12, 24, 12, 9 }, water.Surfaces.Select(surface => surface.Rays.Count));
            Water.Surface top = water.Surfaces[0];
            // The top is 64 wide, so 64 / 4 = 16 surface quads and 16 fill quads, plus 12 ray
            // quads: (16*2 + 12) * 6 = 264 vertices.
            Assert.Equal((16 * 2 + 12) * 6, new DynData<Water.Surface>(top).Get<VertexPositionColor[]>("mesh").Length);
            // The surface colour is already in the mesh after load, but the fill colour is only
            // checked after Update.
            Assert.All(Mesh(top, "surfaceStartIndex", 16), v => Assert.Equal(new Color(255, 0, 0), v.Color));
            water.Update();
            Assert.All(Mesh(top, "fillStartIndex", 16), v => Assert.Equal(ColourConversion.GetColour("00306080"), v.Color));
        }

        [Fact]
        public void ColourConversionReadsHexWithOrWithoutAlphaAndHash()
        {
            Assert.Equal(new Color(255, 128, 0), ColourConversion.GetColour("ff8000"));
            Assert.Equal(new Color(255, 0, 0) * (128 / 255f), ColourConversion.GetColour("#ff000080"));
            Assert.Equal(new[] { new Color(255, 0, 0), new Color(0, 0, 255) }, ColourConversion.GetColourList("ff0000,#0000ff"));
        }

        [Fact]
        public void CustomRaysTakeTheirOwnColourAndLengthWhilePlainWaterKeepsTheGames()
        {
            // Only the top side is on, with red rays whose length must fall between 4 and 6.
            FourSurfaceWater water = Pool(("hasTop", true), ("topRayColours", "ff0000"), ("topRaysLengthLow", 4), ("topRaysLengthHigh", 6));
            Water plain = Add(new Water(new Vector2(200, 0), true, false, 64, 48));
            // Reset(0.5f) is applied to both waters' rays, so the plain water's rays show at least
            // one longer than 6.
            foreach (Water.Ray ray in water.Surfaces[0].Rays.Concat(plain.TopSurface.Rays))
                ray.Reset(0.5f);
            Assert.All(water.Surfaces[0].Rays, ray => Assert.InRange(ray.Length, 4, 6));
            Assert.Contains(plain.TopSurface.Rays, ray => ray.Length > 6);
            water.Update();
            plain.Update();
            // The mesh is rebuilt by Update, after which the custom ray tops have no green or blue
            // and the plain ones are bluer than they are red.
            Assert.All(RayTops(water.Surfaces[0]), colour => Assert.True(colour.R > 0 && colour.G == 0 && colour.B == 0));
            Assert.All(RayTops(plain.TopSurface), colour => Assert.True(colour.B > colour.R));
        }

        [Fact]
        public void FillIsNarrowedBySidesAndDrawnInItsOwnColourWithoutAdvancingTime()
        {
            // With only the left and right sides, the fill loses 8 px on each side: x = 8 and
            // width = 64 - 16 = 48, while the full height of 48 stays.
            FourSurfaceWater water = Pool(("hasLeft", true), ("hasRight", true), ("fillColour", "ff000080"));
            Assert.Equal(new Rectangle(8, 0, 48, 48), new DynData<Water>(water).Get<Rectangle>("fill"));
            float[] percents = water.Surfaces[0].Rays.Select(ray => ray.Percent).ToArray();
            water.Render();
            Assert.Equal(percents, water.Surfaces[0].Rays.Select(ray => ray.Percent));
            // Engine.DeltaTime must be back at 1/60 after Render.
            Assert.Equal(1f / 60f, Engine.DeltaTime);
            // The first rect drawn is the fill, at the fill rectangle's corner (8, 0) and in
            // fillColour.
            Drawing fill = Draw.Drawn.First(drawing => drawing.What == "rect");
            Assert.Equal(new Vector2(8, 0), fill.Position);
            Assert.Equal(ColourConversion.GetColour("ff000080"), fill.Color);
            // Back to the mod's default fill, for every other water.
            Assert.Equal(ColourConversion.GetColour("87cefa4d"), Water.FillColor);
        }

        [Fact]
        public void SurfaceStripsStayInsideThePerpendicularSurfaces()
        {
            FourSurfaceWater water = Pool(FourSides);
            water.Update();
            // Render updates every surface again with time held still, so all waves stand where the clamp saw them.
            water.Render();
            Water.Surface top = water.Surfaces[0], left = water.Surfaces[1], bottom = water.Surfaces[2], right = water.Surfaces[3];
            // Each vertex of a side strip must lie between the top surface, raised by its wave
            // height at that point, and the bottom surface, lowered by its own. The 0.01 allows
            // for float rounding.
            foreach (Water.Surface side in new[] { left, right })
                foreach (Vector3 v in Mesh(side, "surfaceStartIndex", side.Width / 4).Select(v => v.Position))
                    Assert.InRange(v.Y, top.Position.Y - top.GetSurfaceHeight(new Vector2(v.X, v.Y)) - 0.01f, bottom.Position.Y + bottom.GetSurfaceHeight(new Vector2(v.X, v.Y)) + 0.01f);
            // The top and bottom strips get the same check along X, between the left and right
            // surfaces.
            foreach (Water.Surface edge in new[] { top, bottom })
                foreach (Vector3 v in Mesh(edge, "surfaceStartIndex", edge.Width / 4).Select(v => v.Position))
                    Assert.InRange(v.X, left.Position.X - left.GetSurfaceHeight(new Vector2(v.X, v.Y)) - 0.01f, right.Position.X + right.GetSurfaceHeight(new Vector2(v.X, v.Y)) + 0.01f);
            // The left fill stays between y 8 and y 40, the rest lines of the top and bottom
            // surfaces.
            Assert.All(Mesh(left, "fillStartIndex", left.Width / 4), v => Assert.InRange(v.Position.Y, 8, 40));
        }

        [Fact]
        public void DisplacementIsSkippedOnlyForThisWater()
        {
            // The plain water sits at x=200, so the single displacement drawing found must belong
            // to it and not to the pool.
            FourSurfaceWater water = Pool(("hasTop", true));
            Water plain = Add(new Water(new Vector2(200, 0), true, false, 64, 48));
            water.RenderDisplacement();
            plain.RenderDisplacement();
            Assert.Equal(new Vector2(200, 0), Draw.Drawn.Single(drawing => drawing.What == "displacement").Position);
        }
    }
}
