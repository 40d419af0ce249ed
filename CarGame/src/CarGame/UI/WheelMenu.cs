/*
 * Builds the wheel picker. A template button stands for the default wheel and is cloned once for
 * each wheel description in the repository. SetupMenu may be called before Awake, in which case
 * the build waits for Start. A rebuild first destroys the earlier clones. Each clone shows the
 * wheel's name and sprite, shows a lock unless the player has the level or has bought it, and on
 * click reports its product id and unlocked state through OnWheelSelected.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CarGame.Settings;
using CarGame.Model;

namespace CarGame.UI
{
	public class WheelMenu : MonoBehaviour
	{
		public delegate void WheelSelectedCallback(string wheelProductId, bool unlocked);

		public GameObject DefaultWheelButton;
		public WheelContainer WheelContainer;

		private ISettings settings;

		private string defaultWheelShortId;
		private string defaultWheelName;

		private bool isAwake = false;
		private bool shouldSetupMenuInStart = false;

		private List<GameObject> wheelButtons = new List<GameObject>();

		public event WheelSelectedCallback OnWheelSelected;

		public void Awake()
		{
			settings = new Settings.Settings();
			isAwake = true;
		}

		public void Start()
		{
			if (shouldSetupMenuInStart)
			{
				DoSetupMenu();
				shouldSetupMenuInStart = false;
			}
		}

		public void SetupMenu(string defaultWheelShortId, string defaultWheelName)
		{
			this.defaultWheelShortId = defaultWheelShortId;
			this.defaultWheelName = defaultWheelName;

			// settings is only created in Awake and IsUnlocked reads it, so before that point the
			// build is deferred to Start.
			if (isAwake)
			{
				DoSetupMenu();
			}
			else
			{
				shouldSetupMenuInStart = true;
			}
		}

		private static void SetWheelName(GameObject button, string wheelName)
		{
			var nameLabel = button.GetComponentInChildren<Text>();
			nameLabel.text = wheelName;
		}

		private void DoSetupMenu()
		{
			foreach (var wheelButton in wheelButtons)
			{
				Destroy(wheelButton);
			}
			wheelButtons.Clear();

			var contentPanel = DefaultWheelButton.transform.parent;

			SetWheelName(DefaultWheelButton, defaultWheelName);
			SetWheelImage(DefaultWheelButton, defaultWheelShortId);
			var button = DefaultWheelButton.GetComponent<Button>();
			// Clearing first keeps repeated setups from stacking several default-wheel handlers on
			// the template.
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() => SelectWheel("com.brinerex.cargame.wheels.default", true));

			List<WheelDescription> wheelDescriptions = WheelDescriptionRepository.Instance.GetAllDescriptions();
			foreach (WheelDescription wheelDescription in wheelDescriptions)
			{
				var newWheelButton = Instantiate(DefaultWheelButton);
				newWheelButton.transform.SetParent(contentPanel, false);

				SetWheelName(newWheelButton, wheelDescription.Name);
				SetWheelImage(newWheelButton, wheelDescription.RearWheelSprite);

				// The unlocked flag is captured when the menu is built, so a click reports that
				// state until the next SetupMenu, even if the player levels up or buys in between.
				bool unlocked = IsUnlocked(wheelDescription);
				var lockedImage = newWheelButton.transform.Find("Lock");
				lockedImage.gameObject.SetActive(!unlocked);

				var wheelDescriptionProductId = wheelDescription.ProductId;
				newWheelButton.GetComponent<Button>().onClick.AddListener(() => SelectWheel(wheelDescriptionProductId, unlocked));

				wheelButtons.Add(newWheelButton);
			}

			// Moves the content panel back to its local origin after the rebuild.
			contentPanel.localPosition = Vector3.zero;
		}

		private void SetWheelImage(GameObject button, string wheelSpriteName)
		{
			var wheelImageTransform = button.transform.Find("Wheel Image");
			var wheelImage = wheelImageTransform.GetComponent<Image>();
			wheelImage.sprite = WheelContainer.GetWheelBySpriteName(wheelSpriteName);
		}

		private bool IsUnlocked(WheelDescription wheel)
		{
			int myLevel = ExperiencePoints.GetLevelForXP(settings.ExperiencePoints);
			int wheelLevel = ExperienceRewards.LevelFor(wheel.ProductId);
			// A wheel is unlocked by player level, by buying all content, or by buying that wheel.
			// For example, at level 5 a wheel that needs level 3 is unlocked, while one that needs
			// level 7 requires a purchase.
			return wheelLevel <= myLevel || Store.Instance.HasPurchasedAllContent() || Store.Instance.HasPurchased(wheel.ProductId);
		}

		private void SelectWheel(string wheelProductId, bool unlocked)
		{
			if (OnWheelSelected != null)
			{
				OnWheelSelected(wheelProductId, unlocked);
			}
		}
	}
}
