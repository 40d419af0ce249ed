/*
 * Test harness that feeds fixed, inspector-editable position and XP values into a trophy
 * controller and shows it, so the trophy can be checked without playing a race.
 */
using UnityEngine;

namespace CarGame.ViewControllers
{
    public class MultiplayerTrophyViewControllerManualTest : MonoBehaviour
    {
        public MultiplayerTrophyViewController MultiplayerTrophyViewController;
        public int PlayerPosition = 1;
        public int InitialXP = 300;
        public int PositionXP = 350;
        public int BonusXP = 83;

        public void Start()
        {
            MultiplayerTrophyViewController.PlayerPosition = PlayerPosition;
            MultiplayerTrophyViewController.InitialXP = InitialXP;
            MultiplayerTrophyViewController.PositionXP = PositionXP;
            MultiplayerTrophyViewController.BonusXP = BonusXP;

            // The parent is activated first because a child cannot be active in the hierarchy
            // while its parent is inactive.
            MultiplayerTrophyViewController.gameObject.transform.parent.gameObject.SetActive(true);
            MultiplayerTrophyViewController.gameObject.SetActive(true);
        }
    }
}
