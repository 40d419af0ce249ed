// The start: plays the Unity player's part. It points the scene's server addresses at the stand-in server, sets the
// data folder and the build's debug and beta flags, registers the builders of the scenes and prefabs, runs the game's
// start-up steps, loads Menus and runs the frame loop in real time, with the terminal standing in for the phone's
// screen and touch.
using System;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Threading;
using CarGame.Fmod;
using CarGame.Network;
using CarGame.Settings;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CarGame.Host
{
    public sealed class HostOptions
    {
        public const string Usage = "Options: --rest URL (the REST API's base address, default http://127.0.0.1:8000/api/v1/)\n" +
                                    "  --avatars HOST:PORT (the avatar server, default 127.0.0.1:8002)  --data FOLDER (PlayerPrefs and logs, default ./host-data)\n" +
                                    "  --debug-build (Debug.isDebugBuild: Settings has a Debug button)  --beta-build (BitAnalytics.IsBetaBuild: the beta parts)\n" +
                                    "  --log (the game's log on the terminal instead of FOLDER/log.txt)";

        /// <summary>The scene's value of RestApi.BaseAddressProd.</summary>
        public string RestBaseAddress = "http://127.0.0.1:8000/api/v1/";
        public string AvatarHost = "127.0.0.1:8002";
        public string DataPath = "host-data";
        public bool DebugBuild;
        public bool BetaBuild;
        public bool LogToTerminal;

        public static HostOptions Parse(string[] args)
        {
            var options = new HostOptions();
            for (int i = 0; i < args.Length; i++)
            {
                Func<string> value = () =>
                {
                    if (++i >= args.Length) throw new ArgumentException("Missing value for " + args[i - 1]);
                    return args[i];
                };
                switch (args[i])
                {
                    case "--rest": options.RestBaseAddress = value(); break;
                    case "--avatars": options.AvatarHost = value(); break;
                    case "--data": options.DataPath = value(); break;
                    case "--debug-build": options.DebugBuild = true; break;
                    case "--beta-build": options.BetaBuild = true; break;
                    case "--log": options.LogToTerminal = true; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            return options;
        }
    }

    public static class Player
    {
        /// <summary>The frame length the loop aims at, as a phone's 60 Hz screen.</summary>
        private const float FrameTime = 1f / 60;

        /// <summary>Sets the player up and starts loading Menus; the frame loop then runs the game.</summary>
        public static void Start(HostOptions options)
        {
            Application.persistentDataPath = Path.GetFullPath(options.DataPath);
            Debug.isDebugBuild = options.DebugBuild;
            BitAnalytics.IsBetaBuild = options.BetaBuild;
            AvatarClient.AvatarServerProtocol = "http";
            AvatarClient.AvatarServerProd = options.AvatarHost;
            Prefabs.Register();
            SceneManager.RegisterScene(SceneNames.MainMenu, () => MenusScene.Build(options));
            SceneManager.RegisterScene(SceneNames.Game, GameScene.Build);

            OldSettingsImporter.ImportSettings();
            // The FMOD plug-in's start: the settings for the game applied to its low-level system.
            FmodCarGameInitializer.ApplySettingsForCarGame(new FMOD.System());
            SceneManager.LoadSceneAsync(SceneNames.MainMenu);
        }

        /// <summary>Steps frames in real time until the screen's user quits.</summary>
        public static void Run(TerminalScreen screen)
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!screen.QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                FrameLoop.Step((float)Math.Min(now - last, 0.1));
                last = now;
                screen.Update();
                var rest = FrameTime - (clock.Elapsed.TotalSeconds - now);
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            HostOptions options;
            try
            {
                options = HostOptions.Parse(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(HostOptions.Usage);
                return 2;
            }
            var terminal = Console.Out;
            if (!options.LogToTerminal)
            {
                Directory.CreateDirectory(options.DataPath);
                var log = new StreamWriter(Path.Combine(options.DataPath, "log.txt"), true) { AutoFlush = true };
                Console.SetError(log);
            }
            var screen = new TerminalScreen(terminal);
            screen.StartReading(Console.In);
            Player.Start(options);
            Player.Run(screen);
            return 0;
        }
    }
}
