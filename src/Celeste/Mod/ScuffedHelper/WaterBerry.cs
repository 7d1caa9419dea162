/*
 * A strawberry variant that the tracker lists as a Strawberry, shown with its own sprite and
 * giving off rising light-blue particles. An IL hook on Strawberry.Added swaps the sprite the base
 * class creates for the static waterBerrySprite whenever the instance is a WaterBerry, so the
 * Added override must build that sprite before calling the base. Once SetWaterDashesEntity reports
 * that the player has touched water, the berry removes itself on its next render.
 */
using System;
using System.Collections.Generic;

using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using Celeste.Mod.ScuffedHelper;


namespace Celeste.Mod.ScuffedHelper
{
    [CustomEntity("ScuffedHelper/WaterBerry"), Tracked(false), TrackedAs(typeof(Strawberry))]
    class WaterBerry : Strawberry
    {
        public bool IsWater { get; private set; }
        /// <summary>
        /// Shared by every WaterBerry; each Added replaces it with a fresh sprite from the bank.
        /// </summary>
        public static Sprite waterBerrySprite;

        public static SpriteBank waterBerrySpriteBank;

        const int pixelCount = 5;
        const int colourRange = 10;
        /// <summary>
        /// Starts at pixelCount so the first Update emits a particle.
        /// </summary>
        int count = pixelCount;

        public WaterBerry(EntityData data, Vector2 offset, EntityID gid) : base(data, offset, gid)
        {
            IsWater = true;
        }

        public static void Load()
        {
            IL.Celeste.Strawberry.Added += modStrawberryAdded;
        }
        public static void Unload()
        {
            IL.Celeste.Strawberry.Added -= modStrawberryAdded;
        }

        public override void Added(Scene scene)
        {
            // Built before base.Added because the patched base code reads waterBerrySprite while
            // setting up the sprite.
            waterBerrySpriteBank = new SpriteBank(GFX.Game, "Graphics/Xmls/WaterBerry.xml");
            waterBerrySprite = waterBerrySpriteBank.Create("WaterBerry");
            base.Added(scene);
        }

        public override void Update()
        {
            base.Update();
            // Emits on the first update and then every fifth: count resets to 0, is incremented to
            // 1, and reaches 5 again after four more updates.
            if (count == pixelCount)
            {
                Rectangle bounds = Collider.Bounds;
                Random random = new Random();
                // Picks a point about 4 pixels inside the collider's edges.
                Vector2 randomPoint = new Vector2(random.Next(bounds.Left + 4, bounds.Right - 4 + 1), random.Next(bounds.Top + 4, bounds.Bottom - 4));
                Color col = new Color(Color.LightSkyBlue.ToVector3() + new Vector3(random.Next(-colourRange, colourRange) / 255f, random.Next(-colourRange, colourRange) / 255f, random.Next(-colourRange, colourRange) / 255f));
                Level level = Scene as Level;

                ParticleType edgeParticle = new ParticleType
                {
                    Color = col,
                    Color2 = Color.Transparent,
                    ColorMode = ParticleType.ColorModes.Fade,
                    LifeMin = 0.3f,
                    LifeMax = 0.5f,
                    SpeedMin = -20,
                    SpeedMax = -30,
                    Size = 1f
                };
                float direction = -(float)Math.PI / 2; // straight up
                level.ParticlesFG.Emit(edgeParticle, randomPoint, direction);
                count = 0;
            }
            count++;
        }

        public override void Render()
        {
            base.Render();

            if (SetWaterDashesEntity.hasTouchedWater)
            {
                // Removal happens during rendering, so the berry is drawn one last time first.
                Scene.Remove(this);
            }



        }

        /// <summary>
        /// After each "strawberry" or "ghostberry" string load, moves past the next
        /// SpriteBank.Create call and injects code that captures this in a closure variable, then
        /// passes the created Sprite through a delegate returning waterBerrySprite for a WaterBerry
        /// and the original sprite otherwise.
        /// </summary>
        private static void modStrawberryAdded(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);

            while (cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdstr("strawberry") || instr.MatchLdstr("ghostberry")))
            {
                cursor.TryGotoNext(MoveType.After, instr => instr.MatchCallvirt<SpriteBank>("Create"));
                // Pushes this, stores it through the delegate, then pops the returned copy so the
                // stack holds only the created Sprite again.
                cursor.Emit(OpCodes.Ldarg_0);
                object thisObject = null;

                cursor.EmitDelegate<Func<object, object>>(o => thisObject = o);
                cursor.Emit(OpCodes.Pop);

                cursor.EmitDelegate<Func<Sprite, Sprite>>(s =>
                {
                    if (thisObject.GetType() == typeof(WaterBerry))
                        return waterBerrySprite;
                    else
                        return s;
                });
            }

        }
    }
}
