using System;
using UnityEngine;

namespace CarGame.UI
{
    /// <summary>
    /// Like WaitUntil, but also ends once the given number of seconds of game time has passed.
    /// The predicate is checked on every frame, also the last, so a predicate with side effects
    /// has run once more when the wait ends on time.
    /// </summary>
    public class WaitUntilWithTimeout : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        private readonly float timeoutTime;

        public WaitUntilWithTimeout(float timeoutInSeconds, Func<bool> predicate)
        {
            this.predicate = predicate;
            timeoutTime = Time.time + timeoutInSeconds;
        }

        public override bool keepWaiting { get { return !predicate() && Time.time < timeoutTime; } }
    }
}
