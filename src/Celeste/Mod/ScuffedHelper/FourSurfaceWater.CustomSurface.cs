using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.Utils;

namespace Celeste.Mod.ScuffedHelper{
    public partial class FourSurfaceWater{
        public partial class CustomSurface{
            /// <summary>
            /// A surface at the parent's position plus offset, length long along it and depth deep
            /// into the water. Its rays, raysPerPixel of them per pixel of length, are tagged with
            /// this surface and one of the ray colours; colours are in ColourConversion's format.
            /// </summary>
            public CustomSurface(FourSurfaceWater parent, Vector2 offset, Vector2 outwards, float length, float depth, string surfaceColour, string rayColours, float raysPerPixel, string fillColour, float rayLengthLow, float rayLengthHigh)
                : base(parent.Position + offset, outwards, length, depth){
                Parent = parent;
                Offset = offset;
                ThisSurfaceColour = ColourConversion.GetColour(surfaceColour);
                ThisRayColours = ColourConversion.GetColourList(rayColours);
                ThisFillColour = ColourConversion.GetColour(fillColour);
                ThisRaysPerPixel = raysPerPixel;
                RayLengthLow = rayLengthLow;
                RayLengthHigh = rayLengthHigh;
                ThisSurfaceData = new DynData<Surface>(this);

                int rayCount = (int)(Width * ThisRaysPerPixel);
                Rays.Clear();
                for (int i = 0; i < rayCount; i++){
                    Ray ray = new Ray(Width);
                    DynData<Ray> rayData = new DynData<Ray>(ray);
                    rayData["CustomSurfaceParent"] = this;
                    rayData["RayColour"] = ThisRayColours[i % ThisRayColours.Count];
                    // Reset again now that the ray is tagged, so its length is this surface's.
                    ray.Reset(ray.Percent);
                    Rays.Add(ray);
                }

                // Fill quads, then a quad per ray, then surface quads, 6 vertices each.
                int quads = (int)(Width / 4);
                VertexPositionColor[] mesh = new VertexPositionColor[(quads * 2 + rayCount) * 6];
                int surfaceStartIndex = (quads + rayCount) * 6;
                for (int i = 0; i < quads * 6; i++){
                    mesh[i].Color = ThisFillColour;
                    mesh[surfaceStartIndex + i].Color = ThisSurfaceColour;
                }
                ThisSurfaceData["fillStartIndex"] = 0;
                ThisSurfaceData["rayStartIndex"] = quads * 6;
                ThisSurfaceData["surfaceStartIndex"] = surfaceStartIndex;
                ThisSurfaceData["mesh"] = mesh;
            }
        }
    }
}
