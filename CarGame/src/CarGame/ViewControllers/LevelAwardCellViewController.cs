/*
 * Fills one row of the level awards list with the level label, the experience still needed and a
 * preview of the reward. The rank name is added to the label only where the rank changes. The
 * reward's product id is looked up first as a car, and if no car matches it is treated as a wheel.
 */
using CarGame.Model;
using CarGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
	public class LevelAwardCellViewController : MonoBehaviour
	{
		public Text LevelText;
		public Text ExperienceNeededText;
		public CarPreview CarPreview;
		public Image WheelPreview;
		public Text AwardNameText;
		private WheelContainer wheelContainer;

		public void Awake()
		{
			// Both previews start hidden so ShowAwardForLevel can reveal only the one that matches
			// the reward.
			CarPreview.gameObject.SetActive(false);
			WheelPreview.gameObject.SetActive(false);
			wheelContainer = FindObjectOfType<WheelContainer>();
		}

		public void ShowAwardForLevel(int level, int remainingExperiencePointsToReachNextLevel)
		{
			string rank = ExperiencePoints.GetRank(level);
			string previousRank = ExperiencePoints.GetRank(level - 1);
			// The rank name is appended only on the level where that rank begins.
			if (rank.Equals(previousRank))
			{
				LevelText.text = string.Format("Level {0}", level);
			}
			else
			{
				LevelText.text = string.Format("Level {0} - {1}", level, rank);
			}

			ExperienceNeededText.text = string.Format("Need {0} experience points\nto reach this level.", remainingExperiencePointsToReachNextLevel);

			string productId = ExperienceRewards.ForLevel(level);
			CarDescription carDescription = CarDescriptionRepository.Instance.GetDescriptionWithProductId(productId);
			// CarDescription.None marks a product id that is not a car; the early return keeps the
			// wheel preview hidden.
			if (!carDescription.Equals(CarDescription.None))
			{
				CarPreview.gameObject.SetActive(true);
				CarPreview.ChooseCar(carDescription.Id, true);
				AwardNameText.text = carDescription.CarName;
				return;
			}

			WheelPreview.gameObject.SetActive(true);
			WheelDescription wheel = WheelDescriptionRepository.Instance.GetWheelDescription(productId);
			WheelPreview.sprite = wheelContainer.GetWheelBySpriteName(wheel.FrontWheelSprite);
			AwardNameText.text = wheel.Name;
		}
	}
}
