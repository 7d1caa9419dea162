// Stand-in for Celeste's Water with its surfaces and light rays (not served here). Drawing is
// recorded: the fill rectangle, then each surface's mesh.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste
{
    [Tracked]
    public class Water : Entity
    {
        public static Color FillColor = Color.LightSkyBlue * 0.3f;
        public static Color SurfaceColor = Color.LightSkyBlue * 0.8f;
        public static Color RayTopColor = Color.LightSkyBlue * 0.6f;

        public Surface TopSurface;
        public Surface BottomSurface;
        public List<Surface> Surfaces = new();
        private Rectangle fill;

        public Water(Vector2 position, bool topSurface, bool bottomSurface, float width, float height) : base(position)
        {
            Collider = new Hitbox(width, height);
            fill = new Rectangle(0, 0, (int)width, (int)height);
            if (topSurface)
            {
                Surfaces.Add(TopSurface = new Surface(Position + new Vector2(width / 2f, 8f), new Vector2(0f, -1f), width, height));
                fill.Y += 8;
                fill.Height -= 8;
            }
            if (bottomSurface)
            {
                Surfaces.Add(BottomSurface = new Surface(Position + new Vector2(width / 2f, height - 8f), new Vector2(0f, 1f), width, height));
                fill.Height -= 8;
            }
        }

        /// <summary>
        /// In this stub only the surfaces animate. The game's Water also reacts when the player and
        /// other entities enter or move through it, making ripples on its surface.
        /// </summary>
        public override void Update()
        {
            base.Update();
            foreach (Surface surface in Surfaces)
                surface.Update();
        }

        public override void Render()
        {
            Draw.Rect(X + fill.X, Y + fill.Y, fill.Width, fill.Height, FillColor);
            foreach (Surface surface in Surfaces)
                surface.Render();
        }

        public void RenderDisplacement() => On.Celeste.Water.RenderDisplacementHooks.Chain(self => Draw.Record("displacement", self.Position, Color.White))(this);

        public class Surface
        {
            public Vector2 Position;
            public Vector2 Outwards;
            public int Width;
            public int BodyHeight;
            public List<Ray> Rays = new();
            private VertexPositionColor[] mesh;
            private int fillStartIndex;
            private int rayStartIndex;
            private int surfaceStartIndex;
            private float timer;

            /// <summary>
            /// The mesh holds a fill quad and a surface quad for every 4 px, and a quad for each
            /// ray, 6 vertices a quad: fill quads first, then rays, then surface quads.
            /// </summary>
            public Surface(Vector2 position, Vector2 outwards, float width, float bodyHeight)
            {
                Position = position;
                Outwards = outwards;
                Width = (int)width;
                BodyHeight = (int)bodyHeight;
                int quads = (int)(width / 4f);
                int rays = (int)(width * 0.2f);
                for (int i = 0; i < rays; i++)
                    Rays.Add(new Ray(width));
                fillStartIndex = 0;
                rayStartIndex = quads * 6;
                surfaceStartIndex = (quads + rays) * 6;
                mesh = new VertexPositionColor[(quads * 2 + rays) * 6];
                for (int i = 0; i < quads * 6; i++)
                {
                    mesh[fillStartIndex + i].Color = FillColor;
                    mesh[surfaceStartIndex + i].Color = SurfaceColor;
                }
            }

            public void Update() => On.Celeste.Water.Surface.UpdateHooks.Chain(self => self.orig_Update())(this);

            /// <summary>
            /// The body the IL hook patches: after RayTopColor is loaded, local 13 holds the ray
            /// being drawn.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private void orig_Update()
            {
                float step = Engine.DeltaTime;
                Color clear = Color.Transparent;
                timer += step;
                Vector2 along = Calc.Perpendicular(Outwards);
                Vector2 start = Position - along * (Width / 2f);
                int quads = Width / 4;
                for (int i = 0; i < quads; i++)
                {
                    Vector2 a = start + along * (i * 4);
                    Vector2 b = a + along * 4f;
                    Vector2 waveA = a + Outwards * GetSurfaceHeight(a);
                    Vector2 waveB = b + Outwards * GetSurfaceHeight(b);
                    Quad(fillStartIndex + i * 6, waveA, waveB, b, a);
                    Quad(surfaceStartIndex + i * 6, waveA, waveB, waveB - Outwards, waveA - Outwards);
                }
                for (int r = 0; r < Rays.Count; r++)
                {
                    int index = rayStartIndex + r * 6;
                    Ray ray = Rays[r];
                    ray.Percent += step / ray.Duration;
                    if (ray.Percent >= 1f)
                        ray.Reset(0f);
                    Vector2 foot = start + along * ray.Position;
                    Vector2 top = foot + Outwards * GetSurfaceHeight(foot);
                    Vector2 depth = Outwards * -ray.Length;
                    Quad(index, top, top + along * ray.Width, top + along * ray.Width + depth, top + depth);
                    Color topColour = RayTopColor * (float)Math.Sin(ray.Percent * Math.PI);
                    mesh[index].Color = mesh[index + 1].Color = mesh[index + 3].Color = topColour;
                    mesh[index + 2].Color = mesh[index + 4].Color = mesh[index + 5].Color = clear;
                }
            }

            /// <summary>Two triangles: a, b, d and b, c, d.</summary>
            private void Quad(int index, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
            {
                mesh[index].Position = new Vector3(a, 0f);
                mesh[index + 1].Position = new Vector3(b, 0f);
                mesh[index + 2].Position = new Vector3(d, 0f);
                mesh[index + 3].Position = new Vector3(b, 0f);
                mesh[index + 4].Position = new Vector3(c, 0f);
                mesh[index + 5].Position = new Vector3(d, 0f);
            }

            /// <summary>How far the wave stands out of the surface at that point along it.</summary>
            public float GetSurfaceHeight(Vector2 position)
            {
                float along = Vector2.Dot(position - Position, Calc.Perpendicular(Outwards)) + Width / 2f;
                // A fixed sine of position and time gives the wave height in this stub. The game
                // instead derives surface height from the ripples and tensions that entities set
                // off in the water.
                return 1.5f + 1.5f * (float)Math.Sin(along * 0.25f + timer * 3f);
            }

            public void Render() => Draw.Record("mesh", Position, SurfaceColor, mesh.Clone());
        }

        public class Ray
        {
            public float Position;
            public float Percent;
            public float Duration;
            public float Width;
            public float Length;
            private readonly float maxWidth;

            public Ray(float maxWidth)
            {
                this.maxWidth = maxWidth;
                Reset(Calc.Random.Range(0f, 1f));
            }

            public void Reset(float percent) => On.Celeste.Water.Ray.ResetHooks.Chain((self, p) => self.orig_Reset(p))(this, percent);

            private void orig_Reset(float percent)
            {
                Position = Calc.Random.Range(0f, maxWidth);
                Percent = percent;
                Duration = Calc.Random.Range(2f, 8f);
                Width = Calc.Random.Range(2f, 16f);
                Length = Calc.Random.Range(8f, 128f);
            }
        }
    }
}
