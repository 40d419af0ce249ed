// Part of the start: the prefabs of the menus, made in code and registered with the Resources stand-in under the
// names of the fields that hold them (lobby, invite friends, add friend, chat, friend list cells, level and leaderboard
// buttons, level award cells, the out-of-fuel overlay, car previews), and the small helpers that the Menus scene's
// builder shares with them.
using System.Linq;
using CarGame.Network;
using CarGame.UI;
using CarGame.ViewControllers;
using CarGame.Views;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CarGame.Host
{
    /// <summary>
    /// Holds no state: each builder makes a fresh object tree from scratch, and the helpers act
    /// only on the objects they are given.
    /// </summary>
    public static class MenuPrefabs
    {
        public static void Register()
        {
            // Builders are passed as method groups, not called, so Register receives a way to
            // build each object rather than a built object.
            Resources.Register("AddFriendPrefab", AddFriend);
            Resources.Register("ChatMessagePrefab", ChatMessage);
            Resources.Register("ChatPanelPrefab", ChatPanel);
            Resources.Register("FriendListTableCellPrefab", FriendListTableCell);
            Resources.Register("GameCompletedCellPrefab", GameCompletedCell);
            Resources.Register("InviteFriendsPanelPrefab", InviteFriendsPanel);
            Resources.Register("LevelAwardCellPrefab", LevelAwardCell);
            Resources.Register("ListItemPrefab", ListItem);
            Resources.Register("LobbyServerPrefab", LobbyServer);
            Resources.Register("NoFriendsPrefab", NoFriends);
            Resources.Register("OnlineFriendAvatarPrefab", OnlineFriendAvatar);
            Resources.Register("OutOfFuelOverlayPrefab", OutOfFuelOverlay);
            Resources.Register("QuickPlayPanelPrefab", QuickPlayPanel);
            Resources.Register("SceneryButtonPrefab", SceneryButton);
            Resources.Register("ShortSceneryButtonPrefab", ShortSceneryButton);
            // The car preview has no builder method of its own and is made inline as a root
            // object.
            Resources.Register("CarPreviewPrefab", () => SceneKit.Add<CarPreview>("CarPreview", null).gameObject);
        }

        // Helpers shared with the Menus scene.

        /// <summary>An object (a prefab's root when parent is null) holding a heading, if given, and the component.</summary>
        internal static T Panel<T>(string name, Transform parent, string heading, bool active = true) where T : Component
        {
            // The heading is added before the component, so when present it is the object's first
            // child.
            var go = SceneKit.Ui(name, parent, active);
            if (heading != null) SceneKit.Text("Heading", go.transform, heading);
            // A null parent makes the panel a root object, as a prefab needs.
            return go.AddComponent<T>();
        }

        /// <summary>SceneKit.Fill, then the controls Fill made for handlers get readable labels.</summary>
        internal static T Filled<T>(T component) where T : Component
        {
            // Fill must come first, because the loop below captions the children it creates.
            SceneKit.Fill(component);
            // Iterating a Transform yields only its direct children, so controls nested deeper
            // keep their labels.
            foreach (Transform child in component.transform)
            {
                // Passing true finds labels even on inactive children.
                var label = child.GetComponentInChildren<Text>(true);
                // A child is recaptioned only if it is a Button or Toggle, has a Text, and its
                // name matches a public method of the component. For example, a Button named
                // "AddFriendTapped" on a component with that method becomes "Add Friend". Controls
                // named after fields keep the text Fill gave them.
                if (label != null && (child.GetComponent<Button>() != null || child.GetComponent<Toggle>() != null)
                    && component.GetType().GetMethods().Any(m => m.Name == child.name))
                    label.text = Caption(child.name);
            }
            return component;
        }

        /// <summary>"OnUnlockWheel" → "Unlock Wheel", "AddFriendTapped" → "Add Friend".</summary>
        internal static string Caption(string handler)
        {
            // A prefix is stripped only when an uppercase letter follows it, so "OnBack" becomes
            // "Back" while "Online" stays. The length check leaves a bare "On" untouched.
            foreach (var affix in new[] { "GoTo", "On" })
                if (handler.StartsWith(affix) && handler.Length > affix.Length && char.IsUpper(handler[affix.Length])) handler = handler.Substring(affix.Length);
            // Suffixes are tried in order, so "ButtonTapped" is removed whole before "Tapped"
            // could leave a trailing "Button": "CancelButtonTapped" becomes "Cancel". A name that
            // is only a suffix is kept.
            foreach (var affix in new[] { "ButtonTapped", "Tapped", "Toggled" })
                if (handler.EndsWith(affix) && handler.Length > affix.Length) handler = handler.Substring(0, handler.Length - affix.Length);
            return SceneKit.Nicify(handler);
        }

        /// <summary>
        /// Fill wires a handler whose name differs from its field's (CancelLoginButtonTapped, CancelButton) to a new control
        /// named after the handler: that control takes the place and name of the one Fill made for the field.
        /// </summary>
        internal static T Take<T>(Component owner, string handler, T filled) where T : Component
        {
            // Transform.Find with a plain name searches direct children only. If no such child
            // exists, the GetComponent call on the null result throws.
            var control = owner.transform.Find(handler).GetComponent<T>();
            var name = filled.name;
            // DestroyImmediate removes the old control at once, before the rename, so later
            // lookups by that name find only the new control.
            Object.DestroyImmediate(filled.gameObject);
            control.name = name;
            return control;
        }

        /// <summary>Removes the control Fill made for a handler that the builder wires to another control.</summary>
        internal static void Drop(Component owner, string handler)
        {
            // Destroyed immediately because the builder goes on looking up siblings by name in the
            // same pass.
            Object.DestroyImmediate(owner.transform.Find(handler).gameObject);
        }

        internal static T Control<T>(Component owner, string name) where T : Component
        {
            return owner.transform.Find(name).GetComponent<T>();
        }

        internal static void Into(Transform parent, params Component[] children)
        {
            // Passing false keeps each child's local position and size rather than its world
            // placement.
            foreach (var child in children) child.transform.SetParent(parent, false);
        }

        /// <summary>The phone's back button taps it; it reads "Back" (or the label given) and comes last.</summary>
        internal static Button Back(Button button, string label = "Back")
        {
            // Passing true finds the label even if the button or its text is inactive.
            button.GetComponentInChildren<Text>(true).text = label;
            button.gameObject.AddComponent<AndroidBackButtonTrigger>();
            // Being the last sibling makes the button draw over its siblings and end the parent's
            // child order.
            button.transform.SetAsLastSibling();
            return button;
        }

        internal static Button Label(Button button, string label)
        {
            button.GetComponentInChildren<Text>(true).text = label;
            return button;
        }

        internal static Toggle Label(Toggle toggle, string label)
        {
            toggle.GetComponentInChildren<Text>(true).text = label;
            return toggle;
        }

        /// <summary>A busy indicator (a spinner in the game): hidden until the code shows it.</summary>
        internal static GameObject Busy(GameObject indicator)
        {
            // The label is added before hiding, so the indicator carries it whenever it is shown.
            SceneKit.Text("Label", indicator.transform, "Please wait…");
            indicator.SetActive(false);
            return indicator;
        }

        internal static Sprite NamedSprite(string name)
        {
            // Every sprite shares BlankSprite's texture and rect, with the pivot at the
            // bottom-left corner, so only the name tells them apart.
            var sprite = Sprite.Create(SceneKit.BlankSprite.texture, SceneKit.BlankSprite.rect, Vector2.zero);
            sprite.name = name;
            return sprite;
        }

        /// <summary>The custom wheels' sprites, named as WheelDescription names them.</summary>
        internal static Sprite[] Wheels()
        {
            // Front and rear names are merged and de-duplicated, so a sprite used by several
            // wheels appears once.
            return Model.WheelDescriptionRepository.Instance.GetAllDescriptions()
                .SelectMany(w => new[] { w.FrontWheelSprite, w.RearWheelSprite }).Distinct().Select(NamedSprite).ToArray();
        }

        internal static Sprite[] Avatars()
        {
            // Four avatars, robot_avatar_1 to robot_avatar_4, at indexes 0 to 3.
            return Enumerable.Range(1, 4).Select(i => NamedSprite("robot_avatar_" + i)).ToArray();
        }

        internal static TextMeshProUGUI Tmp(string name, Transform parent, string text = "")
        {
            var label = SceneKit.Ui(name, parent).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        /// <summary>A car menu: a content panel holding the inactive car button template (name, car preview, "Lock").</summary>
        internal static CarMenu CarMenu(Transform parent)
        {
            var menu = SceneKit.Ui("CarMenu", parent).AddComponent<CarMenu>();
            var content = SceneKit.Ui("Content", menu.transform);
            // The template's caption is empty; its name, preview and lock sit in child objects.
            var template = SceneKit.Button("CarButtonTemplate", content.transform, "");
            SceneKit.Add<CarPreview>("CarPreview", template.transform);
            // The car template's lock starts active, unlike the wheel button's lock below.
            SceneKit.Text("Label", SceneKit.Ui("Lock", template.transform).transform, "Locked");
            menu.CarButtonTemplate = template.gameObject;
            return menu;
        }

        /// <summary>A wheel menu: a content panel holding the default wheel button ("Wheel Image", "Lock"), which the menu copies.</summary>
        internal static WheelMenu WheelMenu(Transform parent, WheelContainer wheels)
        {
            var menu = SceneKit.Ui("WheelMenu", parent).AddComponent<WheelMenu>();
            var content = SceneKit.Ui("Content", menu.transform);
            var button = SceneKit.Button("DefaultWheelButton", content.transform, "Default wheels");
            SceneKit.Ui("Wheel Image", button.transform).AddComponent<Image>();
            // The lock starts inactive, so the default wheel button shows as unlocked.
            SceneKit.Text("Label", SceneKit.Ui("Lock", button.transform, false).transform, "Locked");
            menu.DefaultWheelButton = button.gameObject;
            menu.WheelContainer = wheels;
            return menu;
        }

        // The prefabs.

        private static GameObject AddFriend()
        {
            // Filled makes the input field, busy indicator and back button, which are used on the
            // lines below.
            var c = Filled(Panel<AddFriendViewController>("AddFriend", null, "Add friend"));
            ((Text)c.InputField.placeholder).text = "Username";
            // The listener ignores the typed value and calls the parameterless handler on every
            // change.
            c.InputField.onValueChanged.AddListener(value => c.InputFieldValueChanged());
            Busy(c.BusyIndicator);
            Back(c.BackButton);
            return c.gameObject;
        }

        private static GameObject ChatMessage()
        {
            return Filled(SceneKit.Ui("ChatMessage", null).AddComponent<ChatMessageView>()).gameObject;
        }

        private static GameObject ChatPanel()
        {
            // The chat view is taken from the same object as the controller.
            var c = Panel<ChatViewController>("ChatPanel", null, "Chat");
            var view = c.GetComponent<ChatView>();
            // The scroll view and its content are set before Fill(view), so Fill leaves them
            // alone. The view is filled before the controller, and the controller's Filled runs
            // last.
            view.ScrollView = SceneKit.Ui("ScrollView", c.transform).AddComponent<ScrollRect>();
            view.ScrollView.content = (RectTransform)SceneKit.Ui("Content", view.ScrollView.transform).transform;
            SceneKit.Fill(view);
            ((Text)view.InputField.placeholder).text = "Message";
            // Lobby.SendChatMessage takes at most 300 characters.
            view.InputField.characterLimit = 300;
            Filled(c);
            // Control finds the child named BackTapped, the control Fill made for that handler,
            // and makes it the back button.
            Back(Control<Button>(c, "BackTapped"));
            return c.gameObject;
        }

        private static GameObject FriendListTableCell()
        {
            var c = Filled(SceneKit.Ui("FriendListTableCell", null).AddComponent<FriendListTableCell>());
            Label(c.InviteToggle, "Invite");
            Label(c.DeleteButton, "Delete");
            return c.gameObject;
        }

        private static GameObject GameCompletedCell()
        {
            var cell = SceneKit.Ui("GameCompletedCell", null);
            SceneKit.Text("Text", cell.transform, "You have reached the highest level!");
            return cell;
        }

        private static GameObject InviteFriendsPanel()
        {
            // No heading on the panel root: the heading goes inside GuiContainer so it hides along
            // with the rest of the GUI.
            var c = Panel<InviteFriendsViewController>("InviteFriendsPanel", null, null);
            var gui = SceneKit.Ui("GuiContainer", c.transform);
            SceneKit.Text("Heading", gui.transform, "Race with friends");
            c.GuiContainer = gui;
            c.ChatButton = SceneKit.Button("ChatButton", gui.transform, "Chat").gameObject.AddComponent<ChatButton>();
            // Filling ChatButton creates its Badge and BadgeLabel, and moving the label into the
            // badge makes it hide with the badge.
            SceneKit.Fill(c.ChatButton);
            Into(c.ChatButton.Badge.transform, c.ChatButton.BadgeLabel);
            c.FriendsList = SceneKit.Ui("FriendsList", gui.transform);
            c.FriendListContent = (RectTransform)SceneKit.Ui("FriendListContent", c.FriendsList.transform).transform;
            // Filled runs after GuiContainer, ChatButton, FriendsList and FriendListContent are
            // set, so Fill does not replace them.
            Filled(c);
            // The control Fill made for ChatTapped is removed because ChatTapped is wired to the
            // existing chat button two lines below.
            Drop(c, "ChatTapped");
            // Without a lobby the chat button cannot be tapped (ChatButton.Lobby).
            c.ChatButton.GetComponent<Button>().interactable = false;
            c.ChatButton.GetComponent<Button>().onClick.AddListener(c.ChatTapped);
            // The player boxes Fill made are moved under the GUI, and each box's name text is
            // moved into its PlayerBox.
            Into(gui.transform, c.PlayerBoxes);
            foreach (var box in c.PlayerBoxes)
            {
                Into(box.PlayerBox.transform, box.PlayerNameText);
                SceneKit.Text("Label", box.EmptyBox.transform, "(empty)");
            }
            SceneKit.Text("Label", c.WaitingForHostFrame.transform, "Waiting for the host to start the race");
            Into(gui.transform, c.WaitingForHostFrame.transform, Label(c.PlayButton, "Play"));
            Into(c.FriendsList.transform, Label(Control<Toggle>(c, "EditFriendToggled"), "Edit friends"));
            Into(c.FriendsList.transform, Control<Button>(c, "AddFriendTapped"));
            Into(gui.transform, Back(c.BackButton));
            // BusyIndicator is hidden directly rather than through Busy, because its text is the
            // BusyIndicatorText moved inside it on the line before.
            Into(c.BusyIndicator.transform, c.BusyIndicatorText);
            c.BusyIndicator.SetActive(false);
            return c.gameObject;
        }

        private static GameObject LevelAwardCell()
        {
            return Filled(SceneKit.Ui("LevelAwardCell", null).AddComponent<LevelAwardCellViewController>()).gameObject;
        }

        private static GameObject ListItem()
        {
            var item = SceneKit.Ui("ListItem", null);
            // Three empty text fields, named Position, Name and Time, are filled in by whoever
            // copies the item.
            foreach (var name in new[] { "Position", "Name", "Time" }) SceneKit.Text(name, item.transform);
            // The "(you)" marker starts inactive, to be turned on only for the current player's
            // row.
            SceneKit.Text("Label", SceneKit.Ui("Highlight", item.transform, false).transform, "(you)");
            return item;
        }

        private static GameObject LobbyServer()
        {
            // A plain GameObject with no UI parent, so unlike the other prefabs it has no
            // RectTransform.
            var server = new GameObject("LobbyServer");
            server.AddComponent<Lobby>();
            return server;
        }

        private static GameObject NoFriends()
        {
            var c = Panel<NoFriendsViewController>("NoFriends", null, null);
            var gui = SceneKit.Ui("GuiContainer", c.transform);
            SceneKit.Text("Text", gui.transform, "You have no friends in the game yet.\nAdd a friend by username to race together.");
            c.GuiContainer = gui;
            Filled(c);
            // The add-user button is placed before back, and Back also makes the back button the
            // last child.
            Into(gui.transform, Control<Button>(c, "AddUserTapped"), Back(Control<Button>(c, "BackTapped")));
            return c.gameObject;
        }

        private static GameObject OnlineFriendAvatar()
        {
            var avatar = SceneKit.Ui("OnlineFriendAvatar", null);
            SceneKit.Ui("Avatar", avatar.transform).AddComponent<ImageWithSeparateAlpha>();
            return avatar;
        }

        private static GameObject OutOfFuelOverlay()
        {
            var c = Filled(Panel<OutOfFuelViewController>("OutOfFuelOverlay", null, null));
            SceneKit.FullScreen(c.gameObject);
            // Take swaps in the control Fill made for OnBack, renamed to the BackButton field's
            // object name. Back then captions it and adds the back-key trigger before it is stored
            // as a GameObject.
            c.BackButton = Back(Take(c, "OnBack", c.BackButton.transform).GetComponent<Button>()).gameObject;
            SceneKit.Text("Text", c.OutOfFuelHeader.transform, "Out of fuel!");
            SceneKit.Text("Text", c.TankRefueled, "Tank refueled!");
            c.TankRefueled.gameObject.SetActive(false);
            // The Into order sets the child order inside CenteredPanel: refuel now, unlimited fuel
            // and premium, each followed by its own text and activity indicator.
            Into(c.CenteredPanel, c.OutOfFuelHeader.transform, c.FuelProgressBar, c.RefuelCountdownText,
                Control<Button>(c, "OnRefuelNow"), c.WatchVideoActivityIndicator.transform,
                Control<Button>(c, "OnUnlockUnlimitedFuel"), c.UnlimitedFuelText, c.UnlimitedFuelActivityIndicator.transform,
                Control<Button>(c, "OnGoPremium"), c.GoPremiumText, c.GoPremiumSubtext, c.GoPremiumActivityIndicator.transform);
            // Each activity indicator gets its "Please wait…" label and starts hidden.
            Busy(c.WatchVideoActivityIndicator);
            Busy(c.UnlimitedFuelActivityIndicator);
            Busy(c.GoPremiumActivityIndicator);
            Busy(c.BusyIndicator);
            return c.gameObject;
        }

        /// <summary>
        /// The lobby. Its root is inactive: MenuViewController sets the session and flags before activating the copy. The
        /// car and wheel menus are active, as LobbyViewController.Awake looks their menus up among active children; the
        /// lobby's full-screen view lies over them until OnChangeCar or OnChangeWheel hides it.
        /// </summary>
        private static GameObject QuickPlayPanel()
        {
            var c = Panel<LobbyViewController>("QuickPlayPanel", null, null, false);
            var gui = SceneKit.Ui("LobbyGUI", c.transform);
            SceneKit.Text("Heading", gui.transform, "Lobby");
            c.LobbyGUI = gui;
            c.StatusText = Tmp("StatusText", gui.transform);
            c.NextLevelBackground = SceneKit.Ui("NextLevelBackground", gui.transform);
            SceneKit.Text("Label", c.NextLevelBackground.transform, "Next level:");
            c.LevelNameText = Tmp("LevelNameText", c.NextLevelBackground.transform);
            c.ChangeUsernameTip = SceneKit.Ui("ChangeUsernameTip", gui.transform);
            SceneKit.Text("Label", c.ChangeUsernameTip.transform, "Tip: choose your own name in Settings > Account.");
            // Four boxes, PlayerBox0 to PlayerBox3, each with a filled sprite and an empty-slot
            // sprite.
            for (int i = 0; i < 4; i++)
            {
                var box = SceneKit.Ui("PlayerBox" + i, gui.transform).AddComponent<LobbyPlayerSpriteViewController>();
                box.PlayerBoxSprite = SceneKit.Ui("PlayerBoxSprite", box.transform);
                // The player name label is found by name, as no field is given it here.
                Tmp("PlayerName", box.PlayerBoxSprite.transform);
                box.AvatarImage = SceneKit.Ui("AvatarImage", box.PlayerBoxSprite.transform).AddComponent<ImageWithSeparateAlpha>();
                SceneKit.Add<CarPreview>("CarPreview", box.PlayerBoxSprite.transform);
                box.EmptyBoxSprite = SceneKit.Ui("EmptyBoxSprite", box.transform);
                SceneKit.Text("Label", box.EmptyBoxSprite.transform, "(empty)");
            }
            // Both containers sit under the panel, so every copy of the prefab brings its own
            // avatars and wheel sprites.
            c.AvatarContainer = SceneKit.Ui("AvatarContainer", c.transform).AddComponent<AvatarContainer>();
            c.AvatarContainer.Avatars = Avatars();
            var wheels = SceneKit.Ui("WheelContainer", c.transform).AddComponent<WheelContainer>();
            wheels.Wheels = Wheels();
            c.CarMenuScrollView = SceneKit.Ui("CarMenuScrollView", c.transform);
            CarMenu(c.CarMenuScrollView.transform);
            c.WheelMenuGUI = SceneKit.Ui("WheelMenuGUI", c.transform);
            SceneKit.Add<CarPreview>("CarPreview", c.WheelMenuGUI.transform);
            WheelMenu(c.WheelMenuGUI.transform, wheels);
            c.LockedWheelPurchaseTip = SceneKit.Ui("LockedWheelPurchaseTip", c.WheelMenuGUI.transform, false);
            SceneKit.Text("Label", c.LockedWheelPurchaseTip.transform, "This wheel is locked: buy it in the garage.");
            // The scene sets MenuViewController when it opens the lobby; a placeholder keeps Fill from making one.
            var placeholder = new GameObject("Placeholder").AddComponent<MenuViewController>();
            c.MenuViewController = placeholder;
            Filled(c);
            // The field is cleared, so the built panel keeps no reference to the placeholder
            // destroyed on the next line.
            c.MenuViewController = null;
            Object.DestroyImmediate(placeholder.gameObject);
            // Take replaces each field's Fill-made control with the handler's control, which keeps
            // the field's name, so the buttons call OnChangeCar and OnChangeWheel.
            c.ChangeCarButton = Take(c, "OnChangeCar", c.ChangeCarButton.transform).gameObject;
            c.ChangeWheelsButton = Take(c, "OnChangeWheel", c.ChangeWheelsButton.transform).gameObject;
            Into(gui.transform, c.ChangeCarButton.transform, c.ChangeWheelsButton.transform, Back(Control<Button>(c, "OnBack")));
            SceneKit.FullScreen(c.gameObject);
            SceneKit.FullScreen(gui).transform.SetAsLastSibling();
            return c.gameObject;
        }

        private static GameObject SceneryButton()
        {
            var button = SceneKit.Button("SceneryButton", null, "");
            // Filled then captions any control named after one of the button's handlers; the
            // button itself starts with an empty caption.
            return Filled(button.gameObject.AddComponent<SceneryButton>()).gameObject;
        }

        private static GameObject ShortSceneryButton()
        {
            // A toggle rather than a button; its caption starts empty.
            var toggle = SceneKit.Toggle("ShortSceneryButton", null, "");
            return Filled(toggle.gameObject.AddComponent<ShortSceneryButton>()).gameObject;
        }
    }
}
