/*
 * Moves settings left by an earlier build of the app, stored as an Apple property list, into the
 * PlayerPrefs-backed Settings, once per install. The static ImportSettings checks a PlayerPrefs
 * marker and then picks a platform path. On Android the XML plist is read directly from the app's
 * files directory and then deleted. On iOS a native function first converts the binary plist into
 * an XML temp file. Both paths reach ImportFromFile, which runs Import over a fresh Settings: it
 * walks the top-level dict's key/value pairs, parses each known key by its plist type, writes it
 * through ISettings and then calls Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using CarGame.Model;
using UnityEngine;

namespace CarGame.Settings
{
    public class OldSettingsImporter
    {
        /// <summary>
        /// Target for every parsed value; Import writes into it and finishes by calling its Save.
        /// </summary>
        private ISettings settings;

        public OldSettingsImporter(ISettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Runs the one-time migration. Platforms other than Android and iOS skip straight to the
        /// launch-date step, and once the marker key exists the method returns at once.
        /// </summary>
        public static void ImportSettings()
        {
            if (PlayerPrefs.HasKey("ConvertedToUnity"))
            {
                Debug.Log("Settings already converted to Unity.");
                return;
            }

            // Any exception from either platform path, including parse errors inside Import, is
            // logged here and the method carries on to set the marker.
            try
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.Android:
                        ImportSettingsOnAndroid();
                        break;

                    case RuntimePlatform.IPhonePlayer:
                        ImportSettingsOnIOS();
                        break;
                }
            }
            catch (Exception exception)
            {
                Debug.LogError("Failed importing old settings: " + exception);
                Debug.LogException(exception);
            }

            // The first start: an imported launch date stays, else it is now.
            var launchSettings = new Settings();
            // This Settings instance is separate from the one the import used, but both read the
            // same PlayerPrefs store, so an imported FirstAppLaunchDateKey is seen here.
            if (!launchSettings.IsFirstAppLaunchDateSet)
            {
                launchSettings.FirstAppLaunchDate = DateTime.UtcNow;
            }

            // Written even when the import above threw, so later launches skip the import instead
            // of retrying it.
            PlayerPrefs.SetInt("ConvertedToUnity", 1);
            Debug.Log("Settings imported.");
        }

        /// <summary>
        /// Expects an XML plist whose root plist element holds a dict with alternating key and
        /// value children. Keys not listed below are ignored.
        /// </summary>
        public void Import(TextReader reader)
        {
            var document = new XmlDocument();
            // With no resolver, the DOCTYPE and any external resources the plist names are not
            // fetched while loading.
            document.XmlResolver = null;
            document.Load(reader);

            // A file without a top-level dict makes SelectSingleNode return null, so this line
            // throws and ImportSettings logs it.
            var topLevelKeyValueNodes = document.SelectSingleNode("/plist/dict").ChildNodes;

            // Steps over pairs; Count - 1 keeps i + 1 in range. With 5 children, i takes 0 and 2,
            // and the trailing unpaired node at index 4 is skipped.
            for (var i = 0; i < topLevelKeyValueNodes.Count - 1; i += 2)
            {
                var keyNode = topLevelKeyValueNodes.Item(i);
                // A pair whose first node is not a key element is skipped whole, so the stride of
                // two is kept.
                if (keyNode.Name.Equals("key"))
                {
                    // The key's text is the element's first child, a text node.
                    var key = keyNode.FirstChild.Value;

                    var valueNode = topLevelKeyValueNodes.Item(i + 1);

                    switch (key)
                    {
                        case "AccessToken":
                            settings.AccessToken = ParseString(valueNode);
                            break;

                        case "UserId":
                            settings.UserId = ParseString(valueNode);
                            break;

                        case "GeneratedUsername":
                            settings.GeneratedUsername = ParseBool(valueNode);
                            break;

                        case "username":
                            settings.Username = ParseString(valueNode);
                            break;

                        case "password":
                            settings.Password = ParseString(valueNode);
                            break;

                        case "email":
                            settings.Email = ParseString(valueNode);
                            break;

                        case "carname":
                            settings.CarName = ParseString(valueNode);
                            break;

                        case "carskin":
                            settings.CarSkin = ParseString(valueNode);
                            break;

                        case "FirstAppLaunchDateKey":
                            settings.FirstAppLaunchDate = ParseDate(valueNode);
                            break;

                        case "ExperiencePoints":
                            settings.ExperiencePoints = ParseInt(valueNode);
                            break;

                        case "BITStoreRatingUseCount":
                            settings.StoreRatingUseCount = ParseInt(valueNode);
                            break;

                        case "BITStoreRatingUserHasRated":
                            settings.StoreRatingUserHasRated = ParseBool(valueNode);
                            break;

                        case "BITStoreRatingUserHasDeclinedToRate":
                            settings.StoreRatingUserHasDeclinedToRate = ParseBool(valueNode);
                            break;

                        case "BITStoreRatingUserHasDelayedRating":
                            settings.StoreRatingUserHasDelayedRating = ParseBool(valueNode);
                            break;

                        case "BITStoreRatingInstallDateKey":
                            settings.StoreRatingInstallDate = ParseDate(valueNode);
                            break;

                        case "BITStoreRatingLastPromptDateKey":
                            settings.StoreRatingLastPromptDate = ParseDate(valueNode);
                            break;

                        case "FuelLevel":
                            settings.FuelLevel = ParseFloat(valueNode);
                            break;

                        case "RefuelDate":
                            settings.RefuelDate = ParseDate(valueNode);
                            break;

                        case "DelayUntilPartialTankRefueledNotificationKey":
                            settings.DelayUntilPartialTankRefueledNotification = ParseFloat(valueNode);
                            break;

                        case "InterstitialShownDateKey":
                            settings.InterstitialShownDate = ParseDate(valueNode);
                            break;

                        case "RemoteNotificationsEnabled":
                            settings.IsRemoteNotificationsEnabled = ParseBool(valueNode);
                            break;

                        case "IsFriendsPresenceNotificationsEnabledKey":
                            settings.IsFriendsPresenceNotificationsEnabled = ParseBool(valueNode);
                            break;

                        case "IsLeaderboardNotificationsEnabledKey":
                            settings.IsLeaderboardNotificationsEnabled = ParseBool(valueNode);
                            break;

                        case "NotifiableDeviceRegistrationId":
                            settings.NotifiableDeviceRegistrationId = ParseString(valueNode);
                            break;

                        case "LatestCheckedClientVersionKey":
                            settings.LatestCheckedClientVersion = ParseInt(valueNode);
                            break;

                        case "NewestClientVersionKey":
                            settings.NewestClientVersion = ParseInt(valueNode);
                            break;

                        case "RequiredClientVersionKey":
                            settings.RequiredClientVersion = ParseInt(valueNode);
                            break;

                        case "LobbyServersKey":
                            settings.LobbyServers = ParseLobbyServerArray(valueNode);
                            break;

                        case "ShouldRecordReplaysKey":
                            settings.ShouldRecordReplays = ParseBool(valueNode);
                            break;

                        case "completedTutorial":
                            settings.HasCompletedTutorial = ParseBool(valueNode);
                            break;

                        case "UserIsNewbieOverrideKey":
                            settings.UserIsNewbie = ParseBool(valueNode);
                            break;

                        case "MusicMutedKey":
                            settings.MusicMuted = ParseBool(valueNode);
                            break;

                        case "SoundEffectsMutedKey":
                            settings.SoundEffectsMuted = ParseBool(valueNode);
                            break;

                        case "HasPurchasedAllContentKey":
                            settings.HasPurchasedAllContent = ParseBool(valueNode);
                            break;

                        case "HasPurchasedUnlimitedFuelKey":
                            settings.HasPurchasedUnlimitedFuel = ParseBool(valueNode);
                            break;

                        // The stored product list is replaced as a whole, not merged.
                        case "PurchasedProducts":
                            settings.SetPurchasedProducts(ParsePurchasedProducts(valueNode));
                            break;

                        case "SelectedWheelsForCarKey":
                            // The value is a nested dict, so its children are handed over as a raw
                            // alternating key/value list.
                            ImportSelectedWheelsForCar(valueNode.ChildNodes);
                            break;

                        case "SelectedLeaderboardKey":
                            settings.SelectedLeaderboard = ParseInt(valueNode);
                            break;

                        case "PostsInFeedbackForum":
                            settings.SeenPostsInFeedbackForum = ParseInt(valueNode);
                            break;

                        case "BITAnalyticsAppsFlyerSourceIdKey":
                            settings.AppsFlyerSourceId = ParseString(valueNode);
                            break;

                        case "BITAnalyticsAppsFlyerCampaignKey":
                            settings.AppsFlyerCampaign = ParseString(valueNode);
                            break;
                    }
                }
            }

            // Commits everything written above in one call after all pairs have been read.
            settings.Save();
        }

        /// <summary>
        /// Reaches the current Unity activity through JNI to get the canonical path of the app's
        /// internal files directory.
        /// </summary>
        private static void ImportSettingsOnAndroid()
        {
            var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            var currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");

            var filesDir = currentActivity
                .Call<AndroidJavaObject>("getFilesDir")
                .Call<string>("getCanonicalPath");

            string settingsFile = filesDir + "/Library/Preferences/com.brinerex.cargame.plist";

            Debug.LogFormat("Checking if settings file {0} exists.", settingsFile);

            if (File.Exists(settingsFile))
            {
                // If parsing throws, the exception leaves this method before the delete below, so
                // the file is kept.
                ImportFromFile(settingsFile);

                // A failed delete is only logged. ImportSettings still sets the marker, so the
                // file is not read again.
                try
                {
                    File.Delete(settingsFile);
                }

                catch (Exception e)
                {
                    Debug.LogErrorFormat("Failed deleting old preferences file: {0}.", e);
                }
            }
        }

        /// <summary>
        /// On iOS persistentDataPath is the Documents folder, so the preferences plist sits in the
        /// sibling Library/Preferences folder. That file is binary, so it is converted to XML
        /// before parsing.
        /// </summary>
        private static void ImportSettingsOnIOS()
        {
            string settingsFile = Application.persistentDataPath + "/../Library/Preferences/com.brinerex.cargame.plist";

            if (!File.Exists(settingsFile))
            {
                Debug.Log("No settings file, this is a new install.");
                return;
            }

            string tempFile = Application.temporaryCachePath + "/old_settings.xml";
            // Removing a stale temp file makes the existence check after conversion reflect this
            // run only.
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }

            var status = _ConvertBinaryPlistToXML(settingsFile, tempFile);
            // Either a false result or a missing output counts as failure. The method returns
            // without importing and leaves the source file untouched.
            if (!status || !File.Exists(tempFile))
            {
                Debug.Log("Failed to copy settings to temporary file " + tempFile);
                return;
            }

            ImportFromFile(tempFile);
            File.Delete(tempFile);
        }

        /// <summary>
        /// Each call builds a new Settings; since Settings writes straight to PlayerPrefs, the
        /// values land in the shared store.
        /// </summary>
        private static void ImportFromFile(string path)
        {
            var settings = new CarGame.Settings.Settings();
            var importer = new OldSettingsImporter(settings);
            using (var reader = new StreamReader(path))
            {
                importer.Import(reader);
            }
        }

        /// <summary>
        /// Plist booleans are the empty elements true and false, so the element name is the value.
        /// Any other element yields false.
        /// </summary>
        private bool ParseBool(XmlNode node)
        {
            return node.Name.Equals("true");
        }

        /// <summary>
        /// Reads an integer element's text. Non-integer text such as "1.5" throws FormatException.
        /// </summary>
        private int ParseInt(XmlNode node)
        {
            return Int32.Parse(node.FirstChild.Value);
        }

        private string ParseString(XmlNode node)
        {
            // An empty string element has no text child, so this returns "" instead of
            // dereferencing a missing node.
            if (!node.HasChildNodes)
            {
                return String.Empty;
            }

            return node.FirstChild.Value;
        }

        private float ParseFloat(XmlNode node)
        {
            // The invariant culture makes "0.5" parse with a dot whatever the device locale.
            return Single.Parse(node.FirstChild.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Plist dates are ISO 8601 text; the result is converted to UTC to match how Settings
        /// stores dates.
        /// </summary>
        private DateTime ParseDate(XmlNode node)
        {
            return XmlConvert.ToDateTime(
                node.FirstChild.Value,
                XmlDateTimeSerializationMode.Utc);
        }

        /// <summary>
        /// Each array child is a dict. The first string child is taken as the hostname and the
        /// first real child as the latency. A dict without a real child makes ParseFloat throw on a
        /// null node.
        /// </summary>
        private List<LobbyServer> ParseLobbyServerArray(XmlNode node)
        {
            var lobbyServers = new List<LobbyServer>();

            foreach (XmlNode serverNode in node.ChildNodes)
            {
                string hostname = ParseString(serverNode.SelectSingleNode("string"));
                float latency = ParseFloat(serverNode.SelectSingleNode("real"));
                lobbyServers.Add(new LobbyServer() { Hostname = hostname, Latency = latency });
            }

            return lobbyServers;
        }

        /// <summary>
        /// Each array child is expected to be a string element; an empty one adds "".
        /// </summary>
        private IList<string> ParsePurchasedProducts(XmlNode node)
        {
            var purchasedProducts = new List<string>();

            foreach (XmlNode productNode in node.ChildNodes)
            {
                purchasedProducts.Add(ParseString(productNode));
            }

            return purchasedProducts;
        }

        /// <summary>
        /// Walks key/string pairs from the nested dict. A node that is not a key skips its pair.
        /// </summary>
        private void ImportSelectedWheelsForCar(XmlNodeList nodes)
        {
            // nodes are key-value
            for (int i = 0; i < nodes.Count; i += 2)
            {
                var keyNode = nodes.Item(i);

                if (keyNode.Name.Equals("key"))
                {
                    // A key with no following node ends the walk.
                    if (i + 1 >= nodes.Count)
                    {
                        Debug.LogError("Premature end of dict in imported settings.");
                        break;
                    }

                    var valueNode = nodes.Item(i + 1);

                    // A non-string value skips only this pair; continue still advances i by two.
                    if (!valueNode.Name.Equals("string"))
                    {
                        Debug.LogError("Expected string value after key in dict, got " + valueNode.Name);
                        continue;
                    }

                    // The key element's text is a product id; it is reduced to a car id before
                    // storing.
                    string oldCarId = StripProductIdPrefix(ParseString(keyNode));
                    string oldWheelName = ParseString(valueNode);

                    settings.SetSelectedWheelForCar(oldCarId, oldWheelName);
                }
            }
        }

        /// <summary>
        /// Returns the id without CarDescription.ProductIdPrefix. For an id that is the prefix
        /// followed by "tierra", the result is "tierra". Ids without the prefix come back
        /// unchanged.
        /// </summary>
        private string StripProductIdPrefix(string productId)
        {
            string carIdPrefix = CarDescription.ProductIdPrefix;
            if (!productId.StartsWith(carIdPrefix))
            {
                // not a car, just ignore it
                return productId;
            }

            return productId.Substring(carIdPrefix.Length);
        }

        /// <summary>
        /// "__Internal" binds to native code linked statically into the iOS player. It returns true
        /// when the XML file was written.
        /// </summary>
        [DllImport("__Internal")]
        private static extern bool _ConvertBinaryPlistToXML(string plistPath, string xmlPath);
    }
}
