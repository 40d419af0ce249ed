/*
 * Pins the experience table through its lookups: the level reached for a point total, the progress
 * and relative points within a level, rank names, and which reward each level unlocks.
 */
using CarGame.Model;
using Xunit;

namespace CarGame.Tests
{
    public class ExperienceTests
    {
        /// <summary>
        /// 100 points reaches level 1, and 449 is still level 1. 46900 reaches the last threshold,
        /// so the level stays at 35 even at a million points.
        /// </summary>
        [Theory]
        [InlineData(0, 0)]
        [InlineData(99, 0)]
        [InlineData(100, 1)]
        [InlineData(449, 1)]
        [InlineData(46899, 34)]
        [InlineData(46900, 35)]
        [InlineData(1000000, 35)]
        public void LevelCountsTheThresholdsReached(int xp, int level)
        {
            Assert.Equal(level, ExperiencePoints.GetLevelForXP(xp));
        }

        [Fact]
        public void ProgressAndRelativePointsWithinALevel()
        {
            Assert.Equal(1f, ExperiencePoints.GetProgressForCurrentLevel(449));
            // 50000 is past the last threshold, and progress stays at 1 there.
            Assert.Equal(1f, ExperiencePoints.GetProgressForCurrentLevel(50000));
            int current, total;
            // 275 points is 175 into level 1, which starts at 100, out of a span of 350, so level
            // 2 starts at 450.
            ExperiencePoints.GetRelativePointsForLevel(275, out current, out total);
            Assert.Equal(175, current);
            Assert.Equal(350, total);
            Assert.Equal("Rookie", ExperiencePoints.GetRank(4));
        }

        [Fact]
        public void RewardsUnlockAtTheirLevel()
        {
            Assert.Equal("com.brinerex.cargame.wheels.gt_one", ExperienceRewards.ForLevel(2));
            Assert.Equal(35, ExperienceRewards.LevelFor("com.brinerex.cargame.cars.car_bubbles_01"));
            // A product with no level in the table reports the PurchaseOnly value instead of a
            // level.
            Assert.Equal(ExperienceRewards.PurchaseOnly, ExperienceRewards.LevelFor("com.brinerex.cargame.cars.unknown"));
        }
    }
}
