/*
 * Checks TimeSynchronizer's clock-skew estimate from round-trip samples. It must report success
 * only from the fifth sample on, and it must leave out a sample far from the rest.
 */
using System;
using CarGame.Network;
using Xunit;

namespace CarGame.Tests
{
    public class TimeSynchronizerTests
    {
        private static readonly DateTime Local = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void SkewIsReportedOnlyAfterFiveSamples()
        {
            var synchronizer = new TimeSynchronizer();
            double skew;
            // Each sample has a 0.4 s round trip and a remote time 1 s ahead of local. The
            // expected skew of 1.2 is 1 + 0.4 / 2. With four samples the call returns false, but
            // it still fills in that value.
            for (int i = 0; i < 4; i++) synchronizer.AddRoundtripLatency(0.4, Local.AddSeconds(1), Local);
            Assert.False(synchronizer.CalculateClockSkew(out skew));
            Assert.Equal(1.2, skew, 6);

            synchronizer.AddRoundtripLatency(0.4, Local.AddSeconds(1), Local);
            Assert.True(synchronizer.CalculateClockSkew(out skew));
        }

        [Fact]
        public void SamplesBeyondOneDeviationAreLeftOut()
        {
            var synchronizer = new TimeSynchronizer();
            double skew;
            for (int i = 0; i < 6; i++) synchronizer.AddRoundtripLatency(0.2, Local.AddSeconds(2), Local);
            // The six samples at 2 s give 2 + 0.2 / 2 = 2.1. All seven offsets together average 3.
            // The lone 9 lies far beyond one deviation of that average, and only by dropping it
            // does the result come out at 2.1.
            synchronizer.AddRoundtripLatency(0.2, Local.AddSeconds(9), Local);

            Assert.True(synchronizer.CalculateClockSkew(out skew));
            Assert.Equal(2.1, skew, 6);
        }
    }
}
