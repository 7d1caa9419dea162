using System.Collections.Generic;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using MonoMod;
using System;
using MonoMod.ModInterop;
using System.Reflection;
using Celeste.Mod;

using MonoMod.Cil;
using Cil = Mono.Cecil.Cil;
using FMOD.Studio;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.ScuffedHelper{
    [CustomEntity("ScuffedHelper/FourSurfaceWater")]
    [Monocle.TrackedAs(typeof(Water))]
    public partial class FourSurfaceWater : Water{
        /// <summary>
        /// Handles to Water's public static colour fields. FillColor is written during Render, and
        /// RayTopColor is the load the IL patch searches for.
        /// </summary>
        private readonly static FieldInfo fillColorField = typeof(Water).GetField("FillColor", BindingFlags.Static | BindingFlags.Public);
        private readonly static FieldInfo surfaceColorField = typeof(Water).GetField("SurfaceColor", BindingFlags.Static | BindingFlags.Public);
        private readonly static FieldInfo rayTopColorField = typeof(Water).GetField("RayTopColor", BindingFlags.Static | BindingFlags.Public);

        /// <summary>
        /// Default hex colours used when an attribute is missing from map data. Render also
        /// restores origFill after drawing.
        /// </summary>
        private const string origFill = "87cefa4d";
        private const string origSurface = "87cefacc";
        private const string origRay = "87cefa99";

        /// <summary>
        /// Parsed once in the constructor and pushed into the shared static FillColor only while
        /// this entity's base Render runs.
        /// </summary>
        private Color fillColour;

        /// <summary>
        /// Dynamic access to the base Water's private "fill" rectangle, which the constructor
        /// narrows for side surfaces.
        /// </summary>
        private DynData<Water> Data;
        /// <summary>
        /// Dynamic access to the engine, used in Render to zero DeltaTime around the extra surface
        /// updates.
        /// </summary>
        private DynData<Engine> EngineData;

        public static void Load(){
            CustomSurface.Load();
            On.Celeste.Water.RenderDisplacement += Water_RenderDisplacement;
        }

        /// <summary>
        /// Displacement is skipped entirely for FourSurfaceWater; every other Water renders it
        /// through orig.
        /// </summary>
        private static void Water_RenderDisplacement(On.Celeste.Water.orig_RenderDisplacement orig, Water self)
        {
            if (self is not FourSurfaceWater){
                orig.Invoke(self);
            }
        }
        public static void Unload(){
            CustomSurface.Unload();
            On.Celeste.Water.RenderDisplacement -= Water_RenderDisplacement;
        }
        bool raysContained = false;

        public FourSurfaceWater(EntityData data, Vector2 offset, EntityID id) : base(data.Position+offset, data.Bool("hasTop", false), data.Bool("hasBottom", false), data.Width, data.Height){
            // The base constructor only builds top and bottom surfaces, so they are cleared and
            // rebuilt below as CustomSurfaces.
            Surfaces.Clear();
            Data = new DynData<Water>(this);
            EngineData = new DynData<Engine>(Engine.Instance);
            string fillC = data.Attr("fillColour", origFill);
            fillColour = ColourConversion.GetColour(fillC);
            raysContained = data.Bool("containRays", false);
            // Each surface sits 8 pixels inside its edge and is centred along it. Left and right
            // surfaces swap Width and Height, so their length runs down the height.
            int offsetVal = 8;
            Rectangle fillRect = Data.Get<Rectangle>("fill");
            if (data.Bool("hasTop", false)){
                CustomSurface Top = new CustomSurface(this, new Vector2(Width/2, offsetVal), new Vector2(0, -1), Width, Height, data.Attr("topSurfaceColour", origSurface), data.Attr("topRayColours", origRay), data.Float("topRaysDensity", 0.2f), fillC, data.Float("topRaysLengthLow", 8), data.Float("topRaysLengthHigh", 128));
                Surfaces.Add(Top);
            }
            if (data.Bool("hasLeft", false)){
                CustomSurface Left = new CustomSurface(this, new Vector2(offsetVal, Height/2), new Vector2(-1, 0), Height, Width, data.Attr("leftSurfaceColour", origSurface), data.Attr("leftRayColours", origRay), data.Float("leftRaysDensity", 0.2f), fillC, data.Float("leftRaysLengthLow", 8), data.Float("leftRaysLengthHigh", 128));
                Surfaces.Add(Left);
                // A left surface shrinks the fill from its left edge. A fill at X 0, width 64
                // becomes X 8, width 56. A right surface then trims the width to 48, so the fill
                // spans 8 to 56.
                fillRect = Data.Get<Rectangle>("fill");
                fillRect.Width -= offsetVal;
                fillRect.X += offsetVal;
                Data["fill"] = fillRect;
            }
            if (data.Bool("hasBottom", false))
            {
                CustomSurface Bottom = new CustomSurface(this, new Vector2(Width/2, Height-offsetVal), new Vector2(0, 1), Width, Height, data.Attr("bottomSurfaceColour", origSurface), data.Attr("bottomRayColours", origRay), data.Float("bottomRaysDensity", 0.2f), fillC, data.Float("bottomRaysLengthLow", 8), data.Float("bottomRaysLengthHigh", 128));
                Surfaces.Add(Bottom);
            }
            if (data.Bool("hasRight", false))
            {
                CustomSurface Right = new CustomSurface(this, new Vector2(Width-offsetVal, Height/2), new Vector2(1, 0), Height, Width, data.Attr("rightSurfaceColour", origSurface), data.Attr("rightRayColours", origRay), data.Float("rightRaysDensity", 0.2f), fillC, data.Float("rightRaysLengthLow", 8), data.Float("rightRaysLengthHigh", 128));
                Surfaces.Add(Right);
                fillRect = Data.Get<Rectangle>("fill");
                fillRect.Width -= offsetVal;
                Data["fill"] = fillRect;
            }
        }
        /// <summary>
        /// Returns the first surface whose Outwards equals the given unit vector exactly, or null.
        /// The constructor adds each direction at most once, so there is at most one match.
        /// </summary>
        public CustomSurface GetCustomSurface(Vector2 outwards){
            foreach (CustomSurface Surf in Surfaces){
                if (Surf.Outwards == outwards){
                    return Surf;
                }
            }
            return null;
        }
        public override void Update()
        {
            base.Update();
        }
        public override void Render()
        {
            float origY;
            foreach (CustomSurface Surf in Surfaces){
                Logger.Log("Scuffed Helper", $"Surface: {Surf.Position}");
            }
            Logger.Log("Scuffed Helper", $"Pos: {Position}");
            if (!Engine.Scene.Paused){
                float deltaTime = Engine.DeltaTime;
                EngineData["DeltaTime"] = 0f;
                foreach (CustomSurface Surf in Surfaces){
                    Surf.Update();
                }
                EngineData["DeltaTime"] = deltaTime;
            }
            // FillColor is static and shared by every Water, so it is set just for this draw. It
            // is then reset to the parsed default, which keeps other water bodies on the standard
            // fill.
            fillColorField.SetValue(null, fillColour);
            // Position.Y is saved and restored around base.Render, so any change that call makes
            // does not outlast the draw.
            origY = Position.Y;
            base.Render();
            Position.Y = origY;
            fillColorField.SetValue(null, ColourConversion.GetColour(origFill));
        }
        public partial class CustomSurface : Surface{
            private Vector2 Offset;
            private FourSurfaceWater Parent;
            private Color ThisSurfaceColour;
            private List<Color> ThisRayColours;
            private Color ThisFillColour;
            private float ThisRaysPerPixel;
            private float RayLengthLow;
            private float RayLengthHigh;

            /// <summary>
            /// Dynamic access to Surface's private mesh array and its surface and fill start
            /// indices.
            /// </summary>
            private readonly DynData<Surface> ThisSurfaceData;

            public static void Load(){
                IL.Celeste.Water.Surface.Update += WaterSurface_Update;
                On.Celeste.Water.Surface.Update += Surface_Update;
            }

            private static void Surface_Update(On.Celeste.Water.Surface.orig_Update orig, Surface self)
            {
                orig.Invoke(self);
                // Only CustomSurfaces are clipped; plain Water surfaces are left as orig produced
                // them.
                if (self is CustomSurface custom)
                {
                    custom.FixMesh();
                }
            }
            public static void Unload(){
                IL.Celeste.Water.Surface.Update -= WaterSurface_Update;
                On.Celeste.Water.Surface.Update -= Surface_Update;
            }

            private static void WaterSurface_Update(ILContext il){
                ILCursor cursor = new ILCursor(il);
                // Code is inserted after every load of RayTopColor in Surface.Update. It records
                // the current surface and ray, then swaps the loaded colour.
                while (cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdsfld(rayTopColorField))){
                    // Each capture pushes a value and hands it to a delegate that stores it in a
                    // closure variable. The returned copy is then popped, so the stack again holds
                    // only RayTopColor. The method's local at index 13 is read as the current Ray.
                    cursor.Emit(Cil.OpCodes.Ldarg_0);
                    object thisObject = null;
                    cursor.EmitDelegate<Func<object, object>>((o) =>
                    {
                        thisObject = o;
                        return o;
                    });
                    cursor.Emit(Cil.OpCodes.Pop);
                    cursor.Emit(Cil.OpCodes.Ldloc_S, (byte)13);
                    Ray thisRay = null;
                    cursor.EmitDelegate<Func<Ray, Ray>>((r) =>
                    {
                        thisRay = r;
                        return r;
                    });
                    cursor.Emit(Cil.OpCodes.Pop);
                    // The closure variables belong to this patch site and are overwritten on each
                    // call just before this delegate runs. An exact CustomSurface (not a subclass)
                    // with a ray swaps in that ray's "RayColour" from its dynamic data. In every
                    // other case RayTopColor is kept.
                    cursor.EmitDelegate<Func<Color, Color>>((c) =>
                    {
                        if (thisObject.GetType() == typeof(CustomSurface) && thisRay != null){
                            DynData<Ray> dyndata = new DynData<Ray>(thisRay);
                            return dyndata.Get<Color>("RayColour");
                        }
                        return c;
                    });
                }
            }
            /// <summary>
            /// Clamps this surface's vertices so they stay within the neighbouring surfaces. The
            /// top and bottom bound left and right surfaces in Y, and the left and right bound top
            /// and bottom surfaces in X.
            /// </summary>
            public void FixMesh(){
                VertexPositionColor[] mesh = ThisSurfaceData.Get<VertexPositionColor[]>("mesh");
                // An Outwards with zero Y means a left or right surface, which runs vertically.
                bool IsVertical = Outwards.Y == 0;
                // The mesh is walked as quads of six vertices, one quad per 4 pixels of length. A
                // surface 64 long gives 16 quads, or 96 vertices from each start index.
                int edge = (int)(Width / 4);
                CustomSurface TopSurface = Parent.GetCustomSurface(new Vector2(0, -1));
                CustomSurface BottomSurface = Parent.GetCustomSurface(new Vector2(0, 1));
                CustomSurface LeftSurface = Parent.GetCustomSurface(new Vector2(-1, 0));
                CustomSurface RightSurface = Parent.GetCustomSurface(new Vector2(1, 0));

                // Wave vertices are clamped at the neighbour's Position plus or minus the wave
                // height it reports at that vertex. This stops a side wave from crossing the
                // moving top or bottom wave.
                int surfaceStartIndex = ThisSurfaceData.Get<int>("surfaceStartIndex");
                for (int i = surfaceStartIndex; i < (surfaceStartIndex + edge*6); i+=6)
                {
                    for (int j = i; j < (i+6); j++)
                    {
                        if (IsVertical){
                            if (TopSurface != null){
                                if (mesh[j].Position.Y < (TopSurface.Position.Y-TopSurface.GetSurfaceHeight(Convert(mesh[j].Position))))
                                {
                                    mesh[j].Position.Y = TopSurface.Position.Y - TopSurface.GetSurfaceHeight(Convert(mesh[j].Position));
                                }
                            }
                            if (BottomSurface != null)
                            {
                                if (mesh[j].Position.Y > (BottomSurface.Position.Y+BottomSurface.GetSurfaceHeight(Convert(mesh[j].Position))))
                                {
                                    mesh[j].Position.Y = BottomSurface.Position.Y + BottomSurface.GetSurfaceHeight(Convert(mesh[j].Position));
                                }
                            }
                        }
                        else{
                            if (LeftSurface != null)
                            {
                                if (mesh[j].Position.X < (LeftSurface.Position.X-LeftSurface.GetSurfaceHeight(Convert(mesh[j].Position))))
                                {
                                    mesh[j].Position.X = LeftSurface.Position.X - LeftSurface.GetSurfaceHeight(Convert(mesh[j].Position));
                                }
                            }
                            if (RightSurface != null)
                            {
                                if (mesh[j].Position.X > (RightSurface.Position.X+RightSurface.GetSurfaceHeight(Convert(mesh[j].Position))))
                                {
                                    mesh[j].Position.X = RightSurface.Position.X + RightSurface.GetSurfaceHeight(Convert(mesh[j].Position));
                                }
                            }
                        }
                    }

                }
                // Fill vertices take this surface's fill colour. Vertical surfaces clamp to the
                // bare Position.Y of the top and bottom surfaces, while horizontal ones still add
                // the left and right wave height.
                int fillStartIndex = ThisSurfaceData.Get<int>("fillStartIndex");
                for (int i = fillStartIndex; i < (fillStartIndex + edge*6); i+=6)
                {
                    for (int j = i; j < (i+6); j++)
                    {
                        mesh[j].Color = ThisFillColour;
                        if (IsVertical){
                            if (TopSurface != null){
                                if (mesh[j].Position.Y < TopSurface.Position.Y)
                                {
                                    mesh[j].Position.Y = TopSurface.Position.Y;
                                }
                            }
                            if (BottomSurface != null)
                            {
                                if (mesh[j].Position.Y > BottomSurface.Position.Y)
                                {
                                    mesh[j].Position.Y = BottomSurface.Position.Y;
                                }
                            }
                        }
                        else{
                            if (LeftSurface != null)
                            {
                                if (mesh[j].Position.X < (LeftSurface.Position.X-LeftSurface.GetSurfaceHeight(Convert(mesh[j].Position))))
                                {
                                    mesh[j].Position.X = LeftSurface.Position.X - LeftSurface.GetSurfaceHeight(Convert(mesh[j].Position));
                                }
                            }
                            if (RightSurface != null)
                            {
                                if (mesh[j].Position.X > (RightSurface.Position.X+RightSurface.GetSurfaceHeight(Convert(mesh[j].Position))))
                                {
                                    mesh[j].Position.X = RightSurface.Position.X + RightSurface.GetSurfaceHeight(Convert(mesh[j].Position));
                                }
                            }
                        }
                    }
                }

                ThisSurfaceData["mesh"] = mesh;
            }

            /// <summary>
            /// Drops Z so a mesh vertex can be passed to GetSurfaceHeight.
            /// </summary>
            private Vector2 Convert(Vector3 input){
                return new Vector2(input.X, input.Y);
            }
            /// <summary>
            /// Returns one end of the surface, half its Width along the perpendicular of Outwards.
            /// Calc.Perpendicular gives (-Y, X), so for a top surface (Outwards 0,-1) of width 64
            /// the perpendicular is (1,0). Right then returns Position minus (32,0).
            /// </summary>
            public Vector2 GetSide(bool right){
                Vector2 perp = Calc.Perpendicular(Outwards);
                if (right){
                    return Position + (perp) * (-Width / 2);
                }
                else{
                    return Position + (perp) * (Width / 2);
                }
            }
            /// <summary>
            /// After the normal reset, a ray whose dynamic data names a CustomSurfaceParent has its
            /// Length re-rolled uniformly between that surface's low and high bounds. For example,
            /// low 8 and high 128 give a length from 8 up to 128.
            /// </summary>
            public static void Mod_RayReset(On.Celeste.Water.Ray.orig_Reset orig, Ray ray, float percent){
                orig.Invoke(ray, percent);
                DynData<Ray> dyndata = new DynData<Ray>(ray);
                if (dyndata["CustomSurfaceParent"] != null){
                    FourSurfaceWater.CustomSurface custom = (FourSurfaceWater.CustomSurface)dyndata["CustomSurfaceParent"];
                    ray.Length = Calc.Range(Calc.Random, custom.RayLengthLow, custom.RayLengthHigh);
                }
            }
        }
    }
}
