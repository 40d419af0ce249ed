/*
 * Shows one level as a button: the image comes from the level's scenery, the label from its name,
 * and a click raises OnClicked with the level last passed to SetLevelDescription. Awake fetches
 * the Image and Text, so it must run before SetLevelDescription.
 */
using System;
using CarGame.Model;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI
{
	/// <summary>
	/// A level in the level menu: its scenery as the button's image and its name as the label.
	/// </summary>
	[RequireComponent(typeof(Button))]
	[RequireComponent(typeof(Image))]
	public class SceneryButton : MonoBehaviour
	{
		public Sprite DesertScenerySprite;
		public Sprite ForestScenerySprite;
		public Sprite LofotenScenerySprite;
		public Sprite MayaScenerySprite;

		private Image sceneryButtonImage;
		private Text labelText;
		private LevelDescription level;

		public event Action<LevelDescription> OnClicked;

		public void Awake()
		{
			sceneryButtonImage = GetComponent<Image>();
			labelText = GetComponentInChildren<Text>();

			GetComponent<Button>().onClick.AddListener(
				() =>
				{
					if (OnClicked != null)
					{
						// Before any SetLevelDescription call, level is still null, and that is
						// what subscribers receive.
						OnClicked(level);
					}
				}
			);
		}

		public void SetLevelDescription(LevelDescription level)
		{
			this.level = level;
			sceneryButtonImage.sprite = FindSpriteForScenery(level.Scenery);
			labelText.text = level.Name;
		}

		private Sprite FindSpriteForScenery(string scenery)
		{
			// Matching is exact and case-sensitive: any other value, such as "Desert", gets null,
			// which leaves the button's image without a sprite.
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
	}
}
