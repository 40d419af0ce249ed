/*
 * Game-mode menu. The online modes need an access token and a tank with fuel, while offline
 * practice goes straight to level selection with no check here. When the token is missing, user
 * creation is attempted and a connection error is shown. When the tank is empty, the overlay opens
 * and the same Show method runs again after a refuel.
 */
using UnityEngine;
using CarGame.UI;
using CarGame.Network;
using CarGame.Settings;

namespace CarGame.ViewControllers
{
    public class SelectGameModeViewController : MonoBehaviour
    {
        public MenuViewController MenuViewController;
        public GameObject OutOfFuelOverlay;

        private ServerManager serverManager;

        public void Awake()
        {
            serverManager = FindObjectOfType<ServerManager>();
        }

        public void OnQuickPlay()
        {
            if (EnsurePlayerIsCreated())
            {
                ShowQuickPlayMenu();
            }
        }

        public void OnOfflinePractice()
        {
            MenuViewController.GoToSelectLevelMenu();
        }

        public void OnInviteFriends()
        {
            if (EnsurePlayerIsCreated())
            {
                ShowInviteFriendsMenu();
            }
        }

        private void ShowQuickPlayMenu()
        {
            // Passing ShowQuickPlayMenu as resume reruns the fuel check after a refuel; that check
            // then passes and navigates.
            if (!OutOfFuelViewController.MaybeShowOutOfFuelOverlay(gameObject, OutOfFuelOverlay, ShowQuickPlayMenu))
            {
                MenuViewController.GoToQuickPlay();
            }
        }

        private void ShowInviteFriendsMenu()
        {
            if (!OutOfFuelViewController.MaybeShowOutOfFuelOverlay(gameObject, OutOfFuelOverlay, ShowInviteFriendsMenu))
            {
                MenuViewController.GoToInviteFriends();
            }
        }

        private bool EnsurePlayerIsCreated()
        {
            var settings = new Settings.Settings();
            // A null or an empty token blocks online play and returns false, whatever
            // TryCreateUserNow does.
            if (string.IsNullOrEmpty(settings.AccessToken))
            {
                Debug.LogWarning("No access token: Won't allow online games.");
                serverManager.TryCreateUserNow();
                ModalDialog.ShowModalDialogWithOkButton(Messages.ConnectionError, null);
                return false;
            }
            return true;
        }
    }
}
