// Part of the start: the Menus scene, made in code. On the first load, the services the game keeps across scenes
// (ServerManager with RestApi and the IAN client, NotificationHandler); every load, the main camera, the avatar and
// wheel containers, the lobby server list's background fetcher and the root canvas holding MenuViewController, the
// main menu and every panel it switches between, the toast presenter and the toast template.
using CarGame.Graphics;
using CarGame.Network;
using CarGame.UI;
using CarGame.ViewControllers;
using CarGame.Views;
using UnityEngine;
using UnityEngine.UI;
using static CarGame.Host.MenuPrefabs;

namespace CarGame.Host
{
    /// <summary>
    /// Builds the Menus scene's objects and their wiring in code. Every member is static and the
    /// class has no fields, so no state is kept between calls and Build can run again each time
    /// Menus loads.
    /// </summary>
    public static class MenusScene
    {
        /// <summary>
        /// Works in one pass: persistent services if they are missing, then the scene-level
        /// objects, then the root canvas with its MenuViewController and the toast presenter, then
        /// one builder per menu field, and the toast template last. Each builder parents its panel
        /// under the root canvas and returns what the matching MenuViewController field holds.
        /// </summary>
        public static void Build(HostOptions options)
        {
            // Objects the game keeps with DontDestroyOnLoad exist already when Menus loads again. They are made first, so
            // that RestApi.Instance is set before the menu's components wake and read it.
            if (Object.FindObjectOfType<ServerManager>() == null) ServerManager(options);
            // The two checks are separate, so either service is made again when only the other one
            // survived the scene change.
            if (Object.FindObjectOfType<NotificationHandler>() == null) new GameObject("NotificationHandler").AddComponent<NotificationHandler>();

            var camera = new GameObject("Main Camera").AddComponent<UnityEngine.Camera>();
            // Unity's Camera.main returns the first enabled camera with this tag, so the tag is
            // what lets other code reach this camera that way.
            camera.tag = "MainCamera";
            camera.orthographic = true;
            new GameObject("AvatarContainer").AddComponent<AvatarContainer>().Avatars = Avatars();
            // Kept in a local because the wheels panel builder below is given this same container.
            var wheels = new GameObject("WheelContainer").AddComponent<WheelContainer>();
            wheels.Wheels = Wheels();
            SceneKit.Fill(new GameObject("LobbyServersBackgroundFetcher").AddComponent<LobbyServersBackgroundFetcher>());

            var canvas = SceneKit.Ui("Canvas", null);
            // The CanvasGroup added next sits above every panel, so its interactable and alpha
            // settings reach all of them unless a child group ignores parent groups.
            canvas.tag = "RootCanvas";
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<CanvasGroup>();
            canvas.AddComponent<CanvasScaler>().referenceResolution = new Vector2(1280, 720);
            canvas.AddComponent<CanvasSizer>();
            // If the canvas is active, Unity runs this controller's Awake inside AddComponent,
            // before any panel field below is set. Only its Start, which runs after Build returns
            // and before the first frame, sees every field filled in.
            var menu = canvas.AddComponent<MenuViewController>();
            var root = canvas.transform;

            // Made before the panels because the friend-request and invitation controllers in the
            // main panel are given this presenter. Its indicator is read only after Filled has run
            // on it.
            var toasts = Filled(SceneKit.Ui("ToastPresenter", root).AddComponent<ToastPresenter>());
            Busy(toasts.FriendInviteAcceptActivityIndicator);

            // Each builder adds its panel to the root canvas in this order. Unity draws later
            // siblings of a canvas over earlier ones, so a later panel covers an earlier one
            // wherever both are shown.
            menu.MainPanel = MainPanel(root, menu, toasts);
            menu.SelectGameModePanel = SelectGameModePanel(root, menu);
            menu.TutorialPanel = TutorialPanel(root, menu);
            menu.SelectLevelMenuPanel = SelectLevelMenuPanel(root, menu);
            menu.PracticeModeMenuPanel = PracticeModeMenuPanel(root, menu);
            menu.GaragePanel = GaragePanel(root, menu);
            // This is the WheelContainer made above, whose Wheels list comes from
            // MenuPrefabs.Wheels.
            menu.GarageWheelsPanel = GarageWheelsPanel(root, menu, wheels);
            // This builder and InputFormPanel return the controller rather than its GameObject,
            // matching what these two menu fields hold.
            menu.CarDetailsGaragePanel = CarDetailsGaragePanel(root, menu);
            menu.LeaderboardPanel = LeaderboardPanel(root, menu);
            menu.LevelAwardsPanel = LevelAwardsPanel(root, menu);
            menu.SettingsPanel = SettingsPanel(root, menu);
            menu.AccountPanel = AccountPanel(root, menu);
            menu.ChangeAvatarPanel = ChangeAvatarPanel(root, menu);
            menu.InputFormPanel = InputFormPanel(root, menu);
            menu.NotificationsSettingsPanel = NotificationsSettingsPanel(root, menu);
            menu.CreditsPanel = CreditsPanel(root, menu);
            menu.DebugPanel = DebugPanel(root, menu);
            menu.InterstitialAds = SceneKit.Ui("InterstitialAds", root, false);
            menu.InterstitialAds.AddComponent<InterstitialAdViewController>();
            // Resources.Load finds an asset by name in a Resources folder and gives null when
            // there is none. These prefabs are kept as assets on the menu and are not instantiated
            // here.
            menu.QuickPlayPanelPrefab = Resources.Load<GameObject>("QuickPlayPanelPrefab");
            menu.InviteFriendsPanelPrefab = Resources.Load<GameObject>("InviteFriendsPanelPrefab");
            // Built last so that the template is the root canvas's last child and is therefore
            // drawn over every panel.
            Toast(root);
        }

        /// <summary>ServerManager finds RestApi, Notifications and CarGameServer among its children.</summary>
        private static void ServerManager(HostOptions options)
        {
            var manager = new GameObject("ServerManager").AddComponent<ServerManager>();
            // BaseAddressProd is the only RestApi setting taken from HostOptions.
            var rest = new GameObject("RestApi").AddComponent<RestApi>();
            rest.BaseAddressProd = options.RestBaseAddress;
            // Passing false keeps the child's local position, rotation and scale as they are,
            // instead of changing them to preserve its world pose.
            rest.transform.SetParent(manager.transform, false);
            new GameObject("Notifications").AddComponent<Notifications>().transform.SetParent(manager.transform, false);
        }

        /// <summary>The template that Toast.ShowToast clones: found by name, so active, and waiting above the top edge.</summary>
        internal static void Toast(Transform root)
        {
            var toast = SceneKit.Ui("Toast", root).AddComponent<Toast>();
            var rect = (RectTransform)toast.transform;
            // Both anchors meet at the top centre of the root canvas.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1);
            rect.sizeDelta = new Vector2(600, 120);
            // With a 120-high rect and the default centre pivot, a y of 120 puts the toast's
            // centre 120 above the top edge. It then spans from 60 to 180 above that edge, so none
            // of it is on screen.
            rect.anchoredPosition = new Vector2(0, 120);
            // The button gets an empty label; ButtonText, made by Tmp under the button, is the
            // text that the Toast component holds.
            toast.Button = SceneKit.Button("Button", toast.transform, "");
            toast.ButtonText = Tmp("ButtonText", toast.Button.transform);
            SceneKit.Fill(toast);
        }

        private static GameObject MainPanel(Transform root, MenuViewController menu, ToastPresenter toasts)
        {
            // The main panel has no controller of its own. Its buttons call MenuViewController
            // navigation methods directly.
            var panel = SceneKit.Ui("MainPanel", root).transform;
            SceneKit.Text("Heading", panel, "Main menu");
            SceneKit.Button("PlayButton", panel, "Play", menu.GoToSelectGameModeOrTutorial);
            SceneKit.Button("GarageButton", panel, "Garage", () => menu.GoToGarage());
            SceneKit.Button("LeaderboardButton", panel, "Leaderboards", menu.GoToLeaderboard);
            SceneKit.Button("SettingsButton", panel, "Settings", menu.GoToSettings);
            // Hidden at first. It is stored on the menu, so the menu, not this builder, decides
            // when it appears.
            menu.DebugButton = SceneKit.Button("DebugButton", panel, "Debug", menu.GoToDebugMenu).gameObject;
            menu.DebugButton.SetActive(false);

            // The level-awards button is added under the indicator only after Filled has run on
            // it.
            var xp = Filled(Panel<ExperiencePointsIndicatorViewController>("ExperiencePointsIndicator", panel, "Level"));
            SceneKit.Button("LevelAwardsButton", xp.transform, "Level awards", menu.GoToLevelAwardsMenu);

            var fuel = Panel<FuelTankIndicatorViewController>("FuelTankIndicator", panel, null);
            // MainMenu is set before Filled and points to the panel that holds the indicator.
            fuel.MainMenu = panel.gameObject;
            Filled(fuel);
            Label(Control<Button>(fuel, "OnFuelProgressBarTapped"), "Fuel");

            var online = SceneKit.Ui("OnlineFriends", panel);
            // All of the view's fields are set by hand before the controller is added beside it.
            // The controller therefore finds a wired view even in its Awake, and the friends
            // button starts hidden.
            var onlineView = online.AddComponent<OnlineFriendsView>();
            var onlineButton = SceneKit.Button("OnlineFriendsButton", online.transform, "", menu.GoToInviteFriends);
            onlineButton.gameObject.SetActive(false);
            onlineView.OnlineFriendsButton = onlineButton.gameObject;
            onlineView.Label = SceneKit.Text("Label", onlineButton.transform);
            onlineView.AvatarContainer = (RectTransform)SceneKit.Ui("AvatarContainer", onlineButton.transform).transform;
            Filled(online.AddComponent<OnlineFriendsViewController>());

            var requests = Panel<FriendRequestsViewController>("FriendRequests", panel, null);
            requests.ToastPresenter = toasts;
            Filled(requests);
            // Take's result replaces ButtonImage, so Label and Into below work on the object Take
            // returned.
            requests.ButtonImage = Take(requests, "ButtonTapped", requests.ButtonImage);
            Label(requests.ButtonImage.GetComponent<Button>(), "Friend requests");
            Into(requests.ButtonImage.transform, requests.Badge, requests.BadgeText);

            var invitation = Panel<ReceivedInvitationViewController>("ReceivedInvitation", panel, null);
            invitation.ToastPresenter = toasts;
            Filled(invitation);
            // Gui is read only after Filled. The label goes in first, ahead of the avatar, the
            // name and the answer button.
            SceneKit.Text("Label", invitation.Gui.transform, "Race challenge from");
            Into(invitation.Gui.transform, invitation.AvatarImage, invitation.UsernameText, Label(Control<Button>(invitation, "ButtonTapped"), "Answer"));

            var beta = Filled(Panel<BetaViewController>("Beta", panel, null));
            // BetaView shares its object with BetaViewController. BetaButton is assigned before
            // Fill, while BetaLabel and Badge are read only after it.
            var betaView = beta.gameObject.AddComponent<BetaView>();
            betaView.BetaButton = Label(Control<Button>(beta, "BetaButtonTapped"), "Beta forum").gameObject;
            SceneKit.Fill(betaView);
            SceneKit.Text("Label", betaView.BetaLabel.transform, "Beta");
            Into(betaView.Badge.transform, betaView.BadgeLabel);
            // Shown by BetaViewController.Start in beta builds only.
            betaView.BetaButton.SetActive(false);
            betaView.BetaLabel.SetActive(false);
            betaView.Badge.SetActive(false);
            return panel.gameObject;
        }

        private static GameObject SelectGameModePanel(Transform root, MenuViewController menu)
        {
            // The overlay is the prefab asset from Resources, the same one the practice panel
            // loads.
            var c = Panel<SelectGameModeViewController>("SelectGameModePanel", root, "Choose a game", false);
            c.MenuViewController = menu;
            c.OutOfFuelOverlay = Resources.Load<GameObject>("OutOfFuelOverlayPrefab");
            Filled(c);
            // Back returns to the main menu, as it does for the tutorial, level-awards and
            // settings panels.
            Back(SceneKit.Button("BackButton", c.transform, "Back", menu.GoToHome));
            return c.gameObject;
        }

        private static GameObject TutorialPanel(Transform root, MenuViewController menu)
        {
            var c = Panel<TutorialViewController>("TutorialPanel", root, "Tutorial", false);
            c.MenuViewController = menu;
            // The three step panels are built as children first, so each controller field holds
            // its step's GameObject before Filled runs.
            c.AccelBrakePanel = TutorialStep<TutorialAccelBrakePanelController>("AccelBrakePanel", c.transform);
            c.RotatePanel = TutorialStep<TutorialRotatePanelController>("RotatePanel", c.transform);
            c.RescuePanel = TutorialStep<TutorialRescuePanelController>("RescuePanel", c.transform);
            Filled(c);
            // PrevButton, NextButton and FinishButton are read only after Filled.
            Label(c.PrevButton, "Previous");
            Label(c.NextButton, "Next");
            Label(c.FinishButton, "Finish");
            Back(SceneKit.Button("BackButton", c.transform, "Back", menu.GoToHome));
            return c.gameObject;
        }

        /// <summary>
        /// Each step gets a car made of a body image and two wheel transforms. Each wheel's Image
        /// sits on a child of its transform rather than on the transform itself.
        /// </summary>
        private static GameObject TutorialStep<T>(string name, Transform parent) where T : TutorialPanelController
        {
            var step = Panel<T>(name, parent, null, false);
            step.Car = SceneKit.Ui("Car", step.transform);
            SceneKit.Ui("Body", step.Car.transform).AddComponent<Image>();
            step.RearWheel = SceneKit.Ui("RearWheel", step.Car.transform).transform;
            step.FrontWheel = SceneKit.Ui("FrontWheel", step.Car.transform).transform;
            SceneKit.Ui("Image", step.RearWheel).AddComponent<Image>();
            SceneKit.Ui("Image", step.FrontWheel).AddComponent<Image>();
            Filled(step);
            // TowTruckButton is read only after Filled, so its label is added last.
            SceneKit.Text("Label", step.TowTruckButton.transform, "Tow truck");
            return step.gameObject;
        }

        private static GameObject SelectLevelMenuPanel(Transform root, MenuViewController menu)
        {
            var c = Filled(Panel<LevelMenuViewController>("SelectLevelMenuPanel", root, "Choose a level", false));
            // Back goes through the same method as the main menu's Play button.
            Back(SceneKit.Button("BackButton", c.transform, "Back", menu.GoToSelectGameModeOrTutorial));
            return c.gameObject;
        }

        private static GameObject PracticeModeMenuPanel(Transform root, MenuViewController menu)
        {
            var c = Panel<PracticeModeMenuViewController>("PracticeModeMenuPanel", root, "Practice", false);
            c.OutOfFuelOverlay = Resources.Load<GameObject>("OutOfFuelOverlayPrefab");
            Filled(c);
            // Back returns to level selection, not to the main menu.
            Back(SceneKit.Button("BackButton", c.transform, "Back", menu.GoToSelectLevelMenu));
            return c.gameObject;
        }

        private static GameObject GaragePanel(Transform root, MenuViewController menu)
        {
            var c = Panel<GarageViewController>("GaragePanel", root, "Garage", false);
            c.MenuViewController = menu;
            // CarMenu from MenuPrefabs builds its content under the panel before Filled runs.
            CarMenu(c.transform);
            Filled(c);
            // The garage, wheels, leaderboard and debug panels go back through their own
            // controllers' handlers rather than through a MenuViewController method.
            Back(Control<Button>(c, "OnBack"));
            return c.gameObject;
        }

        private static GameObject GarageWheelsPanel(Transform root, MenuViewController menu, WheelContainer wheels)
        {
            var c = Panel<GarageWheelsViewController>("GarageWheelsPanel", root, "Wheels", false);
            c.MenuViewController = menu;
            // WheelMenu is given the shared WheelContainer.
            WheelMenu(c.transform, wheels);
            Filled(c);
            // The unlock and go-premium controls are grouped into their frames, each with its own
            // activity indicator, which is passed by the transform of Busy's result.
            Into(c.UnlockWheelFrame.transform, c.UnlockWheelDetailText, Control<Button>(c, "OnUnlockWheel"), c.UnlockWheelButtonText,
                Busy(c.UnlockWheelButtonActivityIndicator).transform);
            Into(c.GoPremiumFrame.transform, Control<Button>(c, "OnGoPremium"), c.GoPremiumButtonText, Busy(c.GoPremiumButtonActivityIndicator).transform);
            Back(Control<Button>(c, "OnBack"));
            return c.gameObject;
        }

        private static CarDetailsGarageViewController CarDetailsGaragePanel(Transform root, MenuViewController menu)
        {
            var c = Panel<CarDetailsGarageViewController>("CarDetailsGaragePanel", root, "Car", false);
            c.MenuViewController = menu;
            Filled(c);
            Busy(c.UnlockCarButtonActivityIndicator);
            Busy(c.GoPremiumButtonActivityIndicator);
            // Back returns to the garage rather than to the main menu.
            Back(SceneKit.Button("BackButton", c.transform, "Back", () => menu.GoToGarage()));
            return c;
        }

        private static GameObject LeaderboardPanel(Transform root, MenuViewController menu)
        {
            var c = Panel<LeaderboardMenuViewController>("LeaderboardPanel", root, "Leaderboards", false);
            // GameScene.Leaderboard builds the leaderboard layout under this panel, and here its
            // LeaderboardView's waiting indicator gets a loading label.
            var boardView = GameScene.Leaderboard(c.transform).GetComponent<LeaderboardView>();
            SceneKit.Text("Label", boardView.WaitingIndicator.transform, "Loading…");
            SceneKit.Fill(c.GetComponent<LeaderboardMenuView>());
            Filled(c);
            Back(Control<Button>(c, "OnBackTapped"));
            return c.gameObject;
        }

        private static GameObject LevelAwardsPanel(Transform root, MenuViewController menu)
        {
            var c = Filled(Panel<LevelAwardsViewController>("LevelAwardsPanel", root, "Level awards", false));
            Back(SceneKit.Button("BackButton", c.transform, "Back", menu.GoToHome));
            return c.gameObject;
        }

        private static GameObject SettingsPanel(Transform root, MenuViewController menu)
        {
            // Filled runs first, and the toggles it set up are then labelled. MusicToggle is
            // swapped for what Take returns.
            var c = Filled(Panel<SettingsViewController>("SettingsPanel", root, "Settings", false));
            c.MusicToggle = Label(Take(c, "OnToggleMusicMuted", c.MusicToggle), "Music");
            c.SoundEffectsToggle = Label(c.SoundEffectsToggle, "Sound effects");
            c.RecordReplaysToggle = Label(c.RecordReplaysToggle, "Record replays");
            Into(c.RestoreInAppPurchasesBox.transform, Control<Button>(c, "OnRestorePreviousPurchases"));
            Busy(c.AvatarActivityIndicator);
            Busy(c.BusyIndicator);
            SceneKit.Button("AccountButton", c.transform, "Account", menu.GoToAccount);
            SceneKit.Button("NotificationsButton", c.transform, "Notifications", menu.GoToNotificationsSettings);
            SceneKit.Button("CreditsButton", c.transform, "Credits", menu.GoToCredits);
            // MenuViewController.GoToHome hides the main menu's DebugButton; a debug build opens the debug menu from here.
            if (Debug.isDebugBuild) SceneKit.Button("DebugMenuButton", c.transform, "Debug", menu.GoToDebugMenu);
            // Back returns the button, and the main-menu listener is added alongside any listeners
            // it already has.
            Back(c.BackButton).onClick.AddListener(menu.GoToHome);
            return c.gameObject;
        }

        private static GameObject AccountPanel(Transform root, MenuViewController menu)
        {
            var c = Panel<AccountViewController>("AccountPanel", root, "Account", false);
            c.MenuViewController = menu;
            // The login panel is made as a child before Filled, so the controller already holds
            // it.
            c.LoginPanel = LoginPanel(c.transform);
            Filled(c);
            Busy(c.AvatarActivityIndicator);
            Back(SceneKit.Button("BackButton", c.transform, "Back", menu.GoToSettings));
            // The login panel covers the account panel while it is shown.
            SceneKit.FullScreen(c.gameObject);
            // The login panel was added before Filled and the back button added their children.
            // Moving it to the end of its siblings is what makes it draw over them.
            SceneKit.FullScreen(c.LoginPanel).transform.SetAsLastSibling();
            return c.gameObject;
        }

        /// <summary>
        /// Shown over the account panel. LoginViewController makes the root canvas non-interactable while it is shown, so
        /// its own CanvasGroup ignores the groups above it.
        /// </summary>
        private static GameObject LoginPanel(Transform parent)
        {
            var c = Panel<LoginViewController>("LoginPanel", parent, "Log in", false);
            // Added before Filled runs.
            c.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;
            Filled(c);
            c.CancelButton = Label(Take(c, "CancelLoginButtonTapped", c.CancelButton), "Cancel");
            Label(c.LoginButton, "Log in");
            // Both fields run the same handler. The new text passed by the event is not used here.
            c.LoginUsernameInputField.onValueChanged.AddListener(value => c.OnUsernameOrPasswordValueChanged());
            c.LoginPasswordInputField.onValueChanged.AddListener(value => c.OnUsernameOrPasswordValueChanged());
            ((Text)c.LoginUsernameInputField.placeholder).text = "Username";
            ((Text)c.LoginPasswordInputField.placeholder).text = "Password";
            // The Password content type makes the field show mask characters instead of the typed
            // text.
            c.LoginPasswordInputField.contentType = InputField.ContentType.Password;
            Busy(c.LoginActivityIndicator);
            // The staging toggle is labelled and grouped inside its selection panel.
            Into(c.StagingServerSelectionPanel.transform, Label(c.UseStagingToggle, "Use staging server"));
            return c.gameObject;
        }

        private static GameObject ChangeAvatarPanel(Transform root, MenuViewController menu)
        {
            var c = Panel<ChangeAvatarViewController>("ChangeAvatarPanel", root, "New avatar", false);
            c.MenuViewController = menu;
            Filled(c);
            // Both buttons are replaced by what Take returns, and the fields keep the new
            // GameObjects. Cancel also serves as the back button, with its own label.
            c.UseButton = Take(c, "UseTapped", c.UseButton.transform).gameObject;
            c.CancelButton = Back(Take(c, "CancelTapped", c.CancelButton.transform).GetComponent<Button>(), "Cancel").gameObject;
            Busy(c.WaitingIndicator);
            return c.gameObject;
        }

        private static InputFormViewController InputFormPanel(Transform root, MenuViewController menu)
        {
            var c = Filled(Panel<InputFormViewController>("InputFormPanel", root, null, false));
            // Save and ValueChanged are attached here as plain listeners rather than through Take.
            Label(c.SaveButton, "Save").onClick.AddListener(c.Save);
            c.InputField.onValueChanged.AddListener(c.ValueChanged);
            Busy(c.BusyIndicator);
            // Back returns to the account panel.
            Back(c.BackButton).onClick.AddListener(menu.GoToAccount);
            return c;
        }

        private static GameObject NotificationsSettingsPanel(Transform root, MenuViewController menu)
        {
            var c = Filled(Panel<NotificationsSettingsViewController>("NotificationsSettingsPanel", root, "Notifications", false));
            // EnableNotificationsToggle is replaced before it is grouped, so the group holds the
            // object Take returned.
            c.EnableNotificationsToggle = Label(Take(c, "OnToggleNotifications", c.EnableNotificationsToggle), "Notifications");
            c.FriendsBeatBestTimeToggle = Label(c.FriendsBeatBestTimeToggle, "A friend beats my best time");
            c.FriendsComeOnlineToggle = Label(c.FriendsComeOnlineToggle, "A friend comes online");
            // Each toggle is followed in its group by its own activity indicator.
            Into(c.EnableNotificationsGroup.transform, c.EnableNotificationsToggle, Busy(c.EnableNotificationsActivityIndicator).transform);
            Into(c.NotificationDetailsGroup.transform, c.FriendsBeatBestTimeToggle, Busy(c.FriendsBeatBestTimeActivityIndicator).transform,
                c.FriendsComeOnlineToggle, Busy(c.FriendsComeOnlineActivityIndicator).transform);
            Back(SceneKit.Button("BackButton", c.transform, "Back", menu.GoToSettings));
            return c.gameObject;
        }

        private static GameObject CreditsPanel(Transform root, MenuViewController menu)
        {
            // Credits has no controller, only a heading and a back button.
            var panel = SceneKit.Ui("CreditsPanel", root, false).transform;
            SceneKit.Text("Heading", panel, "Credits");
            Back(SceneKit.Button("BackButton", panel, "Back", menu.GoToSettings));
            return panel.gameObject;
        }

        private static GameObject DebugPanel(Transform root, MenuViewController menu)
        {
            var c = Panel<DebugViewController>("DebugPanel", root, "Debug", false);
            c.MenuViewController = menu;
            Filled(c);
            // FpsDebugEnabledToggle is swapped for Take's result, while the forced-video toggle is
            // only labelled.
            c.FpsDebugEnabledToggle = Label(Take(c, "OnToggleFpsDebug", c.FpsDebugEnabledToggle), "FPS counter");
            c.ForceVideoRecordingSupportedToggle = Label(c.ForceVideoRecordingSupportedToggle,
                "Force video recording supported");
            // BuildInfo is read after Filled and starts out with this heading text.
            c.BuildInfo.text = "Build info:";
            var t = c.transform;
            // Each debug action is a button wired straight to a DebugViewController method.
            SceneKit.Button("DeleteAllSettingsButton", t, "Delete All Settings", c.DeleteAllSettings);
            SceneKit.Button("DeleteStoreRatingSettingsButton", t, "Delete Store Rating Settings", c.DeleteStoreRatingSettings);
            SceneKit.Button("SetXpJustBeforeLevel13Button", t, "Set XP Just Before Level 13", c.SetXpJustBeforeLevel13);
            SceneKit.Button("ShowInterstitialAdButton", t, "Show Interstitial Ad", c.ShowInterstitialAd);
            SceneKit.Button("ScheduleLocalNotificationButton", t, "Schedule Local Notification", c.ScheduleLocalNotification);
            Back(Control<Button>(c, "OnBack"));
            return c.gameObject;
        }
    }
}
