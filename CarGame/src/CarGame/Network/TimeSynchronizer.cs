/*
 * Estimates the offset between server and local clocks from a series of timed round trips. Each
 * call to AddRoundtripLatency stores one offset sample, and the public CalculateClockSkew averages
 * the samples that lie within one standard deviation of their mean. It reports success only once
 * at least five samples pass that filter. Callers keep adding samples and polling until it returns
 * true.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace CarGame.Network
{
    public class TimeSynchronizer
    {
        const double TimeSynchronizerDefaultDelayBetweenPings = 0.3; // seconds
        const int RequiredNumberOfSamplesForSync = 5;
        /// <summary>
        /// Offset samples in seconds, as server time minus local time plus half the round trip; the
        /// list only grows.
        /// </summary>
        readonly List<double> samples = new List<double>();

        public TimeSynchronizer() { }

        public void AddRoundtripLatency(double latency/* Seconds */, DateTime serverTime, DateTime localTime)
        {
            // Half the round trip is added on the assumption that the reply took half the latency
            // to arrive. Example: server 10.0 s, local 9.8 s, latency 0.2 s gives a sample of 0.2
            // + 0.1 = 0.3 s.
            samples.Add((serverTime - localTime).TotalSeconds + latency / 2); // in seconds
        }

        public bool CalculateClockSkew(out double clockSkew)
        {
            int numberOfValidSamples;
            CalculateClockSkew(out clockSkew, out numberOfValidSamples);
            // The out value is filled even when this returns false, so callers get the current
            // estimate while sync is still incomplete.
            if (numberOfValidSamples < RequiredNumberOfSamplesForSync)
            {
                Debug.LogFormat("Synching time ({0}): {1:F3}", samples.Count, clockSkew);
                return false;
            }
            Debug.LogFormat("Time synched (using {0} of {1} samples): {2:F3}", numberOfValidSamples, samples.Count, clockSkew);
            return true;
        }

        /// <summary>
        /// Population standard deviation: it divides by the count, not count minus one, and the
        /// caller must pass a non-empty list.
        /// </summary>
        static double StdDev(IList<double> values, double average)
        {
            double sumOfSquares = 0;
            for (int i = 0; i < values.Count; i++)
            {
                var v = values[i] - average;
                sumOfSquares += v * v;
            }
            return Math.Sqrt(sumOfSquares / values.Count);
        }

        void CalculateClockSkew(out double clockSkew, out int numberOfValidSamples)
        {
            // An empty list returns a skew of 0 with no valid samples. This also keeps the later
            // division by n away from zero.
            if (samples.Count == 0)
            {
                clockSkew = 0;
                numberOfValidSamples = 0;
                return;
            }

            var average = samples.Average();

            // Because this is the root mean square deviation, at least one sample is always within
            // it of the mean. That guarantees n is at least 1 below.
            var stdDevSample = StdDev(samples, average);

            // use values that are within 1 StdDev from the average
            double clockSkewTotal = 0;
            int n = 0;
            foreach (var sample in samples)
            {
                var diff = Math.Abs(sample - average);
                // The float comparison accepts samples whose distance equals the deviation up to
                // rounding. For example, with samples 1 and 3 the mean is 2, the deviation is 1,
                // and both samples are kept.
                if (diff <= stdDevSample || Mathf.Approximately((float) diff, (float) stdDevSample))
                {
                    clockSkewTotal += sample;
                    n++;
                }
            }

            clockSkew = clockSkewTotal / n;
            numberOfValidSamples = n;
        }
    }
}
