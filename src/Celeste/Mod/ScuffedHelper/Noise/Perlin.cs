using System;
using System.Linq;

namespace Celeste.Mod.ScuffedHelper.Noise
{
    /// <summary>
    /// Improved Perlin gradient noise in three dimensions, scaled to 0..1; it drives the animated
    /// push block background.
    /// </summary>
    public static class Perlin
    {
        /// <summary>
        /// A fixed shuffle of 0..255, written twice so that an index plus one never runs off the
        /// end.
        /// </summary>
        private static readonly int[] permutation = BuildPermutation();

        private static int[] BuildPermutation()
        {
            int[] values = Enumerable.Range(0, 256).ToArray();
            new Random(1997).Shuffle(values);
            return values.Concat(values).ToArray();
        }

        public static double perlin(double x, double y, double z)
        {
            int xi = (int)Math.Floor(x) & 255;
            int yi = (int)Math.Floor(y) & 255;
            int zi = (int)Math.Floor(z) & 255;
            x -= Math.Floor(x);
            y -= Math.Floor(y);
            z -= Math.Floor(z);
            double u = Fade(x);
            double v = Fade(y);
            double w = Fade(z);
            int[] p = permutation;
            int a = p[xi] + yi, aa = p[a] + zi, ab = p[a + 1] + zi;
            int b = p[xi + 1] + yi, ba = p[b] + zi, bb = p[b + 1] + zi;
            double near = Lerp(v, Lerp(u, Grad(p[aa], x, y, z), Grad(p[ba], x - 1, y, z)),
                                  Lerp(u, Grad(p[ab], x, y - 1, z), Grad(p[bb], x - 1, y - 1, z)));
            double far = Lerp(v, Lerp(u, Grad(p[aa + 1], x, y, z - 1), Grad(p[ba + 1], x - 1, y, z - 1)),
                                 Lerp(u, Grad(p[ab + 1], x, y - 1, z - 1), Grad(p[bb + 1], x - 1, y - 1, z - 1)));
            return Math.Clamp((Lerp(w, near, far) + 1) / 2, 0, 1);
        }

        private static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);

        private static double Lerp(double t, double a, double b) => a + t * (b - a);

        /// <summary>Dot product of the offset with one of twelve edge gradients picked by the hash.</summary>
        private static double Grad(int hash, double x, double y, double z)
        {
            int h = hash & 15;
            double u = h < 8 ? x : y;
            double v = h < 4 ? y : (h == 12 || h == 14 ? x : z);
            return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
        }
    }
}
