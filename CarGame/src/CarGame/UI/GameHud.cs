using System;
using CarGame.Car;
using CarGame.Level;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI
{
    /// <summary>
    /// The race controls: accelerate and brake pedals, the tow truck, the stored powerup and the
    /// back button. The scene wires the pedals' press and release and the buttons' taps to the
    /// handlers below; both powerup buttons go to OnPowerupTapped.
    /// </summary>
    public class GameHud : MonoBehaviour
    {
        public Button BackButton;
        public Button NitroButton;
        public Button RocketButton;
        public TowTruckButtonBlinker TowTruckButtonBlinker;

        private ICarControl carControl;
        private PowerupControl powerupControl;
        private bool isAcceleratePressed;
        private bool isBrakePressed;

        /// <summary>
        /// Raised when the player leaves the race with the back button, before the menu loads.
        /// </summary>
        public event Action OnQuit;

        public event Action OnPowerupClicked;

        /// <summary>
        /// Set once the local car has its PowerupControl, which the powerup buttons drive.
        /// </summary>
        public ICarControl CarControl
        {
            set
            {
                carControl = value;
                powerupControl = value.gameObject.GetComponent<PowerupControl>();
                TowTruckButtonBlinker.CarControl = value;
            }
        }

        public void Awake()
        {
            HidePowerupButtons();
        }

        /// <summary>
        /// Right accelerates and Left brakes (or reverses). With both pedals held, the one pressed
        /// last counts; releasing it hands the car back to the other.
        /// </summary>
        public void OnAcceleratePressed()
        {
            isAcceleratePressed = true;
            carControl.Input = CarInput.Right;
        }

        public void OnAccelerateReleased()
        {
            isAcceleratePressed = false;
            carControl.Input = isBrakePressed ? CarInput.Left : CarInput.None;
        }

        public void OnBrakePressed()
        {
            isBrakePressed = true;
            carControl.Input = CarInput.Left;
        }

        public void OnBrakeReleased()
        {
            isBrakePressed = false;
            carControl.Input = isAcceleratePressed ? CarInput.Right : CarInput.None;
        }

        public void OnTowTruckTapped()
        {
            carControl.ResetCar();
        }

        /// <summary>
        /// Uses the powerup whose button is showing; the button is hidden until the next pickup.
        /// </summary>
        public void OnPowerupTapped()
        {
            if (NitroButton.gameObject.activeSelf)
            {
                powerupControl.ActivateNitro();
            }
            else
            {
                powerupControl.ActivateRocket();
            }
            HidePowerupButtons();

            if (OnPowerupClicked != null)
            {
                OnPowerupClicked();
            }
        }

        /// <summary>
        /// The button is hidden first, so a second tap cannot quit twice.
        /// </summary>
        public void OnBackTapped()
        {
            HideBackButton();
            if (OnQuit != null)
            {
                OnQuit();
            }
            LevelLoader.GotoMainMenu();
        }

        public void HideBackButton()
        {
            BackButton.gameObject.SetActive(false);
        }

        public bool IsShowingPowerupButton()
        {
            return NitroButton.gameObject.activeSelf || RocketButton.gameObject.activeSelf;
        }

        public void ShowNitroButton()
        {
            NitroButton.gameObject.SetActive(true);
        }

        public void ShowRocketButton()
        {
            RocketButton.gameObject.SetActive(true);
        }

        private void HidePowerupButtons()
        {
            NitroButton.gameObject.SetActive(false);
            RocketButton.gameObject.SetActive(false);
        }
    }
}
