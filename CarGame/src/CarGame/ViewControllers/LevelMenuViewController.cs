/*
 * Lists every level as a scenery button. Clicking one records it as the selected level on the menu
 * controller and then opens the practice mode menu.
 */
using CarGame.Model;
using CarGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
	public class LevelMenuViewController : MonoBehaviour
	{
		public RectTransform ContentRectTransform;
		public GameObject SceneryButtonPrefab;

		private MenuViewController menuViewController;

		public void Awake()
		{
			menuViewController = FindObjectOfType<MenuViewController>();
		}

		public void Start()
		{
			CreateListOfLevels();
		}

		private void CreateListOfLevels()
		{
			foreach (var level in LevelDescriptionRepository.Instance.GetAllDescriptions())
			{
				GameObject button = Instantiate(SceneryButtonPrefab);
				SceneryButton sceneryButton = button.GetComponent<SceneryButton>();

				sceneryButton.SetLevelDescription(level);
				sceneryButton.OnClicked += OnLevelSelected;
				// Passing false keeps the button's local layout values rather than its world
				// position when it is parented into the scroll content.
				button.transform.SetParent(ContentRectTransform.transform, false);
			}
		}

		private void OnLevelSelected(LevelDescription level)
		{
			menuViewController.SelectLevel(level);
			menuViewController.GoToPracticeModeMenu();
		}
	}
}
