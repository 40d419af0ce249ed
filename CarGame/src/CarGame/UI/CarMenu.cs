using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CarGame.Settings;
using CarGame.Model;

namespace CarGame.UI
{
	/// <summary>
	/// One button per car, unlocked cars first. Each button shows the car with the wheels saved
	/// for it, its name and, when locked, a "Lock" child. Tapping a button raises OnCarSelected
	/// with the car id, locked or not; the listener decides what a locked car leads to.
	/// </summary>
	public class CarMenu : MonoBehaviour
	{
		/// <summary>
		/// Kept inactive in the content panel; each car gets an active copy of it.
		/// </summary>
		public GameObject CarButtonTemplate;

		private ISettings settings;

		private List<GameObject> carButtons = new List<GameObject>();
		private Dictionary<string, CarPreview> carPreviewsByCarId = new Dictionary<string, CarPreview>();

		public event Action<string> OnCarSelected;

		public void Awake()
		{
			settings = new Settings.Settings();
			CarButtonTemplate.SetActive(false);
		}

		/// <summary>
		/// Rebuilt each time the menu shows, since a level-up or a purchase may have unlocked cars.
		/// </summary>
		public void OnEnable()
		{
			SetupMenu();
		}

		/// <summary>
		/// Only cars whose buttons exist are updated; the next rebuild reads the saved wheels anyway.
		/// </summary>
		public void UpdateWheelForCarWithId(string carId)
		{
			CarPreview carPreview;
			if (carPreviewsByCarId.TryGetValue(carId, out carPreview))
			{
				SetWheels(carPreview, carId);
			}
		}

		private void SetupMenu()
		{
			foreach (var carButton in carButtons)
			{
				Destroy(carButton);
			}
			carButtons.Clear();
			carPreviewsByCarId.Clear();

			var contentPanel = CarButtonTemplate.transform.parent;

			int myLevel = ExperiencePoints.GetLevelForXP(settings.ExperiencePoints);
			foreach (CarDescription carDescription in CarDescriptionRepository.Instance.GetAllSortedForUserLevel(myLevel))
			{
				var newCarButton = Instantiate(CarButtonTemplate);
				newCarButton.transform.SetParent(contentPanel, false);
				// Activated before its parts are looked up, as the look-ups skip inactive objects.
				newCarButton.SetActive(true);

				newCarButton.GetComponentInChildren<Text>().text = carDescription.CarName + " " + carDescription.CarSkin;

				var carPreview = newCarButton.GetComponentInChildren<CarPreview>();
				carPreview.ChooseCar(carDescription.Id);
				SetWheels(carPreview, carDescription.Id);
				carPreviewsByCarId[carDescription.Id] = carPreview;

				bool unlocked = CarDescriptionRepository.IsUnlocked(carDescription.ProductId, myLevel);
				newCarButton.transform.Find("Lock").gameObject.SetActive(!unlocked);

				// Copied into a local so each lambda keeps its own car id.
				var carId = carDescription.Id;
				newCarButton.GetComponent<Button>().onClick.AddListener(() => SelectCar(carId));

				carButtons.Add(newCarButton);
			}

			// Scrolls the content back to the start after a rebuild.
			contentPanel.localPosition = Vector3.zero;
		}

		private void SetWheels(CarPreview carPreview, string carId)
		{
			carPreview.WheelDescriptionId = settings.GetSelectedWheelForCar(carId);
			carPreview.UpdatePreview();
		}

		private void SelectCar(string carId)
		{
			if (OnCarSelected != null)
			{
				OnCarSelected(carId);
			}
		}
	}
}
