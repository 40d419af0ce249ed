/*
 * Fetches per-user avatar images from an avatar server, caches them and hands them to callers as
 * sprites. UpdateSpriteWithAvatar is the entry coroutine. It looks the user up in a cache index
 * keyed by user id, whose loader GetAvatarSpriteFromServer creates an entry with a pending full
 * download, and waits for that download. If the entry holds an error or was fetched at least
 * thirty seconds ago, it runs a conditional If-Modified-Since download before calling back. Both
 * download paths, UnityWebRequest or WWW as chosen by useUnityWebRequest, write their outcome into
 * the shared AvatarForUser entry: texture, Last-Modified value, fetch time and error text. The
 * image size requested comes from a screen scale worked out once in the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CarGame.Settings;
using CarGame.UI;
using Platform.Utility;
using UnityEngine;
using UnityEngine.Experimental.Networking;
using UnityEngine.UI;

namespace CarGame.Network
{
    public class AvatarClient : LRUCache<AvatarClient.AvatarForUser>, IAvatarClient
    {
        /// <summary>
        /// Minimum age before an error-free cached entry is checked against the server again; it is
        /// also passed to the base cache.
        /// </summary>
        private static readonly TimeSpan AvatarRefreshLimit = TimeSpan.FromSeconds(30);

        public static string AvatarServerProd = "avatars.example";
        public static string AvatarServerStaging = "avatars-staging.example";
        public static string AvatarServerProtocol = "https";
        private const string ModeratedHeader = "x-amz-meta-moderated";
        private const int HttpStatus304NotModified = 304;
        private const int HttpStatus403Forbidden = 403;

        /// <summary>
        /// Avatar edge length in pixels at the canvas reference resolution; the constructor scales
        /// it by the UI factor into maxAvatarSizeInApp.
        /// </summary>
        private const int MaxAvatarSizeInAppForReferenceResolution = 103*2;

        private static AvatarClient instance;

        /// <summary>
        /// True selects the UnityWebRequest path and false the WWW path; it also decides whether
        /// AvatarIsModerated looks the header up in upper case.
        /// </summary>
        private bool useUnityWebRequest;
        /// <summary>
        /// Avatar size in screen pixels, fixed in the constructor; GetUrl rounds it up to one of
        /// the sizes the server is asked for.
        /// </summary>
        private float maxAvatarSizeInApp; 

        private LRUCache<AvatarForUser>.IIndex<string> texturesByUserIdCache;

        /// <summary>
        /// Needs a RootCanvas-tagged object with a CanvasScaler on it or on a parent, plus
        /// Camera.main; if any of them is missing, the lookups below give null and construction
        /// fails.
        /// </summary>
        private AvatarClient()
            : base(30, AvatarRefreshLimit, TimeSpan.FromMinutes(60))
        {

            if (!useUnityWebRequest)
            {
                Debug.Log("Workaround for UnityWebRequest in AvatarClient is turned on!");
            }

            var rootCanvas = GameObject.FindGameObjectWithTag("RootCanvas");

            var canvasScaler = rootCanvas.GetComponentInParent<CanvasScaler>();

            // pixelHeight is an int and referenceResolution.y a float, so this is float division.
            // A 1080-pixel camera over a 1920 reference gives 0.5625, and 0.5625 * 206 ≈ 115.9,
            // which GetSizeToDownload turns into 128.
            var uiScaleFactor = UnityEngine.Camera.main.pixelHeight / canvasScaler.referenceResolution.y;

            Debug.Log("Scale factor in UI is " + uiScaleFactor);

            maxAvatarSizeInApp = uiScaleFactor * MaxAvatarSizeInAppForReferenceResolution;

            // Entries are keyed by UserId, and GetAvatarSpriteFromServer is the loader given to
            // this index.
            texturesByUserIdCache = AddIndex("userIdIndex", avatarForUser => avatarForUser.UserId, GetAvatarSpriteFromServer);
        }

        /// <summary>
        /// Created lazily on first access, so that access must happen in a scene that satisfies the
        /// constructor's lookups.
        /// </summary>
        public static AvatarClient Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new AvatarClient();
                }
                return instance;
            }
        }

        public IEnumerator UpdateSpriteWithAvatar(string userId, string username, Action<Sprite> successCallback, Action<string> failureCallback, AvatarContainer avatarContainer = null)
        {
            Debug.LogFormat("Update sprite with avatar for userId={0} and username={1}", userId, username);

            // Players without a user id get a stock picture chosen by username; with no container
            // the local player is assumed and failureCallback is raised.
            if (string.IsNullOrEmpty(userId))
            {
                Debug.Log("Updating sprite with avatar aborted. UserId not specified, player is probably a robot.");
                if (avatarContainer == null)
                {
                    failureCallback("Local player has no userId yet. Can not get avatar image.");
                }
                else
                {
                    successCallback(avatarContainer.GetRobotAvatar(username));
                }

                yield break;
            }

            // A newly created entry carries its download as an unstarted iterator, and yielding
            // WaitForLoadComplete below is what runs it. An entry stored by
            // UpdateCachedAvatarForUserId has no enumerator, so the yield only waits one frame.
            var avatar = texturesByUserIdCache[userId];

            yield return avatar.WaitForLoadComplete;

            Debug.Log("Avatar from cache is: " + avatar);

            // Example: an entry fetched 10s ago with no error skips the server. One fetched 45s
            // ago, or holding any error, gets a conditional download that may answer 304 and only
            // refresh LastFetched.
            var timeSinceAvatarDownload = DateTime.Now - avatar.LastFetched;
            var avatarWasRecentlyFetchedFromServer = timeSinceAvatarDownload.TotalSeconds < AvatarRefreshLimit.TotalSeconds;
            var isNoErrorMessage = avatar.ErrorMessage == null;

            if (isNoErrorMessage && avatarWasRecentlyFetchedFromServer)
            {
                Debug.LogFormat("Check for updated avatar image file on server will not be done. Less than {0:f0}s since last successfull download (or since last check for new version). UserId: {1}", AvatarRefreshLimit.TotalSeconds, userId);
            }
            else
            {
                yield return DownloadAvatar(avatar, true);
            }

            // An error from the refresh is reported through failureCallback even though the entry
            // may still hold an older texture.
            if (avatar.ErrorMessage != null)
            {
                failureCallback(avatar.ErrorMessage);
            } 
            else if (avatar.Texture != null)
            {
                successCallback(avatar.CreateSprite());
            }
            else
            {
                Debug.Log("Not triggering any callback for un-moderated avatars or when avatar does not exist (let the default placeholder remain)");
            }
        }

        /// <summary>
        /// Because LastFetched is set to now, calls to UpdateSpriteWithAvatar over the next thirty
        /// seconds use this texture without asking the server. LastModifiedHeader stays null, so
        /// the first later check sends no If-Modified-Since header and gets a full response.
        /// </summary>
        public void UpdateCachedAvatarForUserId(string userId, Texture2D newAvatarTexture)
        {
            AvatarForUser avatarForUserId = new AvatarForUser();
            avatarForUserId.Texture = newAvatarTexture;
            avatarForUserId.LastFetched = DateTime.Now;
            avatarForUserId.UserId = userId;
            texturesByUserIdCache.OverrideItem(avatarForUserId);
        }

        public void FreeRam()
        {
            // The cache is emptied first, so its entries no longer reference the textures before
            // UnloadUnusedAssets runs.
            Clear();
            Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// onlyIfModified is false for the first load and true for refreshes. It decides whether a
        /// failure resets the entry or keeps the old texture.
        /// </summary>
        private IEnumerator DownloadAvatar(AvatarForUser avatar, bool onlyIfModified)
        {
            var url = GetUrl(avatar.UserId);
            Debug.Log(string.Concat("Downloading avatar from " + url, !onlyIfModified ? string.Empty : string.Concat(" (if modified since '", avatar.LastModifiedHeader, "')")));
            if (useUnityWebRequest)
            {
                yield return DownloadAvatarWithUnityWebRequest(avatar, url, onlyIfModified);
            }
            else
            {
                yield return DownloadAvatarWithWWW(avatar, url, onlyIfModified);
            }

        }

        private IEnumerator DownloadAvatarWithUnityWebRequest(AvatarForUser avatar, string url, bool onlyIfModified)
        {
            using (UnityWebRequest webRequest = UnityWebRequest.GetTexture(url))
            {
                webRequest.disposeDownloadHandlerOnDispose = true;
                webRequest.disposeUploadHandlerOnDispose = true;
                // With no stored Last-Modified value, the request is unconditional even when
                // onlyIfModified is set.
                if (onlyIfModified && !string.IsNullOrEmpty(avatar.LastModifiedHeader))
                {
                    webRequest.SetRequestHeader("If-Modified-Since", avatar.LastModifiedHeader);
                }

                yield return webRequest.Send();

                // A 403 means there is no image on the server. On the first load the entry is
                // reset and stamped with a fresh LastFetched, so the next thirty seconds skip the
                // server.
                if (webRequest.responseCode == HttpStatus403Forbidden)
                {
                    Debug.Log("Avatar image doesn't exist. Will use cached avatar (if any) or placeholder.");
                    if (!onlyIfModified)
                    {
                        avatar.Texture = null;
                        avatar.LastModifiedHeader = null;
                        avatar.LastFetched = DateTime.Now;
                    }
                    //If we requested only modified, and response was 403 we should wait until next call.
                }
                else if (onlyIfModified && webRequest.responseCode == HttpStatus304NotModified)
                {
                    Debug.Log("Content was not modified. Keep current avatar texture in sprite.");
                    avatar.LastFetched = DateTime.Now;
                    avatar.ErrorMessage = null;
                }
                else if (webRequest.isError)
                {
                    // On a refresh only ErrorMessage is set and the previous texture is kept. The
                    // caller then gets failureCallback, and the non-null error forces another
                    // download on the next call.
                    avatar.ErrorMessage = "Failed to download avatar from server. Error was \"" + webRequest.error + "\", url was \"" + url + "\". Will use cached avatar (if any) or placeholder.";
                    if (!onlyIfModified)
                    {
                        avatar.Texture = null;
                        avatar.LastModifiedHeader = null;
                        avatar.LastFetched = DateTime.Now;
                    }
                }
                else if (!avatar.UserId.Equals(new Settings.Settings().UserId) && !AvatarIsModerated(webRequest.GetResponseHeaders()))
                {
                    Debug.Log("Another player's avatar was updated on server, but not moderated yet. Will use cached avatar (if any) or placeholder.");
                    if (!onlyIfModified)
                    {
                        avatar.Texture = null;
                        avatar.LastModifiedHeader = null;
                        avatar.LastFetched = DateTime.Now;
                    }
                }
                else
                {
                    var downloadHandlerTexture = (DownloadHandlerTexture)webRequest.downloadHandler;
                    // The Send yield can end before the texture handler has finished, so the
                    // handler is awaited separately.
                    while (!downloadHandlerTexture.isDone)
                    {
                        yield return downloadHandlerTexture;
                    }

                    var texture = GetTexture(downloadHandlerTexture);

                    // Reusing the existing Texture2D keeps the object that earlier sprites were
                    // built on and only replaces its size and pixels.
                    if (avatar.Texture != null)
                    {
                        avatar.Texture.Resize(texture.width, texture.height, texture.format, false);
                        avatar.Texture.SetPixels(texture.GetPixels());
                        avatar.Texture.Apply();
                    }
                    else
                    {
                        avatar.Texture = texture;
                    }

                    // Stored so the next refresh can send it as If-Modified-Since.
                    avatar.LastModifiedHeader = webRequest.GetResponseHeader("Last-Modified");
                    avatar.LastFetched = DateTime.Now;
                    avatar.ErrorMessage = null;
                }
            }
        }

        private IEnumerator DownloadAvatarWithWWW(AvatarForUser avatar, string url, bool onlyIfModified)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            if (onlyIfModified && !string.IsNullOrEmpty(avatar.LastModifiedHeader))
            {
                headers.Add("If-Modified-Since", avatar.LastModifiedHeader);
            }
            // Makes the same decisions as the UnityWebRequest path, but reads the status from the
            // STATUS response header and uses upper-case header keys.
            using (var www = new WWW(url, null, headers))
            {
                while (!www.isDone)
                {
                    yield return www;
                }

                if (string.IsNullOrEmpty(www.error))
                {
                    string statusHeader = string.Empty;
                    if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] != null)
                    {
                        statusHeader = www.responseHeaders["STATUS"];
                    }

                    // Containment test on the status line: for example, "HTTP/1.1 304 Not
                    // Modified" contains "304".
                    if(onlyIfModified && statusHeader.Contains(HttpStatus304NotModified.ToString()))
                    {
                        Debug.Log("Content was not modified. Keep current avatar texture in sprite.");
                        avatar.LastFetched = DateTime.Now;
                        avatar.ErrorMessage = null;
                    }
                    else if(statusHeader.Contains(HttpStatus403Forbidden.ToString()))
                    {
                        Debug.Log("Avatar image doesn't exist. Will use cached avatar (if any) or placeholder.");
                        if (!onlyIfModified)
                        {
                            avatar.Texture = null;
                            avatar.LastModifiedHeader = null;
                            avatar.LastFetched = DateTime.Now;
                        }
                    }  
                    else if (!avatar.UserId.Equals(new Settings.Settings().UserId) && !AvatarIsModerated(www.responseHeaders))
                    {
                        Debug.Log("Another player's avatar was updated on server, but not moderated yet. Will use cached avatar (if any) or placeholder.");
                        if (!onlyIfModified)
                        {
                            avatar.Texture = null;
                            avatar.LastModifiedHeader = null;
                            avatar.LastFetched = DateTime.Now;
                        }
                    }
                    else
                    {
                        if (avatar.Texture != null)
                        {
                            // Fills the existing texture in place, resizing it to the downloaded
                            // image, so existing references to it see the new picture.
                            www.LoadImageIntoTexture(avatar.Texture);
                        }
                        else
                        {
                            avatar.Texture = www.texture;
                        }

                        avatar.LastModifiedHeader = www.responseHeaders.ContainsKey("LAST-MODIFIED") ? www.responseHeaders["LAST-MODIFIED"] : null;
                        avatar.LastFetched = DateTime.Now;
                        avatar.ErrorMessage = null;
                    }
                }
                else
                {
                    // Transport failures reach this branch; as in the other path, a refresh keeps
                    // the old texture and only records the error.
                    avatar.ErrorMessage = "Failed to download avatar from server. Error was \"" + www.error + "\", url was \"" + url + "\". Will use cached avatar (if any), or placeholder.";

                    if (!onlyIfModified)
                    {
                        avatar.Texture = null;
                        avatar.LastModifiedHeader = null;
                        avatar.LastFetched = DateTime.Now;
                    }

                }
            }
        }

        /// <summary>
        /// Returns an entry immediately, with its full download stored as an iterator. No network
        /// work happens until someone iterates WaitForLoadComplete.
        /// </summary>
        private AvatarForUser GetAvatarSpriteFromServer(string userId)
        {
            AvatarForUser avatarForUserId = new AvatarForUser();
            avatarForUserId.UserId = userId;

            try
            {
                avatarForUserId.WaitForLoadComplete = DownloadAvatar(avatarForUserId, false);
            }
            catch (Exception exception)
            {
                avatarForUserId.ErrorMessage = "DownloadAvatar failed with " + exception;
                Debug.LogError(avatarForUserId.ErrorMessage);
                Debug.LogException(exception);
            }

            return avatarForUserId;
        }

        private Texture2D GetTexture(DownloadHandlerTexture downloadHandlerTexture)
        {
            Texture2D texture2D = downloadHandlerTexture.texture;
            if (texture2D == null)
            {
                // The 2x2 size does not matter, because LoadImage resizes the texture to the
                // decoded image.
                texture2D = new Texture2D(2, 2);
                texture2D.LoadImage(downloadHandlerTexture.data);
            }

            return texture2D;
        }

        private string GetUrl(string userId)
        {
            int inGameSizeToDownload = GetSizeToDownload(maxAvatarSizeInApp);
            var avatarServer = RestApi.Instance.UseStaging ? AvatarServerStaging : AvatarServerProd;
            var url = string.Format("{0}://{1}/{2}/{3}", AvatarServerProtocol, avatarServer, userId, inGameSizeToDownload);
            return url;
        }

        /// <summary>
        /// Rounds up to the next requested size and caps at 512: 115.9 becomes 128, 200 becomes 256
        /// and 412 becomes 512.
        /// </summary>
        private int GetSizeToDownload(float idealImageSize)
        {
            if (idealImageSize <= 64)
                return 64;
            if (idealImageSize <= 128)
                return 128;
            if (idealImageSize <= 256)
                return 256;

            return 512;

        }

        /// <summary>
        /// A missing header, an empty value or anything other than "yes" in any letter case counts
        /// as not moderated.
        /// </summary>
        private bool AvatarIsModerated(Dictionary<string, string> responseHeaders)
        {
            string headerName = ModeratedHeader;
            if (!useUnityWebRequest)
            {
                headerName = ModeratedHeader.ToUpper();
            }

            if (!responseHeaders.ContainsKey(headerName))
            {
                return false;
            }

            var moderated = responseHeaders[headerName];

            return !string.IsNullOrEmpty(moderated) && moderated.Equals("yes", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A single cache entry, shared between the index, the download coroutines and
        /// UpdateSpriteWithAvatar, which reads the results they leave in it.
        /// </summary>
        public class AvatarForUser
        {
            public Texture2D Texture;
            public string UserId;
            public string LastModifiedHeader;
            public DateTime LastFetched;
            public string ErrorMessage;
            public IEnumerator WaitForLoadComplete;

            /// <summary>
            /// Builds a sprite over the whole texture with its pivot at the bottom-left corner;
            /// Texture must not be null.
            /// </summary>
            public Sprite CreateSprite()
            {
                return Sprite.Create(Texture, new Rect(Vector2.zero, new Vector2(Texture.width, Texture.height)), Vector2.zero);
            }

            public override string ToString()
            {
                return "AvatarForUser(Texture='" + Texture + "', UserId='" + UserId + "', LastModifiedHeader='" + LastModifiedHeader + "', LastFetched='" + LastFetched + "', ErrorMessage='" + ErrorMessage + "')";
            }
        }
    }
}
