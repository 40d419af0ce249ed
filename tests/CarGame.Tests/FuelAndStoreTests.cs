/*
 * Checks the fuel tank and the store, both used through shared instances, inside the engine test
 * base. The tank's refuel date is read from settings, so writing it through a separate Settings
 * object changes what the tank reports. Event handlers are detached after use so that they do not
 * fire during later tests on the same instances.
 */
using System;
using UnityEngine.Purchasing;
using Xunit;

namespace CarGame.Tests
{
    public class FuelAndStoreTests : EngineTest
    {
        private readonly Settings.Settings settings = new Settings.Settings();

        [Fact]
        public void PlayingEmptiesTheTankUntilItsRefuelDatePasses()
        {
            var tank = FuelTank.Instance;
            int changes = 0;
            Action counter = () => changes++;
            tank.OnDidChangeLevel += counter;
            // 300 units of play time leave the tank at half.
            tank.ConsumeFuelForPlayTime(300);
            Assert.Equal(0.5f, tank.Level, 3);
            Assert.False(tank.IsEmpty());

            // Consuming more than what is left empties the tank and sets a refuel date more than
            // ten minutes ahead.
            tank.ConsumeFuelForPlayTime(1000);
            // The counter is detached before the refuel below, so that change is not counted.
            tank.OnDidChangeLevel -= counter;
            Assert.True(tank.IsEmpty());
            Assert.True(tank.HasRefuelDate());
            Assert.True(tank.RefuelDate > DateTime.UtcNow.AddMinutes(10));
            // Each of the two consumption calls raised the change event once.
            Assert.Equal(2, changes);

            // A refuel date in the past, written through settings, makes the tank report full and
            // not empty.
            settings.RefuelDate = DateTime.UtcNow.AddSeconds(-1);
            Assert.False(tank.IsEmpty());
            Assert.Equal(1f, tank.Level);
        }

        [Fact]
        public void UnpaidPurchaseFailsAndOnlyAPaidUnlimitedTankIsNeverEmpty()
        {
            var store = Store.Instance;
            Assert.True(StepUntil(store.IsInitialized));
            string failed = null, purchased = null;
            Store.FailedPurchaseArgs onFailed = (id, cancelled, reason) => failed = id;
            Action<string> onPurchased = id => purchased = id;
            store.OnPurchaseDidFailForProduct += onFailed;
            store.OnDidPurchaseProduct += onPurchased;
            try
            {
                // Start with an empty tank so the purchase has a visible effect.
                FuelTank.Instance.ConsumeFuelForPlayTime(1000);

                // No success has been arranged yet, so this purchase fails: the failure handler
                // gets the product id, unlimited fuel is not granted, and the tank stays empty.
                store.PurchaseUnlimitedFuel();
                Assert.True(StepUntil(() => failed != null));
                Assert.False(store.HasPurchasedUnlimitedFuel());
                Assert.True(FuelTank.Instance.IsEmpty());

                // Marks the unlimited fuel product so that its next purchase succeeds.
                UnityPurchasing.PurchaseSucceedsForTest(store.UnlimitedFuelProductIdentifier);
                store.PurchaseUnlimitedFuel();
                Assert.True(StepUntil(() => purchased != null));
                Assert.True(store.HasPurchasedUnlimitedFuel());
                // Once unlimited fuel is bought, the tank reports not empty even though it was
                // never refilled.
                Assert.False(FuelTank.Instance.IsEmpty());
            }
            finally
            {
                // Detached in finally, so a failed assertion does not leave handlers attached to
                // the shared store.
                store.OnPurchaseDidFailForProduct -= onFailed;
                store.OnDidPurchaseProduct -= onPurchased;
            }
        }
    }
}
