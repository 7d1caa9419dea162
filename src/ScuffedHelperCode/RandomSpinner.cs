/*
 * A rainbow crystal spinner that may vanish when a level loads. A hook on Level.LoadLevel rolls
 * each tracked RandomSpinner against its own chance after the level finishes loading.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Monocle;
using MonoMod;
using MonoMod.Utils;
using MonoMod.ModInterop;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using Microsoft.Xna.Framework;
using FMOD.Studio;
using Celeste.Mod.Entities;

namespace ScuffedHelperCode
{
    [CustomEntity("ScuffedHelper/RandomSpinner")]
    [Tracked(false)]
    class RandomSpinner: CrystalStaticSpinner
    {
        private int Max;
        /// <summary>
        /// One Random instance shared by every spinner across all loads.
        /// </summary>
        static readonly System.Random thisRandom = new System.Random();
        public static void Load(){
            On.Celeste.Level.LoadLevel += Level_LoadLevel;
        }
        public static void Unload()
        {
            On.Celeste.Level.LoadLevel -= Level_LoadLevel;
        }
        public RandomSpinner(EntityData data, Vector2 offset, EntityID gid) : base(data, offset, CrystalColor.Rainbow)
        {
            Max = data.Int("chance", 1);
        }
        private static void Level_LoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader)
        {
            orig.Invoke(self, playerIntro, isFromLoader);
            foreach (RandomSpinner entity in self.Tracker.GetEntities<RandomSpinner>()){
                // Next(0, Max) is below 1 only when it returns 0. A chance of 4 removes about one
                // spinner in four, a chance of 1 or 0 always removes it, and a negative chance
                // throws.
                if (thisRandom.Next(0, entity.Max) < 1){
                    entity.RemoveSelf();
                }
            }
        }


    }
}
