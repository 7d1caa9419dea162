/*
 * Registering the module, which ModTest does in its constructor, must add On.Celeste hooks, and
 * unregistering must remove them all. The test checks this through visible effects in the same
 * room both ways: the water berry's sprite path, the player's dashes after swimming, the random
 * spinner's removal, and the LastLoadTime stamp.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.ScuffedHelper;
using Monocle;
using ScuffedHelperCode;
using Xunit;

namespace ScuffedHelper.Tests
{
    public class ModuleTests : ModTest
    {
        /// <summary>How many On.Celeste hooks are in place, over every hooked method.</summary>
        private static int HookCount() => typeof(On.Celeste.Player).Assembly.GetTypes().Where(type => type.Namespace == "On.Celeste")
            .SelectMany(type => type.GetFields(BindingFlags.NonPublic | BindingFlags.Static)).Select(field => field.GetValue(null))
            .Sum(hooks => ((ICollection)hooks.GetType().GetField("hooks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hooks)).Count);

        [Fact]
        public void LoadHooksTheGameAndUnloadRemovesEveryHook()
        {
            // 13 hooks are expected in place while the module is registered.
            Assert.Equal(13, HookCount());
            DateTime before = DateTime.Now;
            Player player = Load(Data("SetWaterDashesEntity", 0, 0, 0, 0, ("isEnabled", true)), Data("RandomSpinner", 50, 0, 0, 0), Data("WaterBerry", 20, 0, 0, 0));
            Assert.InRange(ScuffedHelperModule.LastLoadTime, before, DateTime.Now);
            Assert.Equal("collectables/ScuffedHelper/waterberry/", Level.Tracker.GetEntity<WaterBerry>().Components.Get<Sprite>().Path);
            WaterAround(player);
            player.SwimUnderwaterCheck();
            // With the setter enabled and no waterDashes value, swimming gives the player 3
            // dashes.
            Assert.Equal(3, player.Dashes);
            Level.UpdateLists();
            // The spinner loads with no chance value and is gone after the next UpdateLists.
            Assert.Empty(Level.Tracker.GetEntities<RandomSpinner>());

            Everest.Unregister(Module);
            Assert.Equal(0, HookCount());
            // The stamp is kept to show that Reload without the module does not run its load
            // again.
            DateTime stamp = ScuffedHelperModule.LastLoadTime;
            Level.Reload();
            Level.UpdateLists();
            player = Level.Tracker.GetEntity<Player>();
            WaterAround(player);
            player.SwimUnderwaterCheck();
            Assert.Equal(stamp, ScuffedHelperModule.LastLoadTime);
            Assert.Equal("collectables/strawberry/", Level.Tracker.GetEntity<WaterBerry>().Components.Get<Sprite>().Path);
            // Without hooks, swimming leaves the game's single dash, the berry uses the strawberry
            // sprite, and the spinner stays.
            Assert.Equal(1, player.Dashes);
            Assert.Single(Level.Tracker.GetEntities<RandomSpinner>());
        }
    }
}
