using System;
using CarGame.Settings;
using UnityEngine;

namespace CarGame
{
    /// <summary>
    /// The fuel that racing uses up. The level (0 to 1) and the refuel date are kept in the
    /// settings. When the tank runs empty it gets a refuel date, and it is full again once that
    /// date has passed. A player who bought unlimited fuel or all content is never out of fuel.
    /// </summary>
    public class FuelTank
    {
        /// <summary>
        /// Seconds of racing that a full tank lasts.
        /// </summary>
        private const float FullTankPlayTimeInSeconds = 600f;

        /// <summary>
        /// How long an empty tank takes to be full again.
        /// </summary>
        private static readonly TimeSpan RefuelDuration = TimeSpan.FromMinutes(20);

        private static FuelTank instance;

        private readonly ISettings settings;

        public event Action OnDidChangeLevel;

        private FuelTank()
        {
            settings = new Settings.Settings();
        }

        public static FuelTank Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new FuelTank();
                }

                return instance;
            }
        }

        public float Level
        {
            get
            {
                RefuelIfRefuelDateHasPassed();
                return settings.FuelLevel;
            }
        }

        /// <summary>
        /// The refuel date is in UTC.
        /// </summary>
        public DateTime RefuelDate
        {
            get { return settings.RefuelDate; }
        }

        public bool IsEmpty()
        {
            if (Store.Instance.HasPurchasedUnlimitedFuel() || Store.Instance.HasPurchasedAllContent())
            {
                return false;
            }

            return Level <= 0;
        }

        /// <summary>
        /// True while an empty tank waits for its refuel date.
        /// </summary>
        public bool HasRefuelDate()
        {
            RefuelIfRefuelDateHasPassed();
            return settings.RefuelDate > DateTime.UtcNow;
        }

        public void Refuel()
        {
            settings.FuelLevel = 1;
            // A refuel date in the past counts as none.
            settings.RefuelDate = DateTime.UtcNow;
            Debug.Log("Fuel tank was refueled.");
            DidChangeLevel();
        }

        public void ConsumeFuelForPlayTime(float seconds)
        {
            float level = Level;
            if (level <= 0)
            {
                return;
            }

            level = Mathf.Max(0, level - seconds / FullTankPlayTimeInSeconds);
            settings.FuelLevel = level;
            if (level <= 0)
            {
                settings.RefuelDate = DateTime.UtcNow + RefuelDuration;
                Debug.Log("Fuel tank is empty. It will be refueled at " + settings.RefuelDate + " (UTC).");
            }
            DidChangeLevel();
        }

        private void RefuelIfRefuelDateHasPassed()
        {
            if (settings.FuelLevel <= 0 && settings.RefuelDate <= DateTime.UtcNow)
            {
                Refuel();
            }
        }

        private void DidChangeLevel()
        {
            if (OnDidChangeLevel != null)
            {
                OnDidChangeLevel();
            }
        }
    }
}
