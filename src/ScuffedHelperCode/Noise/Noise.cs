/*
 * Declares a static Noise class whose Init method is empty, so calling it has no effect.
 */
using System.Runtime.CompilerServices;
using MonoMod;
using MonoMod.RuntimeDetour;
using MonoMod.ModInterop;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;

namespace ScuffedHelperCode.Noise
{
    public static class Noise
    {
        public static void Init()
        {
        }
    }
}
