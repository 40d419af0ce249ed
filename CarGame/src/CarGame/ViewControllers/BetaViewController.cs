/*
 * Controls the beta-program parts of a view: a forum button, a beta label, an unread-post badge
 * and a one-time welcome dialog. Awake wires real dependencies through SetDependencies, which can
 * also be called directly with substitutes such as a fixed clock. In a beta build, Start may fetch
 * the forum's post count over HTTP and shows the difference from the seen count stored in settings
 * on the badge. Tapping the button opens the forum and records the latest count as seen. Start
 * also triggers the platform update checks.
 */
using System;
using Boomlagoon.JSON;
using CarGame.Network;
using CarGame.Settings;
using CarGame.Views;
using UnityEngine;

namespace CarGame.ViewControllers
{
	public class BetaViewController : MonoBehaviour
	{
		private const string BetaForumUrl = "http://beta-forum.example/index.html";
		private const string BetaForumCountApiUrl = "http://disqus.com/api/3.0/threads/list.json?api_key=YOUR_DISQUS_API_KEY&forum=YOUR_FORUM_SHORTNAME&thread=link:http://beta-forum.example/index.html";
		private const string WelcomeText = "Thank you for joining the Race Day beta program!\n\nWe're thankful for any feedback you may have. You can either post a\nmessage on our beta forum (accessible from the Race Day home screen),\nor send us an email at beta-feedback@mail.example.";

		private IBetaView view;
		private ISettings settings;
		private ISimpleWebClient webClient;
		private Func<DateTime> currentDateTimeGetterFunc;
		private bool shouldShowBeta;

		/// <summary>
		/// Time of the last successful count fetch. It is compared with the injected clock to limit
		/// fetching to once per hour.
		/// </summary>
		private DateTime lastSyncedDateForPostsInFeedbackForum = DateTime.MinValue;
		/// <summary>
		/// -1 means no count has been fetched yet. In that case BetaButtonTapped leaves the stored
		/// seen count untouched.
		/// </summary>
		private int numberOfPostsOnForum = -1;

		public void Awake ()
		{
			var webClient = gameObject.AddComponent<SimpleWebClient> ();

			SetDependencies (GetComponent<BetaView> (),
				new Settings.Settings (),
				webClient,
				() => DateTime.UtcNow,
				BitAnalytics.CurrentBuildIsBeta ());
		}

		/// <summary>
		/// Must run before Start, which uses every field set here.
		/// </summary>
		public void SetDependencies (IBetaView view,
			ISettings settings,
			ISimpleWebClient webClient,
			Func<DateTime> currentDateTimeGetterFunc,
			bool shouldShowBeta)
		{
			this.view = view;
			this.settings = settings;
			this.webClient = webClient;
			this.currentDateTimeGetterFunc = currentDateTimeGetterFunc;
			this.shouldShowBeta = shouldShowBeta;
		}

		public void Start ()
		{
			view.ShowBetaForumButton (shouldShowBeta);
			view.ShowBetaLabel (shouldShowBeta);

			if (!shouldShowBeta) {
				return;
			}

			// The badge stays hidden until a fresh count arrives. The error path hides it again if
			// the view still exists.
			if (ShouldSyncWithServer ()) {
				view.HideBetaBadge ();
				webClient.HttpGetRequest (BetaForumCountApiUrl, UpdateBadgeWithCountFromHttpResponse,
					(string errorMessage) => {
						Debug.LogWarning ("Could not get number of messages in beta forum: " + errorMessage);
						if (view != null) {
							view.HideBetaBadge ();
						}
					});
			}

			// The flag is saved right after the dialog is shown, so the dialog appears only on the
			// first beta launch.
			if (!settings.HasShownWelcomeBetaUserScreen) {
				view.ShowBetaWelcomeDialog (WelcomeText);
				settings.HasShownWelcomeBetaUserScreen = true;
			}

			Debug.Log ("Checking for updated version via HockeyApp");

			HockeyAppAndroid.CheckForUpdate ();
			HockeyAppIOS.CheckForUpdate ();
		}

		public void BetaButtonTapped ()
		{
			view.OpenUrlInBrowser (BetaForumUrl);
			if (numberOfPostsOnForum >= 0) {
				settings.SeenPostsInFeedbackForum = numberOfPostsOnForum;
			}
			view.HideBetaBadge ();
		}

		private bool ShouldSyncWithServer ()
		{
			// A count of zero or an unknown count always triggers a fetch. Otherwise at least 60
			// minutes must have passed: with the last sync at 10:00, a check at 10:59 skips the
			// fetch and one at 11:00 fetches.
			if (numberOfPostsOnForum <= 0) {
				return true;
			}

			DateTime currentDate = currentDateTimeGetterFunc ();
			TimeSpan timeSinceLastSync = currentDate - lastSyncedDateForPostsInFeedbackForum;
			return (timeSinceLastSync >= TimeSpan.FromMinutes (60));
		}

		private void UpdateBadgeWithCountFromHttpResponse (string responseString)
		{
			if (view == null) {
				return;
			}

			try {
				JSONObject parsedJsonObject = JSONObject.Parse (responseString);
				if (parsedJsonObject == null) {
					throw new ArgumentException ("Could not parse JSON string. Parser returned null. String was: " + responseString);
				}

				// Reads the posts value of the first element of the response array. A response
				// whose lookups throw is handled by the catch below, which hides the badge.
				JSONArray response = parsedJsonObject.GetArray ("response");
				double numberOfPosts = response [0].Obj ["posts"].Number;
				numberOfPostsOnForum = Mathf.RoundToInt ((float)numberOfPosts);
				int numberOfSeenPosts = settings.SeenPostsInFeedbackForum;
				// For example, 120 posts with 115 seen gives a badge of 5. The badge is capped at
				// 99, and a zero or negative difference hides it.
				int numberOfUnreadPosts = numberOfPostsOnForum - numberOfSeenPosts;

				if (numberOfUnreadPosts > 0) {
					view.ShowBetaBadge (Mathf.Min (numberOfUnreadPosts, 99));
				} else {
					view.HideBetaBadge ();
				}

				// The sync time is updated only after the whole response has been processed
				// without an exception.
				lastSyncedDateForPostsInFeedbackForum = currentDateTimeGetterFunc ();
			} catch (Exception e) {
				Debug.LogError ("Could not parse JSON result from counting number of beta forum posts. Error was: " + e + " and response string was '" + responseString + "'");
				Debug.LogException (e);
				view.HideBetaBadge ();
			}
		}
	}
}
