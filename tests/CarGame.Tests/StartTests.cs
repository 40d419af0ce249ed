/*
 * Starts a real Server in-process and a Player client against it, then drives the client's UI
 * through a TerminalScreen. ServerWorld.Pump repeats a check until it returns true. Each test
 * instance gets its own temporary data directory, set up in the constructor. Dispose resets
 * FrameLoop, disposes the server and removes that directory, because this class does not derive
 * from EngineTest.
 */
using System;
using System.IO;
using CarGame.GameServer;
using CarGame.Host;
using CarGame.ViewControllers;
using UnityEngine;
using Xunit;

namespace CarGame.Tests
{
    public class StartTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the Guid gives each test a separate
        /// directory and separate stored settings.
        /// </summary>
        private readonly string dataPath = Path.Combine(Path.GetTempPath(), "CarGameTests", Guid.NewGuid().ToString("N"));
        private readonly Server server;

        public StartTests()
        {
            Run.New(dataPath);
            server = new Server(new ServerOptions
            {
                RestPort = 0, IanPort = 0, AvatarPort = 0, LobbyPort = 0, DataDirectory = Path.Combine(dataPath, "server"), Log = TextWriter.Null
            });
            server.Start();
        }

        [Fact]
        public void FirstStartSignsUpAndShowsTheMainMenu()
        {
            Player.Start(new HostOptions { RestBaseAddress = server.RestBaseAddress, AvatarHost = server.AvatarHost, DataPath = dataPath });
            var settings = new Settings.Settings();
            var screen = new TerminalScreen(TextWriter.Null);

            // Pump's result is asserted. The condition becomes true once the main menu panel is
            // showing and sign-up has stored an access token.
            Assert.True(ServerWorld.Pump(() =>
            {
                screen.Update();
                var menu = UnityEngine.Object.FindObjectOfType<MenuViewController>();
                return menu != null && menu.MainPanel.activeInHierarchy && settings.AccessToken != "";
            }));

            var token = settings.AccessToken;
            // Under another data path the token reads as empty, and it returns unchanged when the
            // path is restored. This shows it is kept in the store for that path.
            Application.persistentDataPath = Path.Combine(dataPath, "elsewhere");
            Assert.Equal("", settings.AccessToken);
            Application.persistentDataPath = dataPath;
            Assert.Equal(token, settings.AccessToken);
            Assert.NotEqual("", settings.UserId);
            Assert.NotEqual("", settings.Username);
            Assert.Contains(screen.Elements, e => e.Value is UnityEngine.UI.Button);
        }

        [Fact]
        public void TapsDoNotReachWhatTheVersionChecksDialogCovers()
        {
            // As stored from the server's version info by an earlier start.
            new Settings.Settings().RequiredClientVersion = AppVersion.GetBuildNumber() + 1;
            // With the required version one build above this client, startup is expected to end at
            // the version check dialog.
            Player.Start(new HostOptions { RestBaseAddress = server.RestBaseAddress, AvatarHost = server.AvatarHost, DataPath = dataPath });
            var screen = new TerminalScreen(TextWriter.Null);
            Assert.True(ServerWorld.Pump(() =>
            {
                screen.Update();
                return UnityEngine.Object.FindObjectOfType<UI.ModalDialog>() != null;
            }));

            // Both taps are queued and then handled in a single Update.
            screen.Enqueue("tap SettingsButton");
            screen.Enqueue("tap PlayButton");
            screen.Update();
            var menu = UnityEngine.Object.FindObjectOfType<MenuViewController>();
            // The main panel is expected to stay active, and no Selectable is expected on screen.
            // The dialog covers the menu, so neither tap reaches the settings or play buttons.
            Assert.True(menu.MainPanel.activeSelf);
            Assert.DoesNotContain(screen.Elements, e => e.Value is UnityEngine.UI.Selectable);
        }

        public void Dispose()
        {
            FrameLoop.Reset();
            server.Dispose();
            // An IOException while deleting is ignored, so leftover files cannot fail a test that
            // already passed.
            try { Directory.Delete(dataPath, true); } catch (IOException) { }
        }
    }
}
