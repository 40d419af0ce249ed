/*
 * Contract for a store of account, car, launch, store-rating, fuel, notification, client-version,
 * audio, purchase, debug and attribution settings, mostly read and written through properties.
 * Values that are lists or keyed by a car id go through explicit Get and Set method pairs instead.
 * The contract also includes a parameterless Save method, whose effect and required timing are
 * left to implementations.
 */
using System;
using System.Collections.Generic;

namespace CarGame.Settings
{
    public interface ISettings
    {
        string AccessToken { get; set; }
        string UserId { get; set; }
        bool GeneratedUsername { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        string Email { get; set; }
        string CarName { get; set; }
        string CarSkin { get; set; }
        /// <summary>
        /// Get-only, as is IsFirstAppLaunchDateSet; in this group only FirstAppLaunchDate has a
        /// setter.
        /// </summary>
        TimeSpan TimeSinceFirstAppLaunch { get; }
        bool IsFirstAppLaunchDateSet { get; }
        DateTime FirstAppLaunchDate { get; set; }
        int ExperiencePoints { get; set; }
        int StoreRatingUseCount { get; set; }
        bool StoreRatingUserHasRated { get; set; }
        bool StoreRatingUserHasDelayedRating { get; set; }
        bool StoreRatingUserHasDeclinedToRate { get; set; }
        DateTime StoreRatingInstallDate { get; set; }
        DateTime StoreRatingLastPromptDate { get; set; }
        float FuelLevel { get; set; }
        DateTime RefuelDate { get; set; }
        float DelayUntilPartialTankRefueledNotification { get; set; }
        DateTime InterstitialShownDate { get; set; }
        bool IsRemoteNotificationsEnabled { get; set; }
        bool IsFriendsPresenceNotificationsEnabled { get; set; }
        bool IsLeaderboardNotificationsEnabled { get; set; }
        string NotifiableDeviceRegistrationId { get; set; }
        int LatestCheckedClientVersion { get; set; }
        int NewestClientVersion { get; set; }
        int RequiredClientVersion { get; set; }
        /// <summary>
        /// The setter takes a whole List, so callers can replace every lobby server at once.
        /// </summary>
        List<LobbyServer> LobbyServers { get; set; }
        bool ShouldRecordReplays { get; set; }
        bool HasCompletedTutorial { get; set; }
        bool UserIsNewbie { get; set; }
        bool MusicMuted { get; set; }
        bool SoundEffectsMuted { get; set; }
        bool HasPurchasedUnlimitedFuel { get; set; }
        bool HasPurchasedAllContent { get; set; }
        bool IsFpsDebugEnabled { get; set; }
        bool IsForceVideoRecordingSupportedForDebugging { get; set; }
        /// <summary>
        /// The selected leaderboard is stored as a plain int, not as an enum.
        /// </summary>
        int SelectedLeaderboard { get; set; }
        int EarnedExperiencePoints { get; set; }
        string EarningsToken { get; set; }
        int SeenPostsInFeedbackForum { get; set; }
        bool HasShownWelcomeBetaUserScreen { get; set; }
        string AppsFlyerSourceId { get; set; }
        string AppsFlyerCampaign { get; set; }

        /// <summary>
        /// These are method pairs, not properties: transactions and purchased products are read and
        /// written as whole collections, and the wheel choice is looked up by car id.
        /// </summary>
        List<ExperiencePointsTransaction> GetExperiencePointsTransactions();
        void SetExperiencePointsTransactions(List<ExperiencePointsTransaction> transactions);
        string GetSelectedWheelForCar(string carId);
        void SetSelectedWheelForCar(string carId, string wheel);
        IList<string> GetPurchasedProducts();
        void SetPurchasedProducts(IList<string> products);
        /// <summary>
        /// The interface itself sets no order between Save and the setters.
        /// </summary>
        void Save();
    }
}
