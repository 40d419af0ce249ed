/*
 * Gathers, as string constants grouped by feature, the names of stored values: account sign-in,
 * car choice, store-rating prompts, fuel, notifications, client versions, lobby servers,
 * purchases, experience earnings, install attribution and debug switches. Because these are const,
 * the compiler copies each string into the code that uses it, so other assemblies see a changed
 * value only after they are rebuilt.
 */
namespace CarGame.Settings
{
    /// <summary>
    /// These are the names of the stored settings. Changing a value orphans the data already saved
    /// under the old name.
    /// </summary>
    public class Keys
    {
        public const string AccessToken = "AccessToken";

        public const string UserId = "UserId";

        public const string GeneratedUsername = "GeneratedUsername";

        /// <summary>
        /// These three stored names are lowercase, unlike the capitalized names around them, so a
        /// name built from the identifier's spelling would not match.
        /// </summary>
        public const string Username = "username";
        public const string Password = "password";
        public const string Email = "email";

        public const string CarName = "carname";
        public const string CarSkin = "carskin";

        /// <summary>
        /// The stored string ends in a Key suffix that the identifier lacks. Only the string
        /// matters for stored data, so the identifier can be renamed without touching saved values.
        /// </summary>
        public const string FirstAppLaunchDate = "FirstAppLaunchDateKey";

        public const string ExperiencePoints = "ExperiencePoints";
        /// <summary>
        /// The store-rating names carry a BIT prefix absent from the identifiers, so look them up
        /// through these constants rather than by retyping the identifier.
        /// </summary>
        public const string StoreRatingUseCount = "BITStoreRatingUseCount";
        public const string StoreRatingUserHasRated = "BITStoreRatingUserHasRated";
        public const string StoreRatingUserHasDelayedRating = "BITStoreRatingUserHasDelayedRating";
        public const string StoreRatingUserHasDeclinedToRate = "BITStoreRatingUserHasDeclinedToRate";
        public const string StoreRatingInstallDate = "BITStoreRatingInstallDateKey";
        public const string StoreRatingLastPromptDate = "BITStoreRatingLastPromptDateKey";

        public const string FuelLevel = "FuelLevel";
        public const string RefuelDate = "RefuelDate";
        public const string DelayUntilPartialTankRefueledNotification = "DelayUntilPartialTankRefueledNotificationKey";

        public const string InterstitialShownDate = "InterstitialShownDateKey";

        /// <summary>
        /// The value drops the leading "Is" of the identifier, and several keys below also differ
        /// from their identifiers in this way.
        /// </summary>
        public const string IsRemoteNotificationsEnabled = "RemoteNotificationsEnabled";
        public const string IsFriendsPresenceNotificationsEnabled = "IsFriendsPresenceNotificationsEnabledKey";
        public const string IsLeaderboardNotificationsEnabled = "IsLeaderboardNotificationsEnabledKey";
        public const string NotifiableDeviceRegistrationId = "NotifiableDeviceRegistrationId";

        public const string LatestCheckedClientVersion = "LatestCheckedClientVersionKey";
        public const string NewestClientVersion = "NewestClientVersionKey";
        public const string RequiredClientVersion = "RequiredClientVersionKey";

        public const string LobbyServers = "LobbyServersKey";
        /// <summary>
        /// The nested names are field names inside a stored entry, not top-level keys: hostname and
        /// latency (below) within the LobbyServers entry, and amount and token within an
        /// earned-experience transaction.
        /// </summary>
        public const string LobbyServersHostname = "hostname";
        public const string LobbyServersLatency = "latency";

        public const string ShouldRecordReplays = "ShouldRecordReplaysKey";

        /// <summary>
        /// The value "completedTutorial" differs from the identifier in both wording and case.
        /// </summary>
        public const string HasCompletedTutorial = "completedTutorial";
        public const string UserIsNewbieOverride = "UserIsNewbieOverrideKey";

        public const string MusicMuted = "MusicMutedKey";
        public const string SoundEffectsMuted = "SoundEffectsMutedKey";

        public const string HasPurchasedAllContent = "HasPurchasedAllContentKey";
        public const string HasPurchasedUnlimitedFuel = "HasPurchasedUnlimitedFuelKey";
        public const string PurchasedProducts = "PurchasedProducts";

        public const string SelectedWheelsForCar = "SelectedWheelsForCarKey";
        public const string SelectedLeaderboard = "SelectedLeaderboardKey";
        public const string EarningsToken = "EarningsToken";
        public const string EarnedExperiencePoints = "EarnedExperiencePoints";
        public const string EarnedExperiencePointsTransaction = "EarnedExperiencePointsTransaction";
        public const string EarnedExperiencePointsTransactionAmount = "amount";
        public const string EarnedExperiencePointsTransactionToken = "token";
        /// <summary>
        /// The value omits the "Seen" that starts the identifier.
        /// </summary>
        public const string SeenPostsInFeedbackForum = "PostsInFeedbackForum";

        /// <summary>
        /// The "_Unity" suffix makes this a different stored name from
        /// "HasShownWelcomeBetaUserScreen", so a value saved under that plain name is not read
        /// here.
        /// </summary>
        public const string HasShownWelcomeBetaUserScreen = "HasShownWelcomeBetaUserScreen_Unity";

        // AppsFlyer install acquisition keys
        public const string AppsFlyerSourceId = "BITAnalyticsAppsFlyerSourceIdKey";
        public const string AppsFlyerCampaign = "BITAnalyticsAppsFlyerCampaignKey";

        // local only debug keys
        public const string IsFpsDebugEnabled = "IsFpsDebugEnabled";
        public const string IsForceVideoRecordingSupportedForDebugging = "IsForceVideoRecordingSupportedForDebugging";
    }
}
