/*
 * Checks how RaceResults orders finish times and derives the local player's position and XP, that
 * GameWorld broadcasts reach a car from TestCar until it is destroyed, and how RaceTime.FormatTime
 * renders a time. The engine-based cases advance time only through FrameLoop.Step.
 */
using CarGame.Game;
using Xunit;

namespace CarGame.Tests
{
    public class RaceTests : EngineTest
    {
        [Fact]
        public void ResultsAreOrderedByTimeWithTheLocalPlayersPositionAndXP()
        {
            var results = new RaceResults("level_1");
            results.AddRaceTime("2", "bob", 61.5f, false);
            results.AddRaceTime("1", "me", 70f, true);
            results.AddRaceTime("3", "cid", 55f, false);
            // A second time for id "2" replaces bob's first entry. If 61.5 were kept, bob would
            // come before me at 70. The expected order cid 55, me 70, bob 80 shows that the later
            // time won.
            results.AddRaceTime("2", "bob", 80f, false);

            Assert.Equal(new[] { "cid", "me", "bob" }, System.Linq.Enumerable.Select(results.PlayerResults, r => r.Username));
            Assert.Equal(2, results.GetPositionOfLocalPlayer());
            Assert.Equal(250, results.GetXPForLocalPlayer());
        }

        [Fact]
        public void PlayerWhoDidNotFinishComesLastWithoutPositionOrXP()
        {
            var results = new RaceResults("level_1");
            // A NaN time marks a player who did not finish. This player is added first but is
            // expected to sort after bob's 61.5, with position 0 and no XP.
            results.AddRaceTime("1", "me", float.NaN, true);
            results.AddRaceTime("2", "bob", 61.5f, false);

            Assert.Equal("me", results.PlayerResults[1].Username);
            Assert.Equal(0, results.GetPositionOfLocalPlayer());
            Assert.Equal(0, results.GetXPForLocalPlayer());

            // Re-adding id "1" with 50 replaces the NaN. Since 50 beats 61.5, the local player
            // moves to first place.
            results.AddRaceTime("1", "me", 50f, true);
            Assert.Equal(350, results.GetXPForLocalPlayer());
            results.RemoveRaceTimeForLocalPlayer();
            Assert.Equal(0, results.GetPositionOfLocalPlayer());
        }

        [Fact]
        public void GameWorldEventsReachTheCar()
        {
            var car = TestCar.Build();
            UnityEngine.FrameLoop.Step(0.02f);

            GameWorld.Instance.BroadcastGameStarted();
            Assert.True(car.HasStarted);

            car.NitroEnabled = true;
            // Finishing is expected to pull the handbrake and switch nitro off, even though nitro
            // was just turned on.
            GameWorld.Instance.BroadcastGameFinished();
            Assert.True(car.Handbrake);
            Assert.False(car.NitroEnabled);

            UnityEngine.Object.Destroy(car.gameObject);
            // Destroy takes effect on the next frame step. After that, the finish broadcast no
            // longer reaches the car, so nitro stays on.
            UnityEngine.FrameLoop.Step(0.02f);
            car.NitroEnabled = true;
            GameWorld.Instance.BroadcastGameFinished();
            Assert.True(car.NitroEnabled);
        }

        /// <summary>
        /// 83.4567 s is 1 minute and 23.4567 s, so it shows as 1:23.46. 59.996 rounds up to a full
        /// minute, so it carries into 1:00.00 instead of showing 0:60.00.
        /// </summary>
        [Theory]
        [InlineData(83.4567f, "1:23.46")]
        [InlineData(9.5f, "0:09.50")]
        [InlineData(59.996f, "1:00.00")]
        public void RaceTimeIsShownInMinutesSecondsAndHundredths(float seconds, string text)
        {
            Assert.Equal(text, RaceTime.FormatTime(seconds));
        }
    }
}
