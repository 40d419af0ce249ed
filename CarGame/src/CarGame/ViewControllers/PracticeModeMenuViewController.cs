/*
 * Practice-mode menu that shows the selected car as a 2D preview built from saved settings. It
 * starts an offline practice game after checking the fuel.
 */
using CarGame.Model;
using CarGame.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
    public class PracticeModeMenuViewController : MonoBehaviour
    {
        public Text CarNameText;
        public UI.CarPreview CarPreview;

        public GameObject OutOfFuelOverlay;

        private MenuViewController menuViewController;
        private bool isLoadingPracticeGame;
        private ISettings settings;

        public void Awake()
        {
            settings = new Settings.Settings();
            menuViewController = FindObjectOfType<MenuViewController>();
        }

        public void OnEnable()
        {
            UpdateCarPreview();
        }

        public void OnChangeCar()
        {
            menuViewController.GoToGarageFromPracticeMode();
        }

        public void OnPlay()
        {
            // OnPlay passes itself as the resume action. With an empty tank the overlay opens, and
            // OnPlay runs again after a refuel, when the fuel check now passes; the flag stops a
            // second navigation.
            if (!OutOfFuelViewController.MaybeShowOutOfFuelOverlay(gameObject, OutOfFuelOverlay, OnPlay) && !isLoadingPracticeGame)
            {
                isLoadingPracticeGame = true;
                menuViewController.GoToOfflinePractice();
            }
        }

        private void UpdateCarPreview()
        {
            CarNameText.text = settings.CarName;
            // The description is looked up by the saved name and skin, and its Id then selects the
            // saved wheel.
            CarDescription description = CarDescriptionRepository.Instance.GetDescription(settings.CarName, settings.CarSkin);
            CarPreview.ChooseCar(description.Id, make3D: false);

            CarPreview.WheelDescriptionId = settings.GetSelectedWheelForCar(description.Id);
            CarPreview.UpdatePreview();
        }
    }
}
