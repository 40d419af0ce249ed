/*
 * Steps through three fixed tutorial panels in order: accelerate/brake, rotate, rescue. Only one
 * panel is active at a time. Prev and Next move along that order, and Finish records completion
 * through ISettings and returns to the menu.
 */
using CarGame.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
    public class TutorialViewController : MonoBehaviour
    {
        public MenuViewController MenuViewController;

        public Button PrevButton, NextButton, FinishButton;
        public GameObject AccelBrakePanel, RotatePanel, RescuePanel;

        private GameObject firstPanel;
        private GameObject lastPanel;
        private GameObject currentPanel;

        private ISettings settings;

        public void Start()
        {
            settings = new CarGame.Settings.Settings();
            // The first and last panels decide whether Prev, Next and Finish are visible on each
            // panel.
            firstPanel = AccelBrakePanel;
            lastPanel = RescuePanel;
            SetCurrentTutorialPanel(firstPanel);
        }

        public void OnPrevTapped()
        {
            // Only the rotate and rescue panels have a previous panel. Any other current panel
            // throws, and the Prev button is hidden on the first panel.
            if (currentPanel == RotatePanel)
                SetCurrentTutorialPanel(AccelBrakePanel);
            else if (currentPanel == RescuePanel)
                SetCurrentTutorialPanel(RotatePanel);
            else
                throw new System.InvalidOperationException("Unknown current panel for prev button: " + currentPanel);
        }

        public void OnNextTapped()
        {
            // Only the first two panels have a next panel, and the Next button is hidden on the
            // last one.
            if (currentPanel == AccelBrakePanel)
                SetCurrentTutorialPanel(RotatePanel);
            else if (currentPanel == RotatePanel)
                SetCurrentTutorialPanel(RescuePanel);
            else
                throw new System.InvalidOperationException("Unknown current panel for next button: " + currentPanel);
        }

        public void OnFinishTapped()
        {
            FinishButton.gameObject.SetActive(false);
            // Stored through ISettings before leaving for the menu.
            settings.HasCompletedTutorial = true;

            Debug.Log("Tutorial is finished");
            MenuViewController.GoToSelectGameModeOrTutorial();
        }

        private void SetCurrentTutorialPanel(GameObject panel)
        {
            PrevButton.gameObject.SetActive(panel != firstPanel);
            NextButton.gameObject.SetActive(panel != lastPanel);
            FinishButton.gameObject.SetActive(panel == lastPanel);

            // Every panel is turned off before the chosen one is turned on, so exactly one stays
            // active. Activating it calls its OnEnable, which restarts that panel's animation from
            // the beginning.
            AccelBrakePanel.gameObject.SetActive(false);
            RotatePanel.gameObject.SetActive(false);
            RescuePanel.gameObject.SetActive(false);

            currentPanel = panel;
            currentPanel.gameObject.SetActive(true);
        }
    }
}
