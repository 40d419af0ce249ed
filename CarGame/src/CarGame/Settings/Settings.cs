/*
 * Implements ISettings as a thin layer over Unity PlayerPrefs. Each property reads or writes one
 * key on every access with no caching, so separate Settings instances always agree. Booleans are
 * stored as ints 0/1 and dates as UTC text. Lists are spread over indexed keys and end at the
 * first missing index. A few setters also forward the new value to NotificationHandler. Writes
 * reach disk when Save calls PlayerPrefs.Save.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using CarGame.Game;

namespace CarGame.Settings
{
    /// <summary>
    /// Stored as two PlayerPrefs keys sharing one index, one for the hostname and one for the
    /// latency.
    /// </summary>
    public struct LobbyServer
    {
        public string Hostname { get; set; }
        public float Latency { get; set; }
    }

    /// <summary>
    /// Stored like LobbyServer as an amount key and a token key per index; the amount key marks
    /// whether an entry exists.
    /// </summary>
    public struct ExperiencePointsTransaction
    {
        public int Amount { get; set; }
        public string Token { get; set; }
    }

    public class Settings : ISettings
    {
        // Account
        public string AccessToken
        {
            get { return PlayerPrefs.GetString("AccessToken"); }
            set
            {
                PlayerPrefs.SetString("AccessToken", value);
                // Every assignment, including the one made during import, is also pushed to
                // NotificationHandler, so its Instance must be usable whenever this setter runs.
                NotificationHandler.Instance.SetAccessToken(value);
            }
        }

        public string UserId
        {
            get { return PlayerPrefs.GetString("UserId"); }
            set { PlayerPrefs.SetString("UserId", value); }
        }

        public bool GeneratedUsername
        {
            // False when the key was never written.
            get { return GetBoolForKey("GeneratedUsername"); }
            set { SetBoolForKey("GeneratedUsername", value); }
        }

        public string Username
        {
            get { return PlayerPrefs.GetString("username"); }
            set { PlayerPrefs.SetString("username", value); }
        }

        public string Password
        {
            get { return PlayerPrefs.GetString("password"); }
            set { PlayerPrefs.SetString("password", value); }
        }

        public string Email
        {
            get { return PlayerPrefs.GetString("email"); }
            set { PlayerPrefs.SetString("email", value); }
        }

        // For multiplayer matchmaking
        public string CarName
        {
            // A new player drives the car that level 0 rewards (ExperienceRewards) until one is chosen.
            get { return PlayerPrefs.GetString("carname", "Tierra"); }
            set { PlayerPrefs.SetString("carname", value); }
        }

        public string CarSkin
        {
            // Unset players get "Blue" without anything being stored.
            get { return PlayerPrefs.GetString("carskin", "Blue"); }
            set { PlayerPrefs.SetString("carskin", value); }
        }

        // Experience points and store rating

        public TimeSpan TimeSinceFirstAppLaunch
        {
            // Uses FirstAppLaunchDate, which is DateTime.MinValue when unset, making the span very
            // large. A stored date ahead of the device clock gives a negative span, which is
            // clamped to zero.
            get
            {
                DateTime now = DateTime.UtcNow;
                TimeSpan timeSinceFirstAppLaunch = now - FirstAppLaunchDate;
                if (timeSinceFirstAppLaunch.TotalMilliseconds < 0)
                {
                    return TimeSpan.Zero;
                }
                return timeSinceFirstAppLaunch;
            }
        }

        public bool IsFirstAppLaunchDateSet
        {
            // A key holding only whitespace counts as unset, so ImportSettings will then stamp the
            // current time.
            get { return PlayerPrefs.HasKey("FirstAppLaunchDateKey") && PlayerPrefs.GetString("FirstAppLaunchDateKey").Trim().Length > 0; }
        }

        public DateTime FirstAppLaunchDate
        {
            get { return GetDateTimeForKey("FirstAppLaunchDateKey"); }
            set { SetDateTimeForKey("FirstAppLaunchDateKey", value); }
        }

        public int ExperiencePoints
        {
            // Missing int keys read as 0 throughout this class.
            get { return PlayerPrefs.GetInt("ExperiencePoints"); }
            set { PlayerPrefs.SetInt("ExperiencePoints", value); }
        }

        public int StoreRatingUseCount
        {
            get { return PlayerPrefs.GetInt("BITStoreRatingUseCount"); }
            set { PlayerPrefs.SetInt("BITStoreRatingUseCount", value); }
        }

        public bool StoreRatingUserHasRated
        {
            get { return GetBoolForKey("BITStoreRatingUserHasRated"); }
            set { SetBoolForKey("BITStoreRatingUserHasRated", value); }
        }

        public bool StoreRatingUserHasDelayedRating
        {
            get { return GetBoolForKey("BITStoreRatingUserHasDelayedRating"); }
            set { SetBoolForKey("BITStoreRatingUserHasDelayedRating", value); }
        }

        public bool StoreRatingUserHasDeclinedToRate
        {
            get { return GetBoolForKey("BITStoreRatingUserHasDeclinedToRate"); }
            set { SetBoolForKey("BITStoreRatingUserHasDeclinedToRate", value); }
        }

        public DateTime StoreRatingInstallDate
        {
            get { return GetDateTimeForKey("BITStoreRatingInstallDateKey"); }
            set { SetDateTimeForKey("BITStoreRatingInstallDateKey", value); }
        }

        public DateTime StoreRatingLastPromptDate
        {
            get { return GetDateTimeForKey("BITStoreRatingLastPromptDateKey"); }
            set { SetDateTimeForKey("BITStoreRatingLastPromptDateKey", value); }
        }

        // Fuel

        public float FuelLevel
        {
            // A player with no stored value starts with a full tank of 1.0.
            get { return PlayerPrefs.GetFloat("FuelLevel", 1.0f); }
            set { PlayerPrefs.SetFloat("FuelLevel", value); }
        }

        public DateTime RefuelDate
        {
            get { return GetDateTimeForKey("RefuelDate"); }
            set { SetDateTimeForKey("RefuelDate", value); }
        }

        public float DelayUntilPartialTankRefueledNotification
        {
            get
            {
                // Defaults to one day, 86400 seconds, when the key is absent.
                var defaultDelay = (float)TimeSpan.FromDays(1).TotalSeconds;
                return PlayerPrefs.GetFloat("DelayUntilPartialTankRefueledNotificationKey", defaultDelay);
            }
            set { PlayerPrefs.SetFloat("DelayUntilPartialTankRefueledNotificationKey", value); }
        }

        // Advertisement

        public DateTime InterstitialShownDate
        {
            get { return GetDateTimeForKey("InterstitialShownDateKey"); }
            set { SetDateTimeForKey("InterstitialShownDateKey", value); }
        }

        // Remote Notifications

        public bool IsRemoteNotificationsEnabled
        {
            get { return GetBoolForKey("RemoteNotificationsEnabled"); }
            set
            {
                SetBoolForKey("RemoteNotificationsEnabled", value);
                // Forwarded after storing, so NotificationHandler sees the same value the getter
                // will return.
                NotificationHandler.Instance.SetRemoteNotificationsEnabled(value);
            }
        }

        public bool IsFriendsPresenceNotificationsEnabled
        {
            get { return GetBoolForKey("IsFriendsPresenceNotificationsEnabledKey"); }
            set { SetBoolForKey("IsFriendsPresenceNotificationsEnabledKey", value); }
        }

        public bool IsLeaderboardNotificationsEnabled
        {
            get { return GetBoolForKey("IsLeaderboardNotificationsEnabledKey"); }
            set { SetBoolForKey("IsLeaderboardNotificationsEnabledKey", value); }
        }

        public string NotifiableDeviceRegistrationId
        {
            get { return PlayerPrefs.GetString("NotifiableDeviceRegistrationId"); }
            set { PlayerPrefs.SetString("NotifiableDeviceRegistrationId", value); }
        }

        // Version

        public int LatestCheckedClientVersion
        {
            get { return PlayerPrefs.GetInt("LatestCheckedClientVersionKey"); }
            set { PlayerPrefs.SetInt("LatestCheckedClientVersionKey", value); }
        }

        public int NewestClientVersion
        {
            get { return PlayerPrefs.GetInt("NewestClientVersionKey"); }
            set { PlayerPrefs.SetInt("NewestClientVersionKey", value); }
        }

        public int RequiredClientVersion
        {
            get { return PlayerPrefs.GetInt("RequiredClientVersionKey"); }
            set { PlayerPrefs.SetInt("RequiredClientVersionKey", value); }
        }

        public List<LobbyServer> LobbyServers
        {
            // Reads index 0, 1, 2 and onward until a hostname key is missing. A missing latency
            // key at an index that has a hostname reads as 0.
            get
            {
                var servers = new List<LobbyServer>();

                for (int i = 0; ; i += 1)
                {
                    string hostnameKey = GetLobbyServerHostnameKey(i);
                    string latencyKey = GetLobbyServerLatencyKey(i);

                    if (PlayerPrefs.HasKey(hostnameKey))
                    {
                        servers.Add(new LobbyServer()
                        {
                            Hostname = PlayerPrefs.GetString(hostnameKey),
                            Latency = PlayerPrefs.GetFloat(latencyKey)
                        });
                    }
                    else
                    {
                        break;
                    }
                }

                return servers;
            }

            // Overwrites indices below the new count and deletes leftovers until the first absent
            // hostname key. Example: 3 stored servers and a list of 1 writes index 0, deletes 1
            // and 2, stops at 3. Indices must stay contiguous from 0 for the getter to see them.
            set
            {
                // A null list clears all stored servers.
                List<LobbyServer> servers = value ?? new List<LobbyServer>();

                for (int i = 0; ; i += 1)
                {
                    string hostnameKey = GetLobbyServerHostnameKey(i);
                    string latencyKey = GetLobbyServerLatencyKey(i);

                    if (i < servers.Count)
                    {
                        PlayerPrefs.SetString(hostnameKey, servers[i].Hostname);
                        PlayerPrefs.SetFloat(latencyKey, servers[i].Latency);
                    }
                    else if (PlayerPrefs.HasKey(hostnameKey))
                    {
                        PlayerPrefs.DeleteKey(hostnameKey);
                        PlayerPrefs.DeleteKey(latencyKey);
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        public bool ShouldRecordReplays
        {
            // When the key was never written, the default comes from VideoRecorder for this
            // device.
            get { return GetBoolForKey("ShouldRecordReplaysKey", VideoRecorder.DefaultSettingEnabledForCurrentDevice()); }
            set { SetBoolForKey("ShouldRecordReplaysKey", value); }
        }

        public bool HasCompletedTutorial
        {
            get { return GetBoolForKey("completedTutorial"); }
            set { SetBoolForKey("completedTutorial", value); }
        }

        public bool UserIsNewbie
        {
            // A stored override wins whether true or false. Otherwise the player counts as new for
            // the first 10 minutes after the first launch date.
            get
            {
                if (PlayerPrefs.HasKey("UserIsNewbieOverrideKey"))
                {
                    return GetBoolForKey("UserIsNewbieOverrideKey");
                }

                // With no first launch date stored, the elapsed time is measured from
                // DateTime.MinValue, so this is false.
                return TimeSinceFirstAppLaunch < TimeSpan.FromMinutes(10);
            }

            set { SetBoolForKey("UserIsNewbieOverrideKey", value); }
        }

        public bool MusicMuted
        {
            get { return GetBoolForKey("MusicMutedKey"); }
            set { SetBoolForKey("MusicMutedKey", value); }
        }

        public bool SoundEffectsMuted
        {
            get { return GetBoolForKey("SoundEffectsMutedKey"); }
            set { SetBoolForKey("SoundEffectsMutedKey", value); }
        }

        public bool HasPurchasedUnlimitedFuel
        {
            get { return GetBoolForKey("HasPurchasedUnlimitedFuelKey"); }
            set { SetBoolForKey("HasPurchasedUnlimitedFuelKey", value); }
        }

        public bool HasPurchasedAllContent
        {
            get { return GetBoolForKey("HasPurchasedAllContentKey"); }
            set { SetBoolForKey("HasPurchasedAllContentKey", value); }
        }

        public bool IsFpsDebugEnabled
        {
            get { return GetBoolForKey("IsFpsDebugEnabled"); }
            set { SetBoolForKey("IsFpsDebugEnabled", value); }
        }

        public bool IsForceVideoRecordingSupportedForDebugging
        {
            get { return GetBoolForKey("IsForceVideoRecordingSupportedForDebugging"); }
            set { SetBoolForKey("IsForceVideoRecordingSupportedForDebugging", value); }
        }

        static int experiencePointsForDebug = -1;

        public int SelectedLeaderboard
        {
            get { return PlayerPrefs.GetInt("SelectedLeaderboardKey"); }
            set { PlayerPrefs.SetInt("SelectedLeaderboardKey", value); }
        }

        public int EarnedExperiencePoints
        {
            get { return PlayerPrefs.GetInt("EarnedExperiencePoints"); }
            set { PlayerPrefs.SetInt("EarnedExperiencePoints", value); }
        }

        public string EarningsToken
        {
            get { return PlayerPrefs.GetString("EarningsToken"); }
            set { PlayerPrefs.SetString("EarningsToken", value); }
        }

        public int SeenPostsInFeedbackForum
        {
            get { return PlayerPrefs.GetInt("PostsInFeedbackForum"); }
            set { PlayerPrefs.SetInt("PostsInFeedbackForum", value); }
        }

        public bool HasShownWelcomeBetaUserScreen
        {
            get { return GetBoolForKey("HasShownWelcomeBetaUserScreen_Unity"); }
            set { SetBoolForKey("HasShownWelcomeBetaUserScreen_Unity", value); }
        }

        public string AppsFlyerSourceId
        {
            get { return PlayerPrefs.GetString("BITAnalyticsAppsFlyerSourceIdKey"); }
            set { PlayerPrefs.SetString("BITAnalyticsAppsFlyerSourceIdKey", value); }
        }

        public string AppsFlyerCampaign
        {
            get { return PlayerPrefs.GetString("BITAnalyticsAppsFlyerCampaignKey"); }
            set { PlayerPrefs.SetString("BITAnalyticsAppsFlyerCampaignKey", value); }
        }

        public List<ExperiencePointsTransaction> GetExperiencePointsTransactions()
        {
            // Same indexed scheme as LobbyServers: read until the amount key at an index is
            // missing. A missing token key reads as "".
            var transactions = new List<ExperiencePointsTransaction>();

            for (int i = 0; ; i += 1)
            {
                string amountKey = GetExperiencePointsTransactionAmountKey(i);
                string tokenKey = GetExperiencePointsTransactionTokenKey(i);

                if (PlayerPrefs.HasKey(amountKey))
                {
                    transactions.Add(new ExperiencePointsTransaction()
                    {
                        Amount = PlayerPrefs.GetInt(amountKey),
                        Token = PlayerPrefs.GetString(tokenKey)
                    });
                }
                else
                {
                    break;
                }
            }

            return transactions;
        }

        public void SetExperiencePointsTransactions(List<ExperiencePointsTransaction> transactions)
        {
            // Null clears the stored list. Otherwise it is the same overwrite-then-delete walk as
            // LobbyServers, so stale entries past the new count are removed.
            if (transactions == null)
            {
                transactions = new List<ExperiencePointsTransaction>();
            }

            for (int i = 0; ; i += 1)
            {
                string amountKey = GetExperiencePointsTransactionAmountKey(i);
                string tokenKey = GetExperiencePointsTransactionTokenKey(i);

                if (i < transactions.Count)
                {
                    PlayerPrefs.SetInt(amountKey, transactions[i].Amount);
                    PlayerPrefs.SetString(tokenKey, transactions[i].Token);
                }
                else if (PlayerPrefs.HasKey(amountKey))
                {
                    PlayerPrefs.DeleteKey(amountKey);
                    PlayerPrefs.DeleteKey(tokenKey);
                }
                else
                {
                    break;
                }
            }
        }

        public string GetSelectedWheelForCar(string carId)
        {
            // One key per car, formed as the prefix plus carId. Missing and empty values both fall
            // back to the default wheel id.
            string wheel = PlayerPrefs.GetString("SelectedWheelsForCarKey." + carId);
            if (string.IsNullOrEmpty(wheel))
            {
                return "com.brinerex.cargame.wheels.default";
            }

            return wheel;
        }

        public void SetSelectedWheelForCar(string carId, string wheel)
        {
            PlayerPrefs.SetString("SelectedWheelsForCarKey." + carId, wheel);
        }

        public IList<string> GetPurchasedProducts()
        {
            // Reads indexed product keys until the first missing index.
            var products = new List<string>();

            for (int i = 0; ; i += 1)
            {
                string key = GetPurchasedProductsKey(i);

                if (PlayerPrefs.HasKey(key))
                {
                    products.Add(PlayerPrefs.GetString(key));
                }
                else
                {
                    break;
                }
            }

            return products;
        }

        public void SetPurchasedProducts(IList<string> products)
        {
            // Null clears all stored products. Leftover indices past the new count are deleted
            // until the first absent key.
            if (products == null)
            {
                products = new List<string>();
            }

            for (int i = 0; ; i += 1)
            {
                string key = GetPurchasedProductsKey(i);

                if (i < products.Count)
                {
                    PlayerPrefs.SetString(key, products[i]);
                }
                else if (PlayerPrefs.HasKey(key))
                {
                    PlayerPrefs.DeleteKey(key);
                }
                else
                {
                    break;
                }
            }
        }

        public void Save()
        {
            // Flushes every pending PlayerPrefs change, including ones made by other instances.
            PlayerPrefs.Save();
        }

        private string GetLobbyServerHostnameKey(int index)
        {
            return "LobbyServersKey.hostname." + index;
        }

        private string GetLobbyServerLatencyKey(int index)
        {
            return "LobbyServersKey.latency." + index;
        }

        private string GetExperiencePointsTransactionAmountKey(int index)
        {
            return "EarnedExperiencePointsTransaction.amount." + index;
        }

        private string GetExperiencePointsTransactionTokenKey(int index)
        {
            return "EarnedExperiencePointsTransaction.token." + index;
        }

        private string GetPurchasedProductsKey(int index)
        {
            return "PurchasedProducts." + index;
        }

        private bool GetBoolForKey(string key, bool defaultValue=false)
        {
            // Any nonzero int reads as true. defaultValue is used only when the key is absent.
            return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) != 0;
        }

        private void SetBoolForKey(string key, bool value)
        {
            PlayerPrefs.SetInt(key, value ? 1 : 0);
        }

        private DateTime GetDateTimeForKey(string key)
        {
            // A missing key yields DateTime.MinValue, which callers such as
            // TimeSinceFirstAppLaunch and UserIsNewbie rely on.
            if (!PlayerPrefs.HasKey(key))
            {
                return DateTime.MinValue;
            }

            // Parsing text that ends in Z gives a local-time value; ToUniversalTime turns it back
            // into UTC.
            return DateTime.Parse(PlayerPrefs.GetString(key)).ToUniversalTime();
        }

        private void SetDateTimeForKey(string key, DateTime value)
        {
            // The "s" pattern is yyyy-MM-ddTHH:mm:ss, so fractions of a second are dropped. A
            // value whose Kind is Unspecified is treated as local time by ToUniversalTime.
            PlayerPrefs.SetString(key, value.ToUniversalTime().ToString("s") + "Z");
        }
    }
}
