/*
 * Wraps a game backend's REST API in a Unity component. Each public method builds a JSON body or a
 * relative URL and hands it to one of the private Do*Request helpers, which start asynchronous
 * WebClient or HttpWebRequest calls. Those calls complete on worker threads, so every completion
 * is wrapped in a closure passed to QueueOnMainThread, and Update runs the queued closures each
 * frame on Unity's main thread. The access token is shared state that is read when each request is
 * built, and Awake must run before any request because it creates the queue and the user agent
 * string. Failures are reduced to one user-facing string by GetUserErrorMessage before they reach
 * an ErrorCallback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading;
using Boomlagoon.JSON;
using CarGame.Model;
using UnityEngine;

namespace CarGame.Network {
	public class RestApi : MonoBehaviour, IRestApi {
		public const string LeaderboardNotificationsKey = "leaderboard_notifications";
		public const string FriendsPresenceNotificationsKey = "friends_presence_notifications";
		/// <summary>
		/// Set in Awake, so when several instances exist the one whose Awake ran last is the one
		/// returned.
		/// </summary>
		public static RestApi Instance{ get; private set; }
		/// <summary>
		/// Sent as the "type" field by RegisterNotifiableDevice.
		/// </summary>
		private const int CurrentDeviceType = 2;

		public delegate void CreateUserCallback(string userId, string username, string token);
		public delegate void LoginCallback(string userId, string token);

		public bool UseStaging;

		public string BaseAddressProd = "https://api.gameservice.example/api/v1/";
		public string BaseAddressStaging = "https://api-staging.gameservice.example/api/v1/";

		/// <summary>
		/// Filled by network threads and drained by Update. Every access locks the queue object
		/// itself, which keeps producers and the main-thread consumer from interleaving.
		/// </summary>
		private Queue<Action> work;

		/// <summary>
		/// Sent as a "Token &lt;value&gt;" Authorization header. For WebClient requests, a null or
		/// empty value means the header is left out.
		/// </summary>
		private string accessToken;
		private string httpUserAgent;

		public static string GetPercentEscapedString(string str) {
			return Uri.EscapeDataString(str);
		}

		/// <summary>
		/// Must run before any request method, because QueueOnMainThread locks the queue and
		/// CreateWebClient reads the user agent created here. UseStaging is forced to false here,
		/// so a value set in the inspector does not survive Awake.
		/// </summary>
		public void Awake() {
			UseStaging = false;
			Instance = this;
			work = new Queue<Action>();
			httpUserAgent = string.Format ("RaceDay/{0} ({1}; {2}; {3})", AppVersion.GetVersion(),AppVersion.GetBuildNumber(), AppVersion.GetGeneration (),AppVersion.GetPlatform());

            // ServicePointManager is process-wide, so this validator applies to every
            // HttpWebRequest and WebClient connection in the app, not only to this class.
            ServicePointManager.ServerCertificateValidationCallback = CarGameServer.ValidateRemoteCertificate;

			StartCoroutine (UpdateNotificationHandlerWhenInitialized ());
		}

		/// <summary>
		/// The lock is held while the callbacks run, so a network thread that finishes during this
		/// batch waits in QueueOnMainThread until Update returns. An exception in one action is
		/// logged and the remaining actions still run. The queue is cleared only after the loop,
		/// because a Queue cannot be dequeued while foreach is enumerating it.
		/// </summary>
		public void Update() {
			lock (work) {
				if (work.Count > 0) {
					foreach (Action action in work) {
						try {
							action ();
						} catch (Exception e) {
							Debug.LogError ("RestAPI callback failed: " + e);
							Debug.LogException (e);
						}
					}
					work.Clear ();
				}
			}
		}

		/// <summary>
		/// Maps the enum to a path segment and inserts levelName without escaping. For example,
		/// Weekly with "track1" requests "leaderboard/weekly/track1/?length=10". An unmapped enum
		/// value throws at once, before any request starts.
		/// </summary>
		public void GetLeaderboard(LeaderboardType leaderboardType, String levelName, Action<JSONObject> callback, ErrorCallback errorCallback) {
			string leaderboardTypeString;
			switch (leaderboardType) {
			case LeaderboardType.Global:
				leaderboardTypeString = "global";
				break;
			case LeaderboardType.Weekly:
				leaderboardTypeString = "weekly";
				break;
			case LeaderboardType.Friends:
				leaderboardTypeString = "friends";
				break;
			default:
				throw new InvalidOperationException ("Unknown leaderboard type: " + leaderboardType);
			}
			string relativeUrl = string.Format("leaderboard/{0}/{1}/", leaderboardTypeString, levelName);
			DoGetObjectRequest (relativeUrl + "?length=10", callback, errorCallback);
		}

		public void CreateUser(string password, CreateUserCallback callback, ErrorCallback errorCallback) {
			var jsonObj = new JSONObject ();
			jsonObj.Add ("password", password);

			// The callback runs on the main thread. The token is made current before the callback,
			// so requests started from inside the callback are already authenticated.
			DoPostRequest ("users/", jsonObj, (json) => {
	            var token = json.GetString ("token");
	            StartUsingAccessToken (token);
				var id = GetIdAsString (json);
				var username = json.GetString ("username");
				callback (id, username, token);
			}, errorCallback);
		}

		public void Login(string username, string password, LoginCallback callback, ErrorCallback errorCallback) {
			var jsonObj = new JSONObject ();
			jsonObj.Add ("username", username);
			jsonObj.Add ("password", password);

            // username/password don't count as anonymous user, so ignore the current accesstoken (passing string.Empty instead of null)
			DoPostRequest ("auth-token/", jsonObj, (json) => {
				string token = json.GetString("token");
				StartUsingAccessToken(token);
				// Points NotificationHandler at the active base address after login, which assumes
				// its Instance exists by the time the response arrives.
				NotificationHandler.Instance.SetBaseUrl(Instance.GetBaseAddress());

				var id = GetIdAsString(json);
				callback (id, token);
            }, errorCallback, accessTokenOverride: string.Empty);
		}

		/// <summary>
		/// Affects only requests built after this call. A request already in flight keeps the
		/// header it was created with.
		/// </summary>
		public void StartUsingAccessToken(string token) {
			this.accessToken = token;
		}

		public string GetAccessToken() {
			return accessToken;
		}

		/// <summary>
		/// The returned WaitUntil completes only after the success or error callback has run, so a
		/// coroutine can yield on it.
		/// </summary>
		public CustomYieldInstruction SetUserProperties(string username, string password, string email, Action callback, ErrorCallback errorCallback) {
			var jsonObj = new JSONObject ();
			jsonObj.Add ("username", username);
			jsonObj.Add ("password", password);
			jsonObj.Add ("email", email);

			return DoPutRequest ("users/me", jsonObj, (obj) => callback (), errorCallback);
		}

		/// <summary>
		/// A non-null override replaces the stored token for this request only. Null keeps the
		/// current token, and an empty string sends no Authorization header.
		/// </summary>
		public CustomYieldInstruction SetPresenceOffline(string accessTokenOverride, Action callback, ErrorCallback errorCallback) {
			var jsonObj = new JSONObject ();
			jsonObj.Add ("status", "offline");

			return DoPutRequest ("users/me/presence", jsonObj, (obj) => callback (), errorCallback, accessTokenOverride);
		}

		public CustomYieldInstruction SetPresenceOffline(Action callback, ErrorCallback errorCallback) {
			// An explicit null selects the stored access token.
			string accessTokenOverride = null;
			return SetPresenceOffline (accessTokenOverride, callback, errorCallback);
		}

		public CustomYieldInstruction SetPresenceOnline(Action callback, ErrorCallback errorCallback) {
			var jsonObj = new JSONObject ();
			jsonObj.Add ("status", "online");

			return DoPutRequest("users/me/presence", jsonObj, (obj) => callback(), errorCallback);
		}

		/// <summary>
		/// Each array element is read as an object with a "hostname" field, and the list keeps the
		/// order the server returned.
		/// </summary>
		public void GetLobbyServers(Action<IList<string>> callback, ErrorCallback errorCallback) {
			DoGetArrayRequest("lobbyservers/", (obj) => {
				var hostnames = new List<string>();
				foreach(JSONValue server in obj) {
					hostnames.Add(server.Obj.GetString("hostname"));
				}
				callback(hostnames);
			}, errorCallback);
		}
		
		public void GetIanServer(Action<string> callback, ErrorCallback errorCallback) {
			DoGetObjectRequest("ian/server", (obj) => {
				// This check is done here because DoGetObjectRequest passes null to the callback
				// when the response body is empty.
				if (obj != null && obj.ContainsKey("server")) {
					callback(obj.GetString("server"));
				} else {
					errorCallback("Got null or invalid JSON for IAN server from REST API: " + obj);
				}
			}, errorCallback);
		}

		public void GetUserDetails(Action<JSONObject> callback, ErrorCallback errorCallback) {
			DoGetObjectRequest("users/me", callback, errorCallback);
		}

		public void DeleteFriend(string friendUserId, Action callback, ErrorCallback errorCallback) {
			DoDeleteRequest(string.Format("friends/{0}", friendUserId), callback, errorCallback);
		}

		/// <summary>
		/// Success and failure share one ErrorCallback. Success calls it with null, so callers
		/// treat a null message as success. Invite, the cancel methods, SendFriendRequest and the
		/// second DeleteFriend follow the same pattern.
		/// </summary>
		public CustomYieldInstruction RegisterNotifiableDevice(string deviceIdentifier, ErrorCallback callback) {
			var jsonObj = new JSONObject();
			jsonObj.Add("registration_id", deviceIdentifier);
			jsonObj.Add ("type", CurrentDeviceType);

			return DoPostRequest("users/me/devices/", jsonObj, (rsp) => callback(null), callback);
		}

		public void Invite(string userId, string lobbyServer, string lobbyKey, ErrorCallback callback) {
			var jsonObj = new JSONObject();
			jsonObj.Add ("lobby_server", lobbyServer);
			jsonObj.Add ("lobby_key", lobbyKey);
			jsonObj.Add ("invitee", userId);

			DoPostRequest("invitations/", jsonObj, (obj) => callback(null), callback);
		}

		public void CancelInvite(string userId, string lobbyKey, ErrorCallback callback) {
			string url = string.Format ("invitations/{0}/{1}", lobbyKey, userId);
			// With ignoreHttp400Error, a 400 response to this DELETE is reported to the caller as
			// success.
			DoDeleteRequest (url, () => callback (null), callback, ignoreHttp400Error: true);
		}

		public void CancelAllInvites(string lobbyKey, ErrorCallback callback) {
			string url = string.Format ("invitations/{0}/", lobbyKey);
			DoDeleteRequest (url, () => callback (null), callback);
		}

		public void RespondToInvite(bool accept, string userId, string lobbyKey, Action callback, ErrorCallback errorCallback) {
			string url = string.Format ("invitations/{0}/{1}", lobbyKey, userId);
			var jsonObj = new JSONObject();
			jsonObj.Add("state", accept ? "accepted" : "rejected");
			DoPutRequest (url, jsonObj, (rsp) => callback (), errorCallback);
		}

		public void DeleteNotifiableDevice(string deviceIdentifier, ErrorCallback callback) {
			// The device identifier becomes a single path segment, so it is percent-escaped. The
			// ids and lobby keys used by the other URL builders are inserted as they are.
			var subUrl = GetPercentEscapedString(deviceIdentifier);
			string url = string.Format("users/me/devices/{0}", subUrl);

			DoDeleteRequest (url, () => callback (null), callback);
		}

		/// <summary>
		/// The body holds one key, named by notificationType, with a boolean value. The callback
		/// gets (response, null) on success or (null, message) on failure.
		/// </summary>
		public void SubscribeToNotifications(string notificationType, bool subscribe, Action<JSONObject, string> callback) {
			var jsonObj = new JSONObject ();
            jsonObj.Add(notificationType, subscribe);

			DoPutRequest ("users/me/settings", jsonObj, rsp => callback(rsp, null), err => callback(null, err));
		}

		public void GetFriends(Action<JSONArray, string> callback) {
			DoGetArrayRequest ("friends/", (array) => callback (array, null), err => callback (null, err));
		}

		public void SendFriendRequest(string username, ErrorCallback callback) {
			string subUrl = "friendrequests/";

			var jsonObj = new JSONObject ();
			jsonObj.Add ("receiver", username);

			DoPostRequest (subUrl, jsonObj, (obj) => callback(null), callback);
		}

		public void GetFriendRequests(Action<JSONArray, string> callback) {
			DoGetArrayRequest ("friendrequests/", (arr) => callback (arr, null), err => callback (null, err));
		}

		/// <summary>
		/// Accepting sends PUT {"accepted": true} to the request's URL. Rejecting deletes the
		/// friend request instead.
		/// </summary>
		public void RespondToFriendRequest(bool accept, ulong friendRequestId, Action callback, ErrorCallback errorCallback) {
			string url = string.Format ("friendrequests/{0}", friendRequestId);

			if (accept) {
				var jsonObj = new JSONObject ();
				jsonObj.Add ("accepted", accept);

				DoPutRequest (url, jsonObj, (rsp) => callback (), errorCallback);
			} else {
				DoDeleteRequest (url, callback, errorCallback);
			}
		}

		public void DeleteFriend(String userid, ErrorCallback callback) {
			DoDeleteRequest(String.Format("friends/{0}", userid), () => callback(null), callback);
		}

		/// <summary>
		/// Unlike the JSON helpers, this builds a multipart/form-data body by hand and decodes the
		/// raw response bytes as UTF-8 for the callback. The try block covers synchronous failures
		/// such as JPEG encoding or client setup. Network failures arrive through doneAction.
		/// </summary>
		public void SetAvatarImage(Texture2D image, Action<string> callback, ErrorCallback errorCallback) {
			try {
	            var url = "users/me/avatar";
	            var jpgBytes = image.EncodeToJPG();

				var doneAction = new Action<Exception, byte[]> ((error, result) => { QueueOnMainThread (() => {
					if (error != null) {
						Debug.LogWarning("SetAvatarImage Network request resulted in error: " + error);
						errorCallback(GetUserErrorMessage(error));
					} else {
						var resultString = Encoding.UTF8.GetString(result);
						Debug.Log("Finished upload of JPEG avatar image. Result (interpreted as UTF-8 string): " + resultString);
						callback(resultString);
					}
				}); });

				var webClient = CreateWebClient ();
				webClient.Headers.Add(HttpRequestHeader.ContentType, "multipart/form-data; boundary=_boundary_");
							
				// The delimiter lines must use the same boundary token as the Content-Type header.
				// The blank line at the end of the head separates the part headers from the JPEG
				// bytes.
				byte[] contentHead = Encoding.UTF8.GetBytes("--_boundary_\r\nContent-Disposition: form-data; name=\"image\"; filename=\"avatar.jpg\"\r\nContent-Type: image/jpeg\r\n\r\n");
				byte[] contentTail = Encoding.UTF8.GetBytes("\r\n--_boundary_--\r\n");
				
				// With a head of H bytes, an image of J bytes and a tail of T bytes, the buffer
				// holds H+J+T bytes, filled at offsets 0, H and H+J.
				byte[] fullContent = new byte[contentHead.Length + jpgBytes.Length + contentTail.Length];
				Buffer.BlockCopy(contentHead, 0, fullContent, 0, contentHead.Length);
				Buffer.BlockCopy(jpgBytes, 0, fullContent, contentHead.Length, jpgBytes.Length);
				Buffer.BlockCopy(contentTail, 0, fullContent, contentHead.Length + jpgBytes.Length, contentTail.Length);

				Debug.Log("Going to upload image to server. Image size is " + jpgBytes.Length + " bytes.");

				webClient.UploadDataAsync(GetAbsoluteUri(url), "POST", fullContent, doneAction);
			} catch (Exception e) {
				Debug.LogError(String.Format("Unexpected error when uploading new avatar image: {0}", e));
				Debug.LogException(e);
				errorCallback("Error when uploading");
			}
		}

		public void GetCombinedInfo(Action<JSONObject> callback, ErrorCallback errorCallback) {
			DoGetObjectRequest("combined", callback, errorCallback);
		}

		public void TransferExperiencePointsTransaction(int amount, string token, Action callback, ErrorCallback errorCallback) {
			var jsonObj = new JSONObject ();
			jsonObj.Add ("amount", amount);
			jsonObj.Add ("token", token);

			DoPostRequest("xp/transactions/", jsonObj, (rsp) => callback(), errorCallback);
		}

		public void GetExperiencePoints(Action<int> callback, ErrorCallback errorCallback) {
			// The numeric amount is cast to int, so any fractional part is truncated.
			DoGetObjectRequest("xp/balance", (json) => callback((int)json.GetNumber("amount")), errorCallback);
		}

		/// <summary>
		/// Every request gets a fresh client with a 15-second timeout, and its completion events go
		/// to the static handlers below. Token precedence: a non-null override wins, even when it
		/// is empty, and a null or empty result omits the Authorization header. The method is
		/// virtual, so a subclass can supply a different client.
		/// </summary>
		protected virtual WebClientForRestApi CreateWebClient(string accessTokenOverride = null) {
			var rawWebClient = new WebClientWithTimeout (15);
			rawWebClient.BaseAddress = GetBaseAddress();
			rawWebClient.Encoding = Encoding.UTF8;
			rawWebClient.UploadStringCompleted += OnUploadStringRequestCompleted;
            rawWebClient.UploadDataCompleted += OnUploadDataRequestCompleted;
            rawWebClient.DownloadStringCompleted += OnDownloadRequestCompleted;
            var token = accessToken;
			if (accessTokenOverride != null) {
				token = accessTokenOverride;
			}
			if (!string.IsNullOrEmpty(token)) {
				rawWebClient.Headers.Add(HttpRequestHeader.Authorization, "Token " + token);
			}
			rawWebClient.Headers.Add(HttpRequestHeader.UserAgent, httpUserAgent);

			return new WebClientForRestApi (rawWebClient);
		}

		/// <summary>
		/// Locks the same object as Update, which makes it callable from any thread.
		/// </summary>
		protected virtual void QueueOnMainThread(Action action) {
			lock (work) {
				work.Enqueue(action);
			}
		}

		/// <summary>
		/// UserState carries the per-call Action that WebClientForRestApi passed to the async call.
		/// The cast only works because each async method passes an Action typed for its own event
		/// args.
		/// </summary>
		private static void OnDownloadRequestCompleted(object sender, DownloadStringCompletedEventArgs e) {
			((Action<DownloadStringCompletedEventArgs>)e.UserState) (e);
		}

		private static void OnUploadStringRequestCompleted(object sender, UploadStringCompletedEventArgs e) {
			((Action<UploadStringCompletedEventArgs>)e.UserState) (e);
		}

        private static void OnUploadDataRequestCompleted(object sender, UploadDataCompletedEventArgs e) {
            ((Action<UploadDataCompletedEventArgs>)e.UserState) (e);
        }

		/// <summary>
		/// The id may arrive as a JSON number or a string. A number is converted with ToString, so
		/// 42 becomes "42".
		/// </summary>
		private static string GetIdAsString(JSONObject json) {
			var id = json.GetValue ("id");
			return id.Type != JSONValueType.Number ? id.Str : id.Number.ToString ();
		}

		/// <summary>
		/// Read on every request, so changing UseStaging affects only requests started afterwards.
		/// </summary>
		private string GetBaseAddress() {
			return UseStaging ? BaseAddressStaging : BaseAddressProd;
		}

		private void DoGetObjectRequest(string relativeUrl, Action<JSONObject> callback, ErrorCallback errorCallback) {
			// The outer lambda runs on a worker thread and only queues work; all classification
			// happens on the main thread. An error becomes a user message and an empty body calls
			// back with null. A body whose first non-space character is neither '{' nor '[' is
			// treated as a connection error. Only then is the body parsed, and a null parse result
			// is also reported as a connection error.
			var doneAction = new Action<Exception, String> ((error, result) => QueueOnMainThread (() => {
				if (error != null) {
					Debug.LogWarning("DoGetObjectRequest '" + relativeUrl + "' Network request resulted in error: " + error);
					errorCallback(GetUserErrorMessage(error));
				} else if (string.IsNullOrEmpty(result)) {
					callback(null);
				} else if (IsNotValidJson(result)) {
					Debug.LogWarning ("Could not parse JSON for RestApi object request. Probably a HTML login page? Url was: " + relativeUrl + ". Text was: " + result);
					errorCallback(Messages.ConnectionError);
				} else {
                    JSONObject obj = JSONObject.Parse(result);
                    if(obj == null)
                    {
                        Debug.LogError("Could not parse JSON for RestApi object request. Url was: " + relativeUrl + ". Text was: " + result);
                        errorCallback(Messages.ConnectionError);
                    }
                    else
                    {
                        callback(obj);
                    }
				}
            }));

			var webClient = CreateWebClient ();
			webClient.DownloadStringAsync (GetAbsoluteUri(relativeUrl), doneAction);
		}

		private void DoGetArrayRequest(string relativeUrl, Action<JSONArray> callback, ErrorCallback errorCallback) {
			// Follows the same order of checks as DoGetObjectRequest, but parses the body as a
			// JSON array.
			var doneAction = new Action<Exception, String> ((error, result) => QueueOnMainThread (() => {
				if (error != null) {
					Debug.LogWarning("DoGetArrayRequest '" + relativeUrl + "' Network request resulted in error: " + error);
					errorCallback(GetUserErrorMessage(error));
				} else if(string.IsNullOrEmpty(result)) {
					callback (null);
				} else if (IsNotValidJson(result)) {
					Debug.LogWarning ("Could not parse JSON for RestApi array request. Probably a HTML login page? Url was: " + relativeUrl + ". Text was: " + result);	
					errorCallback(Messages.ConnectionError);
				} else {
                    JSONArray data = JSONArray.Parse(result);
                    if(data == null)
                    {
                        Debug.LogError("Could not parse JSON for RestApi array request. Url was: " + relativeUrl + ". Text was: " + result);
                        errorCallback(Messages.ConnectionError);
                    }
                    else
                    {
					    callback(data);
                    }
                }
            }));

			var webClient = CreateWebClient ();
			webClient.DownloadStringAsync (GetAbsoluteUri(relativeUrl), doneAction);
		}

		private CustomYieldInstruction DoPostRequest(string relativeUrl, JSONObject obj, Action<JSONObject> callback, ErrorCallback errorCallback, string accessTokenOverride = null) {
			return DoUploadRequest (relativeUrl, "POST", obj, callback, errorCallback, accessTokenOverride);
		}

		private CustomYieldInstruction DoPutRequest(string relativeUrl, JSONObject obj, Action<JSONObject> callback, ErrorCallback errorCallback, string accessTokenOverride = null) {
			return DoUploadRequest (relativeUrl, "PUT", obj, callback, errorCallback, accessTokenOverride);
		}

		/// <summary>
		/// Uses HttpWebRequest rather than CreateWebClient, so it always sends the stored
		/// accessToken and has no override parameter.
		/// </summary>
		private void DoDeleteRequest(string relativeUrl, Action callback, ErrorCallback errorCallback, bool ignoreHttp400Error = false) {
			var uri = GetAbsoluteUri(relativeUrl);
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
			request.Method = "DELETE";
			request.Headers.Add(HttpRequestHeader.Authorization, "Token " + accessToken);
			request.UserAgent = httpUserAgent;
			// EndGetResponse is called inside the queued action, so both callbacks run on the main
			// thread. A successful response is closed at once, because only its status matters.
			request.BeginGetResponse((r) => QueueOnMainThread(() => {
				try {
					request.EndGetResponse(r).Close();
					callback();
				} catch (WebException ex) {
					if(ignoreHttp400Error && ex.Response is HttpWebResponse && (ex.Response as HttpWebResponse).StatusCode == HttpStatusCode.BadRequest) {
						Debug.Log("Ignoring HTTP 400 bad request for DELETE " + uri);
						callback();
					} else {
						Debug.LogWarning("RESTAPI DELETE " + uri + " failed: " + ex);
						errorCallback(GetUserErrorMessage(ex));
					}
					// GetUserErrorMessage has already read the error body in the branch above, so
					// the response is closed only afterwards.
					if (ex.Response != null) {
						ex.Response.Close();
					}
				}
			}), null);
		}

		private CustomYieldInstruction DoUploadRequest(string relativeUrl, string method, JSONObject obj, Action<JSONObject> callback, ErrorCallback errorCallback, string accessTokenOverride = null) {
			// Captured by the queued closure and set only after the callbacks have run, on errors
			// too. This is the flag the returned WaitUntil polls.
			bool isFinished = false;

			var doneAction = new Action<Exception, String> ((error, result) => { QueueOnMainThread (() => {
				if (error != null) {
					Debug.LogWarning ("DoUploadRequest '" + relativeUrl + "' Network request resulted in error: " + error);
					errorCallback (GetUserErrorMessage (error));
				} else {
					Debug.LogFormat ("RestApi got back results for parsing: {0} characters", result == null ? 0 : result.Length);
					if (string.IsNullOrEmpty (result)) {
						callback (null);
					} else if (IsNotValidJson (result)) {
						Debug.LogWarning ("Could not parse JSON for RestApi upload request. Probably a HTML login page? Url was: " + relativeUrl + ". Text was: " + result);
						errorCallback (Messages.ConnectionError);
					} else {
                        JSONObject rsp = JSONObject.Parse(result);
                        if(rsp == null)
                        {
                            Debug.LogError("Could not parse JSON for RestApi upload request. Url was: " + relativeUrl + ". Text was: " + result);
                            errorCallback(Messages.ConnectionError);
                        }
                        else
                        {
					        callback(rsp);
                        }
					}
				}
				isFinished = true;
			});});

			var webClient = CreateWebClient (accessTokenOverride);
			// The body is obj.ToString() and is sent with a JSON content type. The token override
			// is applied when the client is built.
			webClient.Headers.Add (HttpRequestHeader.ContentType, "application/json");
			webClient.UploadStringAsync (GetAbsoluteUri (relativeUrl), method, obj.ToString (), doneAction);

			return new WaitUntil(() => isFinished);
		}

		/// <summary>
		/// Only the first non-whitespace character is checked. For example, "&lt;html&gt;" gives
		/// '&lt;', which counts as not JSON. Callers check for an empty string before calling this.
		/// </summary>
		private bool IsNotValidJson(string result) {
			char first = result.Trim () [0];
			return first != '{' && first != '[';
		}

		/// <summary>
		/// Only a WebException that carries a response yields a specific message. Its body is read,
		/// and when the content type equals "application/json" exactly, the text of every top-level
		/// value is joined with newlines. For example, {"username":["taken"],"email":["bad"]}
		/// becomes "taken\nbad". Every other case, including any exception thrown while reading,
		/// falls back to Messages.ConnectionError.
		/// </summary>
		private string GetUserErrorMessage(Exception exception) {
			try {
				WebException webException = exception as WebException;
		        if(webException != null)
		        {
		            HttpWebResponse response = (HttpWebResponse)webException.Response;
		            if (response != null) {
						HttpStatusCode statusCode = response.StatusCode;
						using (var responseReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
							var jsonString = responseReader.ReadToEnd ();
							if (!string.IsNullOrEmpty (jsonString) && "application/json".Equals (response.ContentType)) {
		                        var json = JSONObject.Parse(jsonString);
		                        if (json == null)
		                        {
		                            Debug.LogError("WARNING: Could not parse user-friendly error message when RestApi call failed with content-type json. Going to show the generic error message to the user. Text to parse was: " + jsonString);
		                        }
		                        else
		                        {
									var errorMessages = new List<string>();
		                            foreach (KeyValuePair<string, JSONValue> keyValuePair in json)
		                            {
		                                JSONValue value = keyValuePair.Value;
		                                string errorText = JsonValueToString(value);

		                                // XXX hack: the server returns rather cryptic error messages. However, when login fails it should
		                                // really be displayed to the player that username/password is not valid.
		                                if (statusCode == HttpStatusCode.BadRequest &&
		                                              "Unable to log in with provided credentials.".Equals(errorText)) {
		                                    return Messages.WrongUsernameOrPassword;
		                                }
		                                errorMessages.Add(errorText);
									} 
									// A body with no keys, or one key whose text is empty, gets
									// the generic message.
									if (errorMessages.Count == 0 || (errorMessages.Count == 1 && string.IsNullOrEmpty(errorMessages[0]))) {
										// No errors in JSON body, so show generic error message:
										return Messages.ConnectionError;
									} else {
		                            	return String.Join("\n", errorMessages.ToArray());
									}
		                        }
		                    }
		                }
		            }
		        }
			} catch (Exception e) {
				Debug.LogError ("There was an unexpected error in the error handling: " + e);
				Debug.LogException (e);
			}
			return Messages.ConnectionError;
		}

		/// <summary>
		/// Builds the text recursively. Array items are joined with "\n" and the trailing newline
		/// is removed, strings are used as they are, and other values use their JSON text. For
		/// example, ["a",["b","c"]] gives "a\nb\nc". An empty array gives "" and null gives null.
		/// </summary>
		private string JsonValueToString (JSONValue jsonValue) {
			if (jsonValue == null) {
				return null;
			}
			string errorText = string.Empty;
			if (jsonValue.Type == JSONValueType.Array) {
				var jsonArray = jsonValue.Array;
				foreach (JSONValue value in jsonArray) {
					errorText = errorText + JsonValueToString(value) + "\n";
				}
				if (errorText.EndsWith("\n"))
				{
					errorText = errorText.Substring(0, (errorText.Length - "\n".Length));
				}
			} else if (jsonValue.Type == JSONValueType.String) {
				errorText = jsonValue.Str;
			} else {
				errorText = jsonValue.ToString();
			}
			return errorText;
		}

		/// <summary>
		/// The relative paths have no leading slash, so they resolve below the base path rather
		/// than replacing it. This requires the base address to end with a slash.
		/// </summary>
		private Uri GetAbsoluteUri(string relativeUrl) {
			return new Uri(new Uri(GetBaseAddress()), relativeUrl);
		}

		/// <summary>
		/// Checks once per frame until NotificationHandler exists, then gives it the same user
		/// agent and base address that this class uses.
		/// </summary>
		private IEnumerator UpdateNotificationHandlerWhenInitialized() {
			yield return new WaitWhile(() => NotificationHandler.Instance == null);
			NotificationHandler.Instance.SetHttpUserAgent(httpUserAgent);
			NotificationHandler.Instance.SetBaseUrl (GetBaseAddress());
		}

		/// <summary>
		/// WebClient has no timeout property, so GetWebRequest sets Timeout on each request it
		/// creates. For example, 15 seconds becomes 15000 ms.
		/// </summary>
		private class WebClientWithTimeout : WebClient {
			private readonly int timeoutInSeconds;

			public WebClientWithTimeout(int timeoutInSeconds)
			{
				this.timeoutInSeconds = timeoutInSeconds;
			}

			protected override WebRequest GetWebRequest(Uri address)
			{
				var result = base.GetWebRequest(address);
				result.Timeout = timeoutInSeconds * 1000;
				return result;
			}
		}

		/// <summary>
		/// Adapts WebClient's event-based async calls to callbacks that receive (error, result).
		/// The virtual members and the parameterless constructor are for subclasses that override
		/// every member.
		/// </summary>
		public class WebClientForRestApi {
			private readonly WebClient webClient;
			
			public WebClientForRestApi() {	
			}

			public WebClientForRestApi(WebClient webClient) {
				this.webClient = webClient;
			}

			public virtual WebHeaderCollection Headers {
				get { return webClient.Headers; }
			}

			/// <summary>
			/// The adapter closure travels as UserState and is invoked by RestApi's static
			/// completion handlers. Result is read only when Error is null, because reading it on a
			/// failed operation throws.
			/// </summary>
			public virtual void UploadStringAsync(Uri address, string method, string data, Action<Exception, string> callback) {
				Action<UploadStringCompletedEventArgs> doneAction = delegate( UploadStringCompletedEventArgs eventArgs ) {
					Exception error = eventArgs.Error;
					callback.Invoke(error, error != null ? null : eventArgs.Result);
				};
				webClient.UploadStringAsync(address, method, data, doneAction );
			}
			
			/// <summary>
			/// Follows the same pattern as UploadStringAsync, passing the response bytes to the
			/// callback.
			/// </summary>
			public virtual void UploadDataAsync(Uri address, string method, byte[] data, Action<Exception, byte[]> callback) {
				Action<UploadDataCompletedEventArgs> doneAction = delegate( UploadDataCompletedEventArgs eventArgs ) {
					Exception error = eventArgs.Error;
					callback.Invoke(error, error != null ? null : eventArgs.Result);
				};
				webClient.UploadDataAsync(address, method, data, doneAction );
			}

			/// <summary>
			/// Follows the same pattern as UploadStringAsync, for GET requests that return a
			/// string.
			/// </summary>
			public virtual void DownloadStringAsync(Uri address, Action<Exception, string> callback ) {
				Action<DownloadStringCompletedEventArgs> doneAction = delegate(DownloadStringCompletedEventArgs eventArgs) {
					Exception error = eventArgs.Error;
					callback.Invoke(error, error != null ? null : eventArgs.Result);
				};
				webClient.DownloadStringAsync(address, doneAction );
			}
		}
	}
}
