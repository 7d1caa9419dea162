/*
 * Checks RandomSpinner's chance value: with chance 1 the spinner is removed at the UpdateLists
 * after load, while with int.MaxValue it stays.
 */
using Celeste;
using ScuffedHelperCode;
using Xunit;

namespace ScuffedHelper.Tests
{
    public class RandomSpinnerTests : ModTest
    {
        [Fact]
        public void SpinnerWithChanceOneIsRemovedAtTheUpdateAfterTheLoad()
        {
            Load(Data("RandomSpinner", 0, 0, 0, 0, ("chance", 1)));
            RandomSpinner spinner = (RandomSpinner)Assert.Single(Level.Tracker.GetEntities<RandomSpinner>());
            // The spinner loads with the rainbow crystal colour.
            Assert.Equal(CrystalColor.Rainbow, spinner.Color);
            Level.UpdateLists();
            Assert.Empty(Level.Tracker.GetEntities<RandomSpinner>());
        }

        [Fact]
        public void SpinnerWithALargeChanceStays()
        {
            Load(Data("RandomSpinner", 0, 0, 0, 0, ("chance", int.MaxValue)));
            Level.UpdateLists();
            Assert.Single(Level.Tracker.GetEntities<RandomSpinner>());
        }
    }
}
