/*
 * Drives the whole game, started through Player.Start, against a local server. Commands queued on
 * a TerminalScreen, such as "reach finish", are handled as Pump steps the screen. xUnit builds a
 * new instance for every test, so each race gets its own server, data folder and signed-in game,
 * and Dispose tears them down.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CarGame.Car;
using CarGame.GameServer;
using CarGame.Host;
using CarGame.Level;
using CarGame.ViewControllers;
using UnityEngine;
using Xunit;

namespace CarGame.Tests
{
    /// <summary>Races as the start runs them: the stand-in server (its lobby on port 443), the start and its terminal screen.</summary>
    public class RaceFlowTests : IDisposable
    {
        private readonly string dataPath = Path.Combine(Path.GetTempPath(), "CarGameTests", Guid.NewGuid().ToString("N"));
        private readonly Server server;
        /// <summary>
        /// The screen's output is discarded. Commands queued with Enqueue are handled in its
        /// Update, which only Pump calls.
        /// </summary>
        private readonly TerminalScreen screen = new TerminalScreen(TextWriter.Null);
        private readonly Settings.Settings settings = new Settings.Settings();

        public RaceFlowTests()
        {
            Run.New(dataPath);
            // No start delay and a one-second countdown keep races short.
            server = new Server(new ServerOptions
            {
                RestPort = 0, IanPort = 0, AvatarPort = 0, CountdownSeconds = 1, StartDelaySeconds = 0,
                DataDirectory = Path.Combine(dataPath, "server"), Log = TextWriter.Null
            });
            server.Start();
            // The game is pointed at the server's REST and avatar addresses and shares the test's
            // data folder.
            Player.Start(new HostOptions { RestBaseAddress = server.RestBaseAddress, AvatarHost = server.AvatarHost, DataPath = dataPath });
            // The game is ready once the menu exists and the access token in settings is
            // non-empty, which means it has signed in.
            Assert.True(Pump(() => FindObjectOfType<MenuViewController>() != null && settings.AccessToken != ""));
        }

        /// <summary>Steps frames of 20 ms, with the screen, until the condition holds; the network runs in real time.</summary>
        private bool Pump(Func<bool> condition, double seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < until)
            {
                FrameLoop.Step(0.02f);
                screen.Update();
                // Sleeps 1 ms between frames to give network threads time.
                Thread.Sleep(1);
            }
            return condition();
        }

        /// <summary>
        /// Lets the tests call FindObjectOfType without naming UnityEngine.Object.
        /// </summary>
        private static T FindObjectOfType<T>() where T : UnityEngine.Object
        {
            return UnityEngine.Object.FindObjectOfType<T>();
        }

        private static CarControl LocalCar()
        {
            var car = GameObject.FindGameObjectWithTag("LocalCar");
            // Null until an object tagged LocalCar exists; CarControl can sit on a child of it.
            return car == null ? null : car.GetComponentInChildren<CarControl>();
        }

        [Fact]
        public void PracticeRaceReachesTheFinishAndShowsTheRaceTime()
        {
            LevelLoader.LoadLevel(Model.LevelDescriptionRepository.Instance.GetAllDescriptions().First());
            // More than one second of race time means the race is under way.
            Assert.True(Pump(() => LocalCar() != null && LocalCar().ElapsedRaceTime > 1));

            screen.Enqueue("reach finish");

            var end = FindObjectOfType<GameViewController>().PracticeEndOfGame;
            Assert.True(Pump(() => end.gameObject.activeInHierarchy));
            // The race time reads minutes:seconds.hundredths and must be under ten seconds, for
            // example 0:04.37.
            Assert.Matches(@"^0:0\d\.\d\d$", end.PlayerResultSprite.RaceTimeText.text);
        }

        [Fact]
        public void ReturnFromARaceToTheQuickMenuLandsInTheQuickPlaySearch()
        {
            LevelLoader.LoadLevel(Model.LevelDescriptionRepository.Instance.GetAllDescriptions().First());
            Assert.True(Pump(() => FindObjectOfType<GameViewController>() != null));

            // As the results' Rematch does after a quick-play race.
            LevelLoader.GotoQuickMenu();

            Assert.True(Pump(() => FindObjectOfType<LobbyViewController>() != null));
            // The quick menu opens on the quick-play search with the main panel hidden.
            Assert.False(FindObjectOfType<MenuViewController>().MainPanel.activeInHierarchy);
        }

        [Fact]
        public void DroppedLobbyConnectionDuringARaceReconnectsAndTheRaceGoesOn()
        {
            // Quick play finds a lobby and starts a multiplayer race.
            FindObjectOfType<MenuViewController>().GoToQuickPlay();
            Assert.True(Pump(() => LocalCar() != null && LocalCar().ElapsedRaceTime > 1));

            // The server reports how many lobby connections it dropped, and there must be exactly
            // one for this user.
            Assert.Equal(1, server.DropLobbyConnection(settings.Username));
            screen.Enqueue("reach finish");

            var end = FindObjectOfType<GameViewController>().MultiplayerEndOfGame;
            Assert.True(Pump(() => end.gameObject.activeInHierarchy));
            // The player finished in first position.
            Assert.Equal(1, end.Trophy.PlayerPosition);
            // Next within the ceremony's first second skips it: the trophy goes.
            end.Trophy.OnNextButton();
            // The trophy must be hidden within two seconds.
            Assert.True(Pump(() => !end.Trophy.Trophy.gameObject.activeSelf, 2));
        }

        public void Dispose()
        {
            // The frame loop is reset before the server stops. An IOException while deleting the
            // data folder is ignored.
            FrameLoop.Reset();
            server.Dispose();
            try { Directory.Delete(dataPath, true); } catch (IOException) { }
        }
    }
}
