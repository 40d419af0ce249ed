/*
 * Drives one toggle button that stands for a level's scenery. Awake caches the button's own Image
 * and child Text and listens to its Toggle. SetLevelDescription then fills in the level name and
 * picks sprites by the level's scenery key. Turning the toggle on shows the border highlight and
 * reports the bound level through OnSelected; a shared ToggleGroup turning it off hides the border
 * again.
 */
using System;
using CarGame.Model;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI
{
	[RequireComponent(typeof(Toggle))]
	[RequireComponent(typeof(Image))]
	public class ShortSceneryButton : MonoBehaviour, IShortSceneryButton
	{
		public Image LabelBackgroundImage;
		public Image HighlightImage;
		public Image HighlightImageBorder;
		public Sprite DesertScenerySprite;
		public Sprite ForestScenerySprite;
		public Sprite LofotenScenerySprite;
		public Sprite MayaScenerySprite;
		public Sprite DesertButtonBackgroundSprite;
		public Sprite ForestButtonBackgroundSprite;
		public Sprite LofotenButtonBackgroundSprite;
		public Sprite MayaButtonBackgroundSprite;

		private Image sceneryButtonImage;
		private Text labelText;
		private LevelDescription level;

		public event Action<LevelDescription> OnSelected;

		public void Awake()
		{
			sceneryButtonImage = GetComponent<Image>();
			labelText = GetComponentInChildren<Text>();

			HighlightImageBorder.gameObject.SetActive(false);
			GetComponent<Toggle>().onValueChanged.AddListener(
				(bool isOn) =>
				{
					// Only the switch to on raises OnSelected, so a button turned off by its group
					// reports nothing, while the border still follows both states.
					if (isOn && OnSelected != null)
					{
						OnSelected(level);
					}

					HighlightImageBorder.gameObject.SetActive(isOn);
				}
			);
		}

		public void SetLevelDescription(LevelDescription level)
		{
			this.level = level;
			// An unrecognised scenery key returns null from both lookups, which leaves the button
			// and label images without a sprite.
			sceneryButtonImage.sprite = FindBackgroundSpriteForScenery(level.Scenery);
			HighlightImage.sprite = sceneryButtonImage.sprite;
			labelText.text = level.Name;
			LabelBackgroundImage.sprite = FindLabelBackgroundSpriteForScenery(level.Scenery);
		}

		public void SetToggleGroup(ToggleGroup toggleGroup)
		{
			GetComponent<Toggle>().group = toggleGroup;
		}

		public void Select()
		{
			// Toggle raises onValueChanged only when the value actually changes, so for an
			// already-on toggle the listener does not run and the next line has to show the border
			// itself.
			GetComponent<Toggle>().isOn = true;
			HighlightImageBorder.gameObject.SetActive(true);
		}

		private Sprite FindBackgroundSpriteForScenery(string scenery)
		{
			switch (scenery)
			{
				case "desert":
					return DesertScenerySprite;
				case "forest":
					return ForestScenerySprite;
				case "lofoten":
					return LofotenScenerySprite;
				case "maya":
					return MayaScenerySprite;
				default:
					return null;
			}
		}

		private Sprite FindLabelBackgroundSpriteForScenery(string scenery)
		{
			switch (scenery)
			{
				case "desert":
					return DesertButtonBackgroundSprite;
				case "forest":
					return ForestButtonBackgroundSprite;
				case "lofoten":
					return LofotenButtonBackgroundSprite;
				case "maya":
					return MayaButtonBackgroundSprite;
				default:
					return null;
			}
		}

		GameObject IShortSceneryButton.gameObject { get { return gameObject; } }
	}
}
