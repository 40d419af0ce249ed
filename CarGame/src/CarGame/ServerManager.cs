/*
 * Unity component that signs the player in through the REST API and then connects to the
 * notification server. Update runs a small state machine once per frame. On the first run it
 * creates an account when settings hold no access token, and otherwise reuses the stored token.
 * Once authorized it fetches the notification endpoint and marks the user online, then idles in
 * Waiting. Network calls are asynchronous with success and error callbacks, and failures are
 * retried by scheduling the same method again after a delay.
 */
using System;
using System.Security.Cryptography;
using CarGame.Settings;
using CarGame.Network;
using CarGame.Extensions;
using UnityEngine;

namespace CarGame
{
    public class ServerManager : MonoBehaviour
    {
        /// <summary>
        /// In CreatingUser and Waiting, Update does nothing. Leaving those states happens only
        /// through callbacks.
        /// </summary>
        private enum State
        {
            Init,
            CreateUser,
            CreatingUser,
            Waiting,
            UseExistingAccessToken,
            Authorized
        }

        private ISettings settings;
        private RestApi restApi;
        private Notifications notifications;
        private CarGameServer notificationsServer;

        /// <summary>
        /// Starts at Init, the first enum member, so the first Update chooses between creating an
        /// account and reusing the token.
        /// </summary>
        private State state;

        public void Awake()
        {
            settings = new Settings.Settings();
            restApi = GetComponentInChildren<RestApi>();
            notifications = GetComponentInChildren<Notifications>();
            notificationsServer = GetComponentInChildren<CarGameServer>();

            // Keeps this object alive across scene loads, so sign-in and the notification
            // connection outlive the scene that created it.
            DontDestroyOnLoad(gameObject);
        }

        public void Update()
        {
            switch (state)
            {
                case State.Init:
                    // Determine if we need to create current user.
                    if (string.IsNullOrEmpty(settings.AccessToken))
                    {
                        state = State.CreateUser;
                    }
                    else
                    {
                        state = State.UseExistingAccessToken;
                    }
                    break;

                case State.CreateUser:
                    // The state moves to CreatingUser before the request starts, so later frames
                    // do not start a second request while it is in flight.
                    state = State.CreatingUser;
                    CreateUser();
                    break;

                case State.UseExistingAccessToken:
                    restApi.StartUsingAccessToken(settings.AccessToken);
                    // Moves to Authorized right after handing the token to RestApi, without
                    // waiting for a server reply. The next frame sets up notifications.
                    state = State.Authorized;
                    break;

                case State.Authorized:
                    // Waiting is set first, so each setup call runs once from Update. Their own
                    // error handlers schedule any retries.
                    state = State.Waiting;
                    SetupNotificationHandler();
                    SetPresenceOnline();
                    break;

                case State.CreatingUser:
                case State.Waiting:
                    break;
            }
        }

        /**
         * This can be used to debug creating a new user.
         */
        public void TryCreateUserNow()
        {
            // Only a request already marked as in flight is refused. From any other state, a new
            // account request is scheduled with no delay.
            if(state == State.CreatingUser)
            {
                Debug.Log("User creation already in progress, ignoring request.");
                return;
            }

            this.CancelInvoke(CreateUser);
            this.Invoke(CreateUser, 0f);
        }

        public void ReconnectToNotificationServer()
        {
            // Disconnects first, then asks the REST API for the endpoint again, so a changed host
            // or port is picked up.
            notifications.Disconnect();
            SetupNotificationHandler();
        }

        private void CreateUser()
        {
            // At this point, settings will have either an access token, or no
            // access token. Either the current user has been signed in at
            // least once, or this is a fresh install.

            Debug.Log("Creating user.");

            // The password is generated before the request and captured by the success callback,
            // so the same value is saved to settings.
            string password = GeneratePassword();
            restApi.CreateUser(
                password,
                (userId, username, token) =>
                {
                    settings.UserId = userId;
                    BitAnalytics.Instance.SetUserId(userId);
                    settings.Username = username;
                    settings.AccessToken = token;
                    settings.GeneratedUsername = true;
                    settings.Password = password;
                    settings.IsRemoteNotificationsEnabled = true;
                    // The old device registration id is cleared before the updater coroutine runs
                    // for the new account.
                    settings.NotifiableDeviceRegistrationId = null;
                    StartCoroutine (RegistrationIdUpdater.Instance.UpdateWithRetry (true));

                    // The next Update sees Authorized and connects notifications and marks the
                    // user online.
                    state = State.Authorized;
                },
                (err) => {
                    Debug.Log("Got error creating user. Will retry in 30 seconds. Error was: " + err);
                    // Retries after 30 seconds. Meanwhile Waiting keeps Update idle, and the
                    // retried call leaves the state at Waiting until it succeeds.
                    this.Invoke(CreateUser, 30f);
                    state = State.Waiting;
                }
            );
        }

        private string GeneratePassword()
        {
            // The alphabet has 82 characters: 26 uppercase, 26 lowercase, 10 digits and 20
            // symbols.
            string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz1234567890-=!@#$%^&*()_+,./<>?";
            string password = String.Empty;

            var rng = new RNGCryptoServiceProvider();
            byte[] buffer = new byte[4];
            // Builds an 8-character password, one character per loop.
            for (int i = 0; i < 8; i++)
            {
                rng.GetBytes(buffer);
                uint value = BitConverter.ToUInt32(buffer, 0);
                // Four random bytes form an unsigned 32-bit value, and its remainder by 82 picks
                // the character. For example, 100 % 82 = 18 selects 'S'.
                password += chars[(int)(value % (uint)chars.Length)];
            }
            rng.Dispose();

            Debug.Log("Generated password.");

            return password;
        }

        private void SetupNotificationHandler()
        {
            Debug.Log("Getting IAN server from REST API.");

            restApi.GetIanServer(
                (endpoint) => {
                    Debug.Log("REST server told us to use IAN endpoint " + endpoint);
                    // Splits at the first colon only, so "host:1234" gives host "host" and port
                    // 1234. Without a colon there is no second element and indexing it throws. A
                    // non-numeric port makes Int32.Parse throw FormatException.
                    var hostname_port = endpoint.Split(new char[]{':',}, 2);
                    var hostname = hostname_port[0];
                    var port = Int32.Parse(hostname_port[1]);
                    notificationsServer.Hostname = hostname;
                    notificationsServer.Port = port;
                    // Connects only after the hostname and port are set on the server object.
                    notifications.ConnectToServer();
                },
                (err) => {
                    Debug.LogWarning("Got error retrieving IAN server: " + err);
                    // Retries after a random delay of 30 to 60 seconds.
                    this.Invoke(SetupNotificationHandler, UnityEngine.Random.Range(30f, 60f));
                }
            );
        }

        private void SetPresenceOnline()
        {
            restApi.SetPresenceOnline(
                () => {
                    Debug.Log("User is now registered on the server as online");
                },
                (errorMessage) => {
                    Debug.LogWarning("Could not mark user as online at startup. Going to try again soon. Error was: "+errorMessage);
                    // The int 60 converts to float, so this uses the same 30 to 60 second float
                    // range as the endpoint retry.
                    this.Invoke(SetPresenceOnline, UnityEngine.Random.Range(30f, 60));
                }
            );
        }

    }
}
