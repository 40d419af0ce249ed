/*
 * Bridges the game to the Android BitNotification plugin class for push and local notifications.
 * Awake publishes the single instance and keeps it across scene loads. Start and every resume log
 * a notification-triggered launch, clear pending and shown notifications, and start a
 * registration-ID update through RegistrationIdUpdater when remote notifications are enabled.
 * Every plugin call is skipped in the editor. A failed plugin call is logged and swallowed, so
 * callers never see the exception.
 */
using System;
using CarGame.Settings;
using UnityEngine;

namespace CarGame
{
    public class NotificationHandler : MonoBehaviour, INotificationHandler
    {
        private ISettings settings;

        public static NotificationHandler Instance { get; private set; }

        public void Awake()
        {
            // Setting Instance here in Awake lets RegistrationIdUpdater.Instance pick up this
            // handler when the updater is first created.
            Instance = this;
            DontDestroyOnLoad(gameObject);
            settings = new Settings.Settings();
        }

        public void Start()
        {
            CheckIfStartedFromNotification();
            // The launch check must run before cancelling, so the notification type is read before
            // the plugin clears its state.
            CancelAllNotifications();
            // The stored settings are pushed to the plugin on every start, because the native side
            // does not read them from here.
            SetRemoteNotificationsEnabled(settings.IsRemoteNotificationsEnabled);
            SetAccessToken(settings.AccessToken);
            if (settings.IsRemoteNotificationsEnabled)
            {
                StartCoroutine(RegistrationIdUpdater.Instance.UpdateWithRetry(false));
            }
        }

        public void OnApplicationPause(bool paused)
        {
            // Only resume (paused == false) is handled; going into the background does nothing.
            if (!paused)
            {
                CheckIfStartedFromNotification();
                CancelAllNotifications();
            }

            if (!paused && settings.IsRemoteNotificationsEnabled)
            {
                Debug.Log("Checking registration ID after resume");
                StartCoroutine(RegistrationIdUpdater.Instance.UpdateWithRetry(false));
            }
        }

        public void SetRemoteNotificationsEnabled(bool value)
        {
            this.SetBitNotificationProperty("setRemoteNotificationsEnabled", value);
        }

        public void SetBaseUrl(string value)
        {
            this.SetBitNotificationProperty("setBaseUrl", value);
        }

        public void SetHttpUserAgent(string value)
        {
            this.SetBitNotificationProperty("setHttpUserAgent", value);
        }

        public void SetAccessToken(string value)
        {
            this.SetBitNotificationProperty("setAccessToken", value);
        }

        public void SetRegistrationIdSentToRestApi(string value)
        {
            this.SetBitNotificationProperty("setRegistrationIdSentToRestApi", value);
        }

        public void ScheduleLocalNotification(string type, string message, DateTime timeToShow)
        {
            if (!Application.isEditor)
            {
                try
                {
                    using (AndroidJavaClass clazz = new AndroidJavaClass("com.brinerex.cargame.BitNotification"))
                    {
                        // The plugin takes a whole-number delay in seconds, truncated from local
                        // time. A time already in the past yields zero or a negative delay.
                        var secondsFromNow = (int)(timeToShow - DateTime.Now).TotalSeconds;
                        clazz.CallStatic("scheduleLocalNotification", type, message, secondsFromNow);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("Could not call com.brinerex.cargame.BitNotification.scheduleLocalNotification(...): " + ex);
                    Debug.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Each call opens a fresh handle to the Java class and releases it through using, so no
        /// Java handle is kept between calls.
        /// </summary>
        private void SetBitNotificationProperty(string methodName, object value)
        {
            if (!Application.isEditor)
            {
                try
                {
                    using (AndroidJavaClass clazz = new AndroidJavaClass("com.brinerex.cargame.BitNotification"))
                    {
                        clazz.CallStatic(methodName, value);
                    }
                }
                catch (Exception ex)
                {
                    // The access token value is masked in the error log, while every other
                    // property value is logged as passed.
                    var loggedValue = methodName == "setAccessToken" ? "***" : value;
                    Debug.LogError("Could not call com.brinerex.cargame.BitNotification." + methodName + "(" + loggedValue + "): " + ex);
                    Debug.LogException(ex);
                }
            }
        }

        private void CancelAllNotifications()
        {
            if (!Application.isEditor)
            {
                try
                {
                    using (AndroidJavaClass clazz = new AndroidJavaClass("com.brinerex.cargame.BitNotification"))
                    {
                        clazz.CallStatic("cancelAllPendingLocalNotificationsAndVisibleNotifications");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("Could not call com.brinerex.cargame.BitNotification.cancelAllPendingLocalNotificationsAndVisibleNotifications(...): " + ex);
                    Debug.LogException(ex);
                }
            }
        }

        private void CheckIfStartedFromNotification()
        {
            string type = null;
            if (!Application.isEditor)
            {
                try
                {
                    using (AndroidJavaClass clazz = new AndroidJavaClass("com.brinerex.cargame.BitNotification"))
                    {
                        type = clazz.GetStatic<string>("openedFromNotificationType");
                        // Clearing the static field after reading it means a later resume does not
                        // report the same launch again.
                        clazz.SetStatic<string>("openedFromNotificationType", null);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("Could not read/write com.brinerex.cargame.BitNotification.openedFromNotificationType: " + ex);
                    Debug.LogException(ex);
                }
            }

            // Null or empty means the app was not opened from a notification, or the plugin read
            // failed.
            if (!string.IsNullOrEmpty(type))
            {
                BitAnalytics.Instance.LogDidLaunchFromNotification(type);
            }
        }
    }
}
