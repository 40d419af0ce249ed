/*
 * Runs the game's REST, notification, friend request, device registration, lobby locator,
 * certificate check and lobby session code against a local server in the same process. ServerWorld
 * is a class fixture, so one server, data folder and set of services is shared by every test in
 * NetworkTests. Each test therefore creates its own users, and anything it changes on the shared
 * services is restored afterwards. SignIn writes the account into settings, where the services
 * look up the current user. Pump steps engine frames while the network runs on real time, and
 * every wait in these tests goes through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Boomlagoon.JSON;
using CarGame.GameServer;
using CarGame.Network;
using CarGame.ViewControllers;
using CarGame.Views;
using UnityEngine;
using Xunit;

namespace CarGame.Tests
{
    /// <summary>The stand-in game server on loopback, and the game's network services in one world, as one run of the game.</summary>
    public sealed class ServerWorld : IDisposable
    {
        /// <summary>
        /// A new temporary folder for each fixture, deleted in Dispose.
        /// </summary>
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), "CarGameTests", Guid.NewGuid().ToString("N"));
        public readonly Server Server;
        public readonly RestApi RestApi;

        public ServerWorld()
        {
            // Called first, with the fixture's own data folder.
            Run.New(DataPath);
            // Port 0 lets the operating system choose free ports, and the tests read the real ones
            // back from Server. A one-second countdown keeps the lobby test short, and the server
            // log is discarded.
            Server = new Server(new ServerOptions
            {
                RestPort = 0, IanPort = 0, AvatarPort = 0, CountdownSeconds = 1,
                DataDirectory = Path.Combine(DataPath, "server"), Log = TextWriter.Null
            });
            Server.Start();
            var services = new GameObject("Services");
            // The object stays inactive while components are added and configured, so RestApi's
            // base address is set before activation at the end wakes them.
            services.SetActive(false);
            services.AddComponent<NotificationHandler>();
            RestApi = services.AddComponent<RestApi>();
            RestApi.BaseAddressProd = Server.RestBaseAddress;
            // Registers a factory under the prefab name, so loading "LobbyServerPrefab" returns a
            // new object with a Lobby; the quick-play test loads it.
            Resources.Register("LobbyServerPrefab", () =>
            {
                var lobby = new GameObject("LobbyServer");
                lobby.AddComponent<Lobby>();
                return lobby;
            });
            services.SetActive(true);
        }

        /// <summary>Steps frames in real time until the condition holds.</summary>
        public static bool Pump(Func<bool> condition, double seconds = 10)
        {
            // Each pass steps one 20 ms frame and sleeps 5 ms so network threads can progress.
            // After a timeout the condition is checked once more and that result is returned.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < until)
            {
                FrameLoop.Step(0.02f);
                Thread.Sleep(5);
            }
            return condition();
        }

        public void Dispose()
        {
            // The frame loop is reset before the server stops. An IOException while deleting is
            // ignored, so the folder may remain if files are still held.
            FrameLoop.Reset();
            Server.Dispose();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// An empty MonoBehaviour that gives code outside the scene a StartCoroutine through
    /// LobbySession.ICoroutineRunner.
    /// </summary>
    public class CoroutineRunner : MonoBehaviour, LobbySession.ICoroutineRunner
    {
    }

    public class NetworkTests : IClassFixture<ServerWorld>
    {
        private readonly ServerWorld world;
        private readonly Settings.Settings settings = new Settings.Settings();

        public NetworkTests(ServerWorld world)
        {
            this.world = world;
        }

        private class Account
        {
            public string Id, Username, Token;
        }

        /// <summary>
        /// The server chooses the id and username and returns a token. An error makes the callback
        /// throw, and Pump fails if no account arrives in time.
        /// </summary>
        private Account CreateUser(string password)
        {
            Account account = null;
            world.RestApi.CreateUser(password, (id, username, token) => account = new Account { Id = id, Username = username, Token = token },
                error => throw new Exception(error));
            Assert.True(ServerWorld.Pump(() => account != null));
            return account;
        }

        private void SignIn(Account account)
        {
            // RestApi sends this token with later requests, and settings receives the same
            // identity for components that read the current user from there.
            world.RestApi.StartUsingAccessToken(account.Token);
            settings.AccessToken = account.Token;
            settings.UserId = account.Id;
            settings.Username = account.Username;
        }

        [Fact]
        public void CreatedUserLogsInWithItsPassword()
        {
            var account = CreateUser("s3cret!x");
            string loggedInId = null, error = null;

            world.RestApi.Login(account.Username, "wrong-pw", (id, token) => { }, e => error = e);
            Assert.True(ServerWorld.Pump(() => error != null));
            Assert.Equal(Messages.WrongUsernameOrPassword, error);

            world.RestApi.Login(account.Username, "s3cret!x", (id, token) => loggedInId = id, e => error = e);
            Assert.True(ServerWorld.Pump(() => loggedInId != null));
            Assert.Equal(account.Id, loggedInId);
        }

        /// <summary>A notification client signed in as the account, as ServerManager starts it.</summary>
        private Notifications Connect(Account account)
        {
            var notificationsObject = new GameObject("Notifications " + account.Username);
            var server = notificationsObject.AddComponent<CarGameServer>();
            server.Hostname = "localhost";
            server.Port = world.Server.IanPort;
            var notifications = notificationsObject.AddComponent<Notifications>();
            SignIn(account);
            bool signedIn = false;
            // The reconnect event marks the connection as signed in.
            notifications.OnReconnected += () => signedIn = true;
            notifications.ConnectToServer();
            // The token is read when the connection is made: the next sign-in waits for it.
            Assert.True(ServerWorld.Pump(() => signedIn));
            // A condition that never holds makes Pump a fixed 0.3-second wait, and its false
            // result is ignored.
            ServerWorld.Pump(() => false, 0.3);
            return notifications;
        }

        /// <summary>Sends the signed-in account's friend request to the other and waits for the server's answer.</summary>
        private void SendFriendRequest(Account receiver)
        {
            // The callback gets an error message or null, and null means success. sent starts
            // non-null, so the wait ends only on success.
            string sent = "";
            world.RestApi.SendFriendRequest(receiver.Username, e => sent = e);
            Assert.True(ServerWorld.Pump(() => sent == null));
        }

        /// <summary>The main menu's online friends button, joined by its own Awake.</summary>
        private static OnlineFriendsViewController OnlineFriendsButton()
        {
            var online = new GameObject("OnlineFriends", typeof(RectTransform));
            // Built inactive, so the view's fields and the avatar prefab are set before activation
            // wakes the controller.
            online.SetActive(false);
            var view = online.AddComponent<OnlineFriendsView>();
            view.OnlineFriendsButton = new GameObject("OnlineFriendsButton", typeof(RectTransform));
            view.Label = view.OnlineFriendsButton.AddComponent<UnityEngine.UI.Text>();
            view.AvatarContainer = (RectTransform)new GameObject("AvatarContainer", typeof(RectTransform)).transform;
            var controller = online.AddComponent<OnlineFriendsViewController>();
            controller.OnlineFriendAvatarPrefab = new GameObject("OnlineFriendAvatar", typeof(RectTransform));
            online.SetActive(true);
            return controller;
        }

        [Fact]
        public void AcceptedFriendRequestMakesFriendsAndEachSideCountsTheOtherOnce()
        {
            var anna = CreateUser("annapass");
            var bert = CreateUser("bertpass");
            // What the menu's avatars need: the scene's canvas and camera, and the avatar server.
            new GameObject("RootCanvas", typeof(RectTransform), typeof(UnityEngine.UI.CanvasScaler)).tag = "RootCanvas";
            new GameObject("Main Camera", typeof(UnityEngine.Camera)).tag = "MainCamera";
            AvatarClient.AvatarServerProtocol = "http";
            AvatarClient.AvatarServerProd = world.Server.AvatarHost;

            // Bert's game is the program's: his button finds his notifications and the global requests manager.
            var bertsNotifications = Connect(bert);
            var pushed = new List<string>();
            // Records the type field of every in-app notification this connection receives.
            bertsNotifications.OnInAppNotification += json => pushed.Add(json.GetString("type"));
            var bertsButton = OnlineFriendsButton();
            // Anna's game runs beside it, her button joined to her own connection and requests manager.
            var annasNotifications = Connect(anna);
            // A second requests manager, bound to the second connection, instead of the global
            // one.
            var annasRequests = GameRequestsManager.InstanceForTesting(annasNotifications, settings, world.RestApi);
            var annasButton = OnlineFriendsButton();
            // The button is inactive while its dependencies are replaced with the second user's
            // objects, then activated again.
            annasButton.gameObject.SetActive(false);
            annasButton.SetDependencies(annasButton.GetComponent<OnlineFriendsView>(), UnityEngine.Object.Instantiate, annasNotifications, annasRequests, AvatarClient.Instance);
            annasButton.gameObject.SetActive(true);

            // The last Connect signed in the second user, so the request goes from that user to
            // the receiver.
            SendFriendRequest(bert);
            Assert.True(ServerWorld.Pump(() => pushed.Contains("friend_request_created")));

            // Switches to the receiver to list and answer the pending request.
            SignIn(bert);
            JSONArray requests = null;
            world.RestApi.GetFriendRequests((array, e) => requests = array);
            Assert.True(ServerWorld.Pump(() => requests != null));
            // Single also checks that exactly one request is pending.
            var request = requests.Single().Obj;
            Assert.Equal(anna.Username, request.GetObject("issuer").GetString("username"));

            FriendRequestsViewController.RespondToFriendRequest(new Model.FriendRequest((ulong)request.GetNumber("id"), anna.Username, anna.Id), true);
            // Waits both for the receiver to be told the request is gone and for the issuer's
            // manager to list a friend who is present.
            Assert.True(ServerWorld.Pump(() => pushed.Contains("friend_request_deleted") && annasRequests.PresentFriends.Count > 0));
            // An extra pause, so a duplicate friend entry arriving late would make the Single
            // checks below fail.
            ServerWorld.Pump(() => false, 0.3);
            Assert.Equal(anna.Id, GameRequestsManager.Instance.PresentFriends.Single().UserId);
            Assert.Equal(bert.Id, annasRequests.PresentFriends.Single().UserId);
            Assert.Equal("1 friend online", bertsButton.GetComponent<OnlineFriendsView>().Label.text);

            JSONArray friends = null;
            world.RestApi.GetFriends((array, e) => friends = array);
            Assert.True(ServerWorld.Pump(() => friends != null));
            // GetNumber returns a double, and a whole-number double prints as plain digits,
            // matching the string id.
            Assert.Equal(anna.Id, friends.Single().Obj.GetNumber("id").ToString());
            // Connections are closed so they do not stay open into the next test.
            bertsNotifications.Disconnect();
            annasNotifications.Disconnect();
        }

        [Fact]
        public void FriendRequestsLoadedAtStartAreAnnouncedWhenTheLastListedIsTheUsersOwn()
        {
            var anna = CreateUser("annapas2");
            var bert = CreateUser("bertpas2");
            var carl = CreateUser("carlpas2");
            // The second user ends up with one request received from the first user and one sent
            // to the third.
            SignIn(anna);
            SendFriendRequest(bert);
            SignIn(bert);
            SendFriendRequest(carl);

            var notifications = Connect(bert);
            var requests = GameRequestsManager.InstanceForTesting(notifications, settings, world.RestApi);
            List<Model.FriendRequest> announced = null;
            requests.OnFriendRequestsChanged += list => announced = list.ToList();
            // Start is called directly to make the manager load the requests.
            requests.Start();

            Assert.True(ServerWorld.Pump(() => announced != null));
            // Only the request received from the issuer is announced, not the one the user sent.
            Assert.Equal(anna.Username, announced.Single().Username);
            notifications.Disconnect();
        }

        [Fact]
        public void FailedDeviceRegistrationIsReportedOnceAndAsAFailure()
        {
            // The server knows no such token, so the registration is rejected.
            world.RestApi.StartUsingAccessToken("no-such-token");
            var reports = new List<string>();
            var updater = RegistrationIdUpdater.GetInstanceForTest(world.RestApi, settings, () => "device-1", null, NotificationHandler.Instance);
            // The update runs as a coroutine and reports each result through reports.Add.
            new GameObject("Registration runner").AddComponent<CoroutineRunner>().StartCoroutine(updater.Update(true, reports.Add));

            Assert.True(ServerWorld.Pump(() => reports.Count > 0));
            // Waits a little longer, so a second report would be caught.
            ServerWorld.Pump(() => false, 0.3);
            // Exactly one report, and it is not null, which marks it as a failure.
            Assert.NotNull(reports.Single());
        }

        [Fact]
        public void LobbyServersFromAnAddressWithoutItsSchemeEndInAnError()
        {
            // An empty list of lobby servers makes the locator ask the server for them.
            settings.LobbyServers = new List<Settings.LobbyServer>();
            var runner = new GameObject("Locator runner").AddComponent<CoroutineRunner>();
            var locator = LobbyServerLocator.GetInstanceForTesting(world.RestApi, () => new LobbyServerBenchmark(), () => DateTime.Now, settings, runner.StartCoroutine);
            string error = null;
            world.RestApi.BaseAddressProd = world.Server.RestBaseAddress.Substring("http://".Length);
            try
            {
                locator.GetBestServers(servers => error = "servers", e => error = e, null);
                Assert.True(ServerWorld.Pump(() => error != null, 2));
            }
            finally
            {
                // Restored in finally, because every later test shares this RestApi.
                world.RestApi.BaseAddressProd = world.Server.RestBaseAddress;
            }
            Assert.Equal(Messages.ConnectionError, error);
        }

        [Fact]
        public void CertificateCheckRefusesAnUntrustedCertificateAndAnotherHostsName()
        {
            // A self-signed localhost certificate, valid from a day ago to a day ahead, that no
            // trusted root issued.
            using (var rsa = RSA.Create(2048))
            using (var untrusted = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                       .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
            {
                var chain = new X509Chain();
                // Revocation checks are off, so the chain result depends only on trust.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // The untrusted certificate's chain does not build, and the validator refuses it
                // when given chain errors.
                Assert.False(chain.Build(untrusted));
                Assert.False(CarGameServer.ValidateRemoteCertificate(null, untrusted, chain, SslPolicyErrors.RemoteCertificateChainErrors));
            }
            var serverChain = new X509Chain();
            serverChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // The server's certificate builds a chain here, yet a name mismatch is refused, and it
            // is accepted only when no policy error is reported.
            Assert.True(serverChain.Build(world.Server.Certificate));
            Assert.False(CarGameServer.ValidateRemoteCertificate(null, world.Server.Certificate, serverChain, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.True(CarGameServer.ValidateRemoteCertificate(null, world.Server.Certificate, serverChain, SslPolicyErrors.None));
        }

        [Fact]
        public void QuickPlaySessionFindsTheLobbyAndIsClosedAfterTheCountdown()
        {
            SignIn(CreateUser("racerpw1"));
            settings.CarName = "Tierra";
            settings.CarSkin = "Blue";
            var runner = new GameObject("Lobby runner").AddComponent<CoroutineRunner>();
            string level = null;
            var countdown = new List<int>();
            bool closed = false;
            // The session creates its lobby through the registered prefab and runs its coroutines
            // on the runner.
            var session = new LobbySession((host, port) => Lobby.CreateLobbyFromPrefab(host, port, Resources.Load<GameObject>("LobbyServerPrefab")), runner);
            session.OnConnectedReceived += (lobbyKey, levelDescription) => level = levelDescription.Id;
            session.OnCountdownReceived += countdown.Add;
            session.OnLobbyClosedReceived += () => closed = true;

            session.StartConnectingToLobby();

            // Up to 15 seconds to connect, count down and have the lobby closed.
            Assert.True(ServerWorld.Pump(() => closed, 15));
            Assert.Contains(level, world.Server.Options.Levels);
            // With a one-second countdown, the last tick received is 1.
            Assert.Equal(1, countdown.Last());
            // Finding the lobby stored the server it used in settings: a single entry for
            // localhost.
            Assert.Equal("localhost", settings.LobbyServers.Single().Hostname);
            session.DisconnectAndDestroy();
        }
    }
}
