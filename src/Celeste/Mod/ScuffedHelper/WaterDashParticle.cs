/*
 * A falling pixel trail: each particle adds itself to a static list when created. Each Render
 * draws one pixel, fades it, drops it one pixel and removes it once its opacity reaches zero. A
 * particle created with duplicate set also leaves a dimmer, non-duplicating copy at its old
 * position each frame. SetWaterDashesEntity's player render hook draws the list.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.ScuffedHelper
{
    internal class WaterDashParticle
    {
        public const float particleFade = 0.02f;
        public const float particleVariation = 0.0066666664f;

        public static List<WaterDashParticle> waterDashParticles = new List<WaterDashParticle>();

        private Vector2 pos;
        private float opacity;
        private Color color;
        private float thisParticleFade;
        private bool duplicate;

        public WaterDashParticle(Vector2 pos, Color color, float opacity = 1f, bool duplicate = true)
        {
            this.opacity = opacity;
            this.pos = pos;
            this.color = color;
            this.duplicate = duplicate;
            // Random extra fade in roughly [0.0067, 0.0267); each copy starts that much dimmer
            // than its parent at that frame.
            thisParticleFade = (float)new Random().NextDouble() * particleFade + particleVariation;
            waterDashParticles.Add(this);
        }

        public void Render()
        {
            Draw.Pixel.Draw(pos, Vector2.Zero, color * opacity);
            // At 0.02 per render a particle starting at opacity 1 lasts about 50 renders.
            opacity -= particleFade;
            if (opacity <= 0f)
            {
                waterDashParticles.Remove(this);
            }
            if (opacity > 0f && duplicate)
            {
                // Copies are made with duplicate false, so they never spawn copies themselves.
                new WaterDashParticle(pos, color, opacity - thisParticleFade, false);
            }
            pos += Vector2.UnitY;
        }
    }
}
