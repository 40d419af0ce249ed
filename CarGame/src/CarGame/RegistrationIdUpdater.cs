/*
 * Sends the device's push registration ID to the REST API and remembers the last ID that was sent,
 * so unchanged IDs are not resent. Instance lazily builds one shared updater wired to the live
 * RestApi, Settings and NotificationHandler, and GetInstanceForTest builds one with injected
 * parts. Update first aborts any running update and waits for it to stop. It then reads the ID
 * and, if the ID is new or the caller forces it, hands it to the send loop. The flags
 * isRunningAsyncUpdate and shouldKillAsyncUpdate coordinate that handoff between coroutines.
 */
using System;
using System.Collections;
using CarGame.Network;
using CarGame.Settings;
using UnityEngine;

namespace CarGame
{
    public class RegistrationIdUpdater
    {
        private const int TimeoutInSeconds = 10;
        private static RegistrationIdUpdater instance;

        private readonly ISettings settings;
        /// <summary>
        /// The wait instruction is injected so tests can replace the one-second pause between retry
        /// checks.
        /// </summary>
        private readonly YieldInstruction waitForOneSecond;
        private readonly IRestApi restApi;
        private readonly INotificationHandler notificationHandlerInstance;

        /// <summary>
        /// Returns the current registration ID, or null when there is none to send.
        /// </summary>
        private Func<string> readRegistrationIdFunction;
        private bool shouldKillAsyncUpdate;
        /// <summary>
        /// True while an Update coroutine is in progress. AbortAndWaitForRunningUpdates polls this
        /// flag to know when the old run has stopped.
        /// </summary>
        private bool isRunningAsyncUpdate;

        private RegistrationIdUpdater(IRestApi restApi, ISettings settings, Func<string> readRegistrationIdFunction, YieldInstruction waitForOneSecond, INotificationHandler notificationHandlerInstance)
        {
            this.restApi = restApi;
            this.settings = settings;
            this.readRegistrationIdFunction = readRegistrationIdFunction;
            this.waitForOneSecond = waitForOneSecond;
            this.notificationHandlerInstance = notificationHandlerInstance;
        }

        public static RegistrationIdUpdater Instance
        {
            get
            {
                if (instance == null)
                {
                    // The first access needs NotificationHandler.Instance set, which its Awake
                    // does; otherwise a null handler is captured for good.
                    instance = new RegistrationIdUpdater(RestApi.Instance, new Settings.Settings(), ReadRegistrationId, new WaitForSeconds(1f), NotificationHandler.Instance);
                }
                return instance;
            }
        }

        public static RegistrationIdUpdater GetInstanceForTest(IRestApi restApi, ISettings settings, Func<string> readRegistrationIdFunction, YieldInstruction waitForOneSecond, INotificationHandler notificationHandlerInstance)
        {
            return new RegistrationIdUpdater(restApi, settings, readRegistrationIdFunction, waitForOneSecond, notificationHandlerInstance);
        }

        public IEnumerator UpdateWithRetry(bool updateEvenIfUnchanged)
        {
            // A null callback makes the send loop retry every ten seconds until the server accepts
            // the ID.
            yield return this.Update(updateEvenIfUnchanged, null); // no callback - will retry until success
        }

        public IEnumerator Update(bool updateEvenIfUnchanged, ErrorCallback callback)
        {
            // Only one update runs at a time; a newer call kills the older one and waits for it
            // before starting.
            yield return this.AbortAndWaitForRunningUpdates();
            try
            {
                this.isRunningAsyncUpdate = true;
                var registrationId = this.readRegistrationIdFunction();
                if (registrationId == null)
                {
                    // The finally block still runs here, clearing the running flag; the callback,
                    // however, is not called in this case.
                    yield break; // notifications probably disabled
                }

                // The stored ID in settings is only written after the server confirms. A failed
                // send is therefore retried on the next update.
                if (updateEvenIfUnchanged || this.settings.NotifiableDeviceRegistrationId != registrationId)
                {
                    yield return this.SendRegistrationIdToRestApiAndRetryIfError(registrationId, callback);
                    yield break; // The send has reported its outcome to the callback.
                }
                else
                {
                    Debug.Log("Registration ID is unchanged (" + registrationId + "), not sending to Rest API.");
                }

                if (callback != null)
                {
                    callback(null);
                }
            }
            finally
            {
                // This also runs when the coroutine is disposed or stopped early, so waiting
                // callers are released.
                this.isRunningAsyncUpdate = false;
                Debug.Log("InitializeRegistrationId finished");
            }
        }

        public IEnumerator AbortAndWaitForRunningUpdates()
        {
            if (this.isRunningAsyncUpdate)
            {
                Debug.Log("InitializeRegistrationId is already running. We will kill it and wait for it to complete before continuing");
                this.shouldKillAsyncUpdate = true;
                // The kill flag is only read by the send loop once per second, so an abort can
                // take about a second to finish.
                yield return new WaitWhile(() => this.isRunningAsyncUpdate);
                Debug.Log("InitializeRegistrationId was killed.");
                // The flag is reset only after the old run has stopped, so the next run starts
                // without seeing a stale kill request.
                this.shouldKillAsyncUpdate = false;
            }
        }

        static string ReadRegistrationId()
        {
            // On an Android device the token comes from the plugin, and any failure yields null,
            // which ends Update without sending.
            if (Application.platform == RuntimePlatform.Android && !Application.isEditor)
            {
                try
                {
                    using (AndroidJavaClass clazz = new AndroidJavaClass("com.brinerex.cargame.BitNotification"))
                    {
                        return clazz.CallStatic<string>("getToken");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("Could not call com.brinerex.cargame.BitNotification.getToken(): " + ex);
                    Debug.LogException(ex);
                    return null;
                }
            }

            // On an iOS device null is returned, so Update never sends from there.
            if (Application.platform == RuntimePlatform.IPhonePlayer && !Application.isEditor)
            {
                return null;
            }

            // Editor and other platforms get a fixed placeholder, so the send path can be
            // exercised there.
            return "This is a dummy registration ID";
        }

        private IEnumerator SendRegistrationIdToRestApiAndRetryIfError(string registrationId, ErrorCallback callback)
        {
            Debug.Log("Sending registration ID " + registrationId + " to Rest API.");
            var isFinished = false;
            while (!isFinished)
            {
                // The isFinished check below relies on the callback having run by the time the
                // yielded request completes.
                yield return this.restApi.RegisterNotifiableDevice(registrationId, (string errorMessage) =>
                    {
                        if (errorMessage == null)
                        {
                            Debug.Log("registration ID was successfully sent to Rest API server.");
                            // On success the native plugin and the settings both record the ID.
                            // The settings copy is what later Updates compare against.
                            this.notificationHandlerInstance.SetRegistrationIdSentToRestApi(registrationId);
                            this.settings.NotifiableDeviceRegistrationId = registrationId;
                            isFinished = true;
                            if (callback != null)
                            {
                                callback(null);
                            }
                        }
                        else if (callback != null)
                        {
                            Debug.Log("Could not register registration ID for push notification. Going to call error callback. Error was: " + errorMessage);
                            callback(errorMessage);
                            isFinished = true;
                        }
                        else
                        {
                            Debug.LogWarning("Could not register registration ID for push notification. Going to retry after 10 seconds. Error was: " + errorMessage);
                        }
                    });

                if (!isFinished)
                {
                    // The ten-second retry delay is split into one-second waits, so a kill request
                    // is noticed within about a second.
                    for (var i = 0; i < TimeoutInSeconds; i++)
                    {
                        if (shouldKillAsyncUpdate)
                        {
                            Debug.Log("retry of sending registration ID to Rest API was interrupted.");
                            isFinished = true;
                            // The running flag is cleared here as well as in Update's finally, so
                            // a waiting AbortAndWaitForRunningUpdates is released at once.
                            this.isRunningAsyncUpdate = false;
                            yield break;
                        }

                        yield return this.waitForOneSecond;
                    }
                }
            }
        }
    }
}
