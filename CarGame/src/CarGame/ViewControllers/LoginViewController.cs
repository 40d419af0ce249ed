/*
 * Runs the login panel: it blocks the root UI while open, allows login only once both fields are
 * filled, and sends the credentials to the REST API. On success it stores the new account in
 * settings, updates notification and presence state, and closes itself. On failure it keeps the
 * panel open and shows the error in a modal dialog. Awake caches the root canvas group before
 * OnEnable needs it, and Start builds settings and the activity indicator before any button tap
 * can use them.
 */
using UnityEngine;
using UnityEngine.UI;
using CarGame.UI;
using CarGame.Settings;
using CarGame.Network;


namespace CarGame.ViewControllers
{
    public class LoginViewController: MonoBehaviour
    {
        public InputField LoginUsernameInputField;
        public InputField LoginPasswordInputField;
        public Button LoginButton;
        public Button CancelButton;
        public GameObject LoginActivityIndicator;
        public GameObject StagingServerSelectionPanel;
        public Toggle UseStagingToggle;

        private ISettings settings;
        /// <summary>
        /// Found in Awake, which Unity calls before OnEnable, so OnEnable and OnDisable can toggle
        /// it safely.
        /// </summary>
        private CanvasGroup rootCanvasGroup;

        private ActivityIndicator activityIndicator;

        public void Awake()
        {
            var rootCanvas = RootCanvasUtil.GetRootCanvas();
            rootCanvasGroup = rootCanvas.GetComponent<CanvasGroup>();
        }

        public void Start ()
        {
            settings = new Settings.Settings();

            LoginUsernameInputField.characterLimit = 15;
            // Each typed character goes through ValidateInput; Unity inserts whatever character
            // the handler returns.
            LoginUsernameInputField.onValidateInput += ValidateInput;

            LoginPasswordInputField.characterLimit = 100;

            activityIndicator = new ActivityIndicator(LoginActivityIndicator, CancelButton, null);
        }

        public void OnDestroy()
        {
            // Guards against an unassigned field or one Unity has already destroyed during
            // teardown.
            if (LoginUsernameInputField != null)
            {
                LoginUsernameInputField.onValidateInput -= ValidateInput;
            }
        }

        public void OnEnable()
        {
            Debug.Log("Disabling all interaction with root canvas " + rootCanvasGroup.gameObject.name);
            // Blocks the root UI while the panel is open; OnDisable turns it back on when the
            // panel closes or is destroyed.
            rootCanvasGroup.interactable = false;

            LoginUsernameInputField.text = string.Empty;
            LoginPasswordInputField.text = string.Empty;
            // Recomputes the button state after clearing both fields, so the login button starts
            // disabled.
            OnUsernameOrPasswordValueChanged();

            StagingServerSelectionPanel.SetActive(false);
        }

        public void OnDisable()
        {
            rootCanvasGroup.interactable = true;
        }

        public void LoginButtonTapped()
        {
            activityIndicator.Show(null);

            // Read before logging in so the previous session can be set offline once the new one
            // exists.
            var oldAccessToken = CarGame.Network.RestApi.Instance.GetAccessToken();

            var username = LoginUsernameInputField.text;
            var password = LoginPasswordInputField.text;
            RestApi.Instance.Login (username, password,
                
                // Success callback
                (string userId, string accessToken) => {
                
                    settings.UserId = userId;
                    BitAnalytics.Instance.SetUserId(userId);
                
                    settings.Username = username;
                    settings.GeneratedUsername = false;
                    settings.Password = password;
                    settings.AccessToken = accessToken;
                    // Cleared so lobby servers are fetched again for the new account.
                    settings.LobbyServers = null;

                    // Enable remote notifications
                    settings.IsRemoteNotificationsEnabled = true;
                    settings.NotifiableDeviceRegistrationId = null;
                    // Runs on the ServerManager rather than here because this panel is deactivated
                    // at the end of the callback, and Unity stops the coroutines of a deactivated
                    // object.
                    FindObjectOfType<ServerManager>().StartCoroutine(RegistrationIdUpdater.Instance.UpdateWithRetry(true));

                    // Skip the tutorial for this user
                    settings.UserIsNewbie = false;
                    settings.HasCompletedTutorial = true;

                    ServerManager serverManager = FindObjectOfType<ServerManager>();
                    serverManager.ReconnectToNotificationServer();

                    // Uses the token captured before login; a failure is only logged and does not
                    // undo the login.
                    RestApi.Instance.SetPresenceOffline(
                        oldAccessToken,
                        () => {}, // Do nothing
                        (string errorMessage) => {
                            Debug.LogWarning("Unexpected error (that can and will be ignored) when setting old user offline: " + errorMessage);
                        });

                    activityIndicator.Hide();

                    // Deactivating fires OnDisable, which makes the root canvas interactive again
                    // before the account view refreshes.
                    gameObject.SetActive(false);
                    var accountViewController = GetComponentInParent<AccountViewController>();
                    accountViewController.UpdateUI();
                },
                
                // Error callback
                (string userErrorMessage) => {
                    // The panel stays open on failure, so the user can correct the input and
                    // retry.
                    activityIndicator.Hide();
                    Debug.Log("Error logging in user '" + username + "': " + userErrorMessage);
                    ModalDialog.ShowModalDialogWithOkButton(userErrorMessage, null);
                });
        }

        public void CancelLoginButtonTapped()
        {
            gameObject.SetActive(false);
        }

        public void OnUsernameOrPasswordValueChanged()
        {
            // Either field empty disables login; for example, a username with an empty password
            // leaves the button off.
            if (string.IsNullOrEmpty(LoginUsernameInputField.text) || string.IsNullOrEmpty(LoginPasswordInputField.text))
            {
                LoginButton.interactable = false;
            }
            else
            {
                LoginButton.interactable = true;
            }
        }

        public void OnUseStagingToggled(bool isOn)
        {
            // Changes a flag on the shared RestApi instance, so it applies to every later request,
            // not only this login.
            RestApi.Instance.UseStaging = isOn;
        }

        private char ValidateInput(string text, int charIndex, char addedChar)
        {
            return UserInputSanitizer.Validate(addedChar);
        }
    }
}
