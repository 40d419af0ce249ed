// Part of the start: the Game scene, made in code. It holds what the race code looks up: the main camera with its
// CameraController, the vignette camera, the wheel sprites and robot avatars, the root canvas with the race's UI
// (player indicator, race progress, HUD, countdown, airborne bonus, network indicator, score board, the practice
// and multiplayer end screens, the toasts) and the GameViewController. LevelLoader adds the level after the scene has
// loaded, and the GameViewController the cars.
using System;
using System.Linq;
using CarGame.Camera;
using CarGame.Car;
using CarGame.Graphics;
using CarGame.Model;
using CarGame.UI;
using CarGame.ViewControllers;
using CarGame.Views;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CarGame.Host
{
    /// <summary>
    /// Every object is built in one pass of Build and nothing is cached in the class, so the race
    /// code reaches these objects only through the references set here, the tags and the names.
    /// </summary>
    public static class GameScene
    {
        /// <summary>
        /// Cameras and sprite containers come first, then the canvas and its UI, then the
        /// GameViewController. It comes last because every screen handed to it must already exist
        /// when its fields are assigned.
        /// </summary>
        public static void Build()
        {
            var mainCamera = new GameObject("Main Camera");
            // The "MainCamera" tag is the one Unity's Camera.main looks up, so code can reach this
            // camera without holding a reference.
            mainCamera.tag = "MainCamera";
            mainCamera.AddComponent<UnityEngine.Camera>().orthographic = true;
            var cameraController = mainCamera.AddComponent<CameraController>();
            // Passing false to SetParent keeps the new object's local transform as created, so the
            // microphone sits at the camera's origin and moves with it.
            cameraController.Microphone = new GameObject("Microphone");
            cameraController.Microphone.transform.SetParent(mainCamera.transform, false);

            // GameViewController turns it on only to render the screenshot behind the end screen.
            var vignetteCamera = new GameObject("Vignette Camera");
            // The object is inactive before its Camera component is added, so that camera never
            // renders a frame alongside the main one until it is switched on.
            vignetteCamera.SetActive(false);
            var vignette = vignetteCamera.AddComponent<UnityEngine.Camera>();
            vignette.orthographic = true;

            // Each wheel description gives a front and a rear sprite name, and Distinct drops
            // repeats. For example, wheels naming ("a","a") and ("a","b") yield just the sprites a
            // and b.
            new GameObject("WheelContainer").AddComponent<WheelContainer>().Wheels = WheelDescriptionRepository.Instance.GetAllDescriptions()
                .SelectMany(wheel => new[] { wheel.FrontWheelSprite, wheel.RearWheelSprite }).Distinct().Select(GamePrefabs.NamedSprite).ToArray();
            // Range(1, 4) yields 1 to 4, so the array holds robot_avatar_1 to robot_avatar_4, with
            // avatar 1 at index 0.
            new GameObject("AvatarContainer").AddComponent<AvatarContainer>().Avatars =
                Enumerable.Range(1, 4).Select(i => GamePrefabs.NamedSprite("robot_avatar_" + i)).ToArray();

            // A null parent makes the canvas a root object; everything below hangs off its
            // transform.
            var canvas = SceneKit.Ui("RootCanvas", null);
            canvas.tag = "RootCanvas";
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<CanvasGroup>();
            // UI layout is scaled against a 1280×720 reference size.
            canvas.AddComponent<CanvasScaler>().referenceResolution = new Vector2(1280, 720);
            canvas.AddComponent<CanvasSizer>();
            var ui = canvas.transform;

            // Children are added in this order, and in a Unity UI canvas later siblings draw over
            // earlier ones, so the end screens and toasts lie above the HUD, countdown and labels.
            SceneKit.Ui("PlayerIndicator", ui).AddComponent<PlayerIndicator>();
            SceneKit.Add<RaceProgress>("RaceProgress", ui);
            var hud = Hud(ui);
            var countdown = SceneKit.Add<CountdownViewController>("Countdown", ui);
            var airborneBonus = SceneKit.Ui("AirborneBonus", ui).AddComponent<AirborneBonus>();
            // The bonus label is a child of the AirborneBonus object and starts with empty text.
            GamePrefabs.Tmp("BonusLabel", airborneBonus.transform, "", false);
            NetworkIndicator(ui);
            // Unlike the next label, this one starts empty and gets its text only from the
            // controller it is handed to.
            var raceTimeoutLabel = GamePrefabs.Tmp("RaceTimeoutCountdownLabel", ui);
            var raceAlreadyFinishedLabel = GamePrefabs.Tmp("RaceAlreadyFinishedLabel", ui, "The race has already finished");
            var scoreBoard = SceneKit.Ui("ScoreBoard", ui).AddComponent<ScoreBoardViewController>();
            // The row prefab is looked up by name from Resources rather than built here.
            scoreBoard.PlayerResultsPrefab = Resources.Load<GameObject>("PlayerResultsPrefab");
            var practiceEndOfGame = PracticeEndOfGame(ui);
            var multiplayerEndOfGame = MultiplayerEndOfGame(ui);
            // With no menu in this scene, an invitation accepted from a toast during the race goes through LevelLoader.
            var toasts = MenuPrefabs.Filled(SceneKit.Ui("ToastPresenter", ui).AddComponent<ToastPresenter>());
            // The accept-invite busy indicator gets a "Please wait…" label and starts hidden.
            MenuPrefabs.Busy(toasts.FriendInviteAcceptActivityIndicator);
            MenusScene.Toast(ui);

            // A root object outside the canvas, created only after every screen it is about to be
            // given.
            var game = new GameObject("GameViewController").AddComponent<GameViewController>();
            game.GameHud = hud;
            game.Countdown = countdown;
            game.ScoreBoard = scoreBoard;
            game.PracticeEndOfGame = practiceEndOfGame;
            game.MultiplayerEndOfGame = multiplayerEndOfGame;
            game.VignetteCamera = vignette;
            game.RaceTimeoutCountdownLabel = raceTimeoutLabel;
            game.RaceAlreadyFinishedLabel = raceAlreadyFinishedLabel;
            // Fill runs after the eight explicit assignments, so it only supplies whatever the
            // controller still lacks and leaves these references in place.
            SceneKit.Fill(game);
        }

        /// <summary>
        /// The phone's pedals were touch-and-hold: here each is a toggle, on while held. Both powerup buttons use the
        /// stored powerup; the back button also answers the phone's back key.
        /// </summary>
        private static GameHud Hud(Transform ui)
        {
            // All HUD controls are children of the GameHud object, so hiding it hides the whole
            // control set.
            var hud = SceneKit.Ui("GameHud", ui).AddComponent<GameHud>();
            var t = hud.transform;
            hud.BackButton = SceneKit.Button("BackButton", t, "Back", hud.OnBackTapped);
            hud.BackButton.gameObject.AddComponent<AndroidBackButtonTrigger>();
            var towTruck = SceneKit.Button("TowTruckButton", t, "Tow Truck", hud.OnTowTruckTapped);
            // The blinker sits on the tow-truck button and is given that same button as its
            // target.
            hud.TowTruckButtonBlinker = towTruck.gameObject.AddComponent<TowTruckButtonBlinker>();
            hud.TowTruckButtonBlinker.TowTruckButton = towTruck;
            hud.NitroButton = SceneKit.Button("NitroButton", t, "Nitro", hud.OnPowerupTapped);
            hud.RocketButton = SceneKit.Button("RocketButton", t, "Rocket", hud.OnPowerupTapped);
            // The callback receives the toggle's new state, and each change calls exactly one of
            // the pair: true calls Pressed, false calls Released. A press is therefore always
            // followed by a release before the next press.
            SceneKit.Toggle("Brake", t, "Brake", held =>
            {
                if (held) hud.OnBrakePressed();
                else hud.OnBrakeReleased();
            });
            SceneKit.Toggle("Accelerate", t, "Accelerate", held =>
            {
                if (held) hud.OnAcceleratePressed();
                else hud.OnAccelerateReleased();
            });
            return hud;
        }

        private static void NetworkIndicator(Transform ui)
        {
            // NoNetworkIndicator is already set when Add returns, since the next line uses it at
            // once.
            var indicator = SceneKit.Add<NetworkIndicatorView>("NetworkIndicator", ui);
            // The indicator is hidden at start, and its label is placed inside it, so the text
            // shows and hides with it.
            indicator.NoNetworkIndicator.SetActive(false);
            SceneKit.Text("Label", indicator.NoNetworkIndicator.transform, "No network");
            // The controller goes on the same object only after the view is fully built.
            indicator.gameObject.AddComponent<NetworkIndicatorViewController>();
        }

        private static PracticeEndOfGameViewController PracticeEndOfGame(Transform ui)
        {
            // The screen is created inactive, so it stays hidden through the race until it is
            // activated.
            var end = SceneKit.FullScreen(SceneKit.Ui("PracticeEndOfGame", ui, false)).AddComponent<PracticeEndOfGameViewController>();
            var t = end.transform;
            end.OutOfFuelOverlay = Resources.Load<GameObject>("OutOfFuelOverlayPrefab");
            end.LevelName = GamePrefabs.Tmp("LevelName", t);
            end.PlayerResultSprite = GamePrefabs.PlayerResultRow("PlayerResultSprite", t);
            // Home is also pressed by the device back key; Rematch has no such trigger.
            SceneKit.Button("HomeButton", t, "Home", end.OnHomeTapped).gameObject.AddComponent<AndroidBackButtonTrigger>();
            SceneKit.Button("RematchButton", t, "Rematch", end.OnRematchTapped);
            return end;
        }

        /// <summary>The trophy and then the race results, each off until the end screen shows it.</summary>
        private static MultiplayerEndOfGameViewController MultiplayerEndOfGame(Transform ui)
        {
            // The screen is inactive, and the trophy and race-result panels inside it are created
            // inactive too.
            var end = SceneKit.FullScreen(SceneKit.Ui("MultiplayerEndOfGame", ui, false)).AddComponent<MultiplayerEndOfGameViewController>();
            end.RatingDialogPrefab = Resources.Load<GameObject>("RatingDialogPrefab");
            end.Trophy = Trophy(end.transform);
            end.RaceResult = RaceResult(end.transform);
            return end;
        }

        private static RectTransform Group(string name, Transform parent)
        {
            // The cast succeeds only if SceneKit.Ui gives its object a RectTransform, and every
            // Group caller relies on that.
            return (RectTransform)SceneKit.Ui(name, parent).transform;
        }

        private static MultiplayerTrophyViewController Trophy(Transform parent)
        {
            var trophy = SceneKit.Ui("Trophy", parent, false).AddComponent<MultiplayerTrophyViewController>();
            var t = trophy.transform;
            // Range(0, 5) gives trophy_0 to trophy_4, five sprites, and each sprite's index equals
            // the number in its name.
            trophy.Trophies = Enumerable.Range(0, 5).Select(position => GamePrefabs.NamedSprite("trophy_" + position)).ToArray();
            trophy.Trophy = Group("TrophyGroup", t);
            trophy.TrophyImage = SceneKit.Ui("TrophyImage", trophy.Trophy).AddComponent<Image>();
            trophy.PositionText = GamePrefabs.Tmp("PositionText", trophy.Trophy);
            trophy.PositionXPGroup = Group("PositionXPGroup", t);
            trophy.PositionXPText = GamePrefabs.Tmp("PositionXPText", trophy.PositionXPGroup);
            trophy.BonusXPGroup = Group("BonusXPGroup", t);
            trophy.BonusXPText = GamePrefabs.Tmp("BonusXPText", trophy.BonusXPGroup);
            // The field holds a GameObject, so the text component's object is stored rather than
            // the component.
            trophy.MaxLevelReachedText = SceneKit.Text("MaxLevelReachedText", t, "Max level reached").gameObject;
            trophy.LevelProgressGroup = Group("LevelProgressGroup", t);
            trophy.SumXPText = GamePrefabs.Tmp("SumXPText", trophy.LevelProgressGroup);
            // The progress bar is a nested group with its own Image, a sibling of the XP sum text
            // and the particles.
            trophy.LevelProgress = Group("LevelProgress", trophy.LevelProgressGroup);
            trophy.LevelProgress.gameObject.AddComponent<Image>();
            trophy.LevelProgressParticles = SceneKit.Ui("LevelProgressParticles", trophy.LevelProgressGroup).AddComponent<ParticleSystem>();
            trophy.LevelSign = Group("LevelSign", trophy.LevelProgressGroup);
            trophy.LevelText = SceneKit.Text("LevelText", trophy.LevelSign);
            trophy.LevelSignParticles = SceneKit.Ui("LevelSignParticles", trophy.LevelSign).AddComponent<ParticleSystem>();
            trophy.NextButton = SceneKit.Button("NextButton", t, "Next", trophy.OnNextButton);
            // The car prize starts inactive, and its wheel image and text sit inside it, so one
            // SetActive shows or hides all three.
            trophy.CarPrize = SceneKit.Ui("CarPrize", t, false);
            trophy.WheelPrizeImage = SceneKit.Ui("WheelPrizeImage", trophy.CarPrize.transform).AddComponent<Image>();
            trophy.CarPrizeText = GamePrefabs.Tmp("CarPrizeText", trophy.CarPrize.transform);
            trophy.CarPreviewPrefab = Resources.Load<GameObject>("CarPreviewPrefab");
            trophy.OutOfFuelOverlayPrefab = Resources.Load<GameObject>("OutOfFuelOverlayPrefab");
            // The four entries are ordered by finishing place, with first place at index 0 and
            // fourth at index 3.
            trophy.Fanfares = new[]
            {
                "event:/In Game/Fanfare First Place", "event:/In Game/Fanfare Second Place",
                "event:/In Game/Fanfare Third Place", "event:/In Game/Fanfare Fourth Place"
            };
            trophy.IncreaseXPSound = "event:/In Game/Increase XP";
            trophy.LevelUpSound = "event:/In Game/Level Up";
            trophy.NewCarAwardSound = "event:/In Game/New Car Award";
            return trophy;
        }

        /// <summary>The chat button's Button opens the chat; the share button and thumbnail show only after a recorded race.</summary>
        private static MultiplayerRaceResultViewController RaceResult(Transform parent)
        {
            // The panel is inactive, like the trophy, until the end screen turns it on.
            var result = SceneKit.Ui("RaceResult", parent, false).AddComponent<MultiplayerRaceResultViewController>();
            var t = result.transform;
            result.PlayerResultSpritePrefab = Resources.Load<GameObject>("PlayerResultSpritePrefab");
            result.ChatPanelPrefab = Resources.Load<GameObject>("ChatPanelPrefab");
            result.ResultsPanel = Group("ResultsPanel", t);
            result.LeaderboardViewController = Leaderboard(t);
            SceneKit.Button("HomeButton", t, "Home", result.HomeTapped).gameObject.AddComponent<AndroidBackButtonTrigger>();
            SceneKit.Button("RematchButton", t, "Rematch", result.RematchTapped);
            var chat = SceneKit.Button("ChatButton", t, "Chat", result.ChatTapped);
            result.ChatButton = chat.gameObject.AddComponent<ChatButton>();
            // The badge starts inactive, and its label lives inside it, so the label is hidden
            // whenever the badge is.
            result.ChatButton.Badge = SceneKit.Ui("Badge", chat.transform, false);
            result.ChatButton.BadgeLabel = SceneKit.Text("BadgeLabel", result.ChatButton.Badge.transform);
            // The container starts inactive, and the thumbnail and the share button inside it
            // appear together when it is activated.
            result.ReplayButtonContainer = SceneKit.Ui("ReplayButtonContainer", t, false);
            result.VideoRecordingThumbnail = SceneKit.Ui("VideoRecordingThumbnail", result.ReplayButtonContainer.transform).AddComponent<ImageWithSeparateAlpha>();
            SceneKit.Button("ShareReplayButton", result.ReplayButtonContainer.transform, "Share Replay", result.ShareReplayTapped);
            // The warning text is stored as a GameObject and hidden right away.
            result.ReplayFpsTooLowWarning = SceneKit.Text("ReplayFpsTooLowWarning", t, "Replays are off: the frame rate was too low").gameObject;
            result.ReplayFpsTooLowWarning.SetActive(false);
            return result;
        }

        /// <summary>
        /// A leaderboard (the level just raced, or the one chosen in the menu): each tab highlights itself on the view, then
        /// goes to its controller's handler, which while a request is pending highlights the stored tab again.
        /// </summary>
        internal static LeaderboardViewController Leaderboard(Transform parent)
        {
            var view = SceneKit.Ui("Leaderboard", parent).AddComponent<LeaderboardView>();
            var controller = view.gameObject.AddComponent<LeaderboardViewController>();
            // The helper creates the button with the view's highlight as its click handler, then
            // appends the controller's handler with AddListener. That ordering produces the
            // highlight-then-handler sequence on every tap.
            Func<string, string, UnityAction, UnityAction, Button> tab = (name, label, highlight, tapped) =>
            {
                var button = SceneKit.Button(name, view.transform, label, highlight);
                button.onClick.AddListener(tapped);
                return button;
            };
            view.AllTimeButton = tab("AllTimeButton", "All Time", view.HighlightAllTimeButton, controller.OnAllTimeTapped);
            view.WeeklyButton = tab("WeeklyButton", "Weekly", view.HighlightWeeklyButton, controller.OnWeeklyTapped);
            view.FriendsButton = tab("FriendsButton", "Friends", view.HighlightFriendsButton, controller.OnFriendsTapped);
            // Fill runs after the three tab buttons are assigned, so it supplies only the view's
            // remaining fields. The controller is returned rather than the view because callers
            // store the controller.
            SceneKit.Fill(view);
            return controller;
        }
    }
}
