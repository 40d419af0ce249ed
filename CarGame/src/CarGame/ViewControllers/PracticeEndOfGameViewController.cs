/*
 * Shows the practice race result and offers going home or a rematch. Whenever it is enabled with
 * an empty tank, it covers itself with the fuel overlay.
 */
using CarGame.Level;
using CarGame.UI;
using TMPro;
using UnityEngine;

namespace CarGame.ViewControllers
{
    public class PracticeEndOfGameViewController : MonoBehaviour
    {
        public TextMeshProUGUI LevelName;
        public PlayerResultSprite PlayerResultSprite;

        public GameObject OutOfFuelOverlay;

        private bool isLoadingScene;

        public void Awake()
        {
        }

        public void OnEnable()
        {
            // With back disabled and no resume action, the screen returns only after a refuel.
            OutOfFuelViewController.MaybeShowOutOfFuelOverlay(gameObject, OutOfFuelOverlay, null, enableBack: false);
        }

        public void SetRaceResults(Game.RaceResults results)
        {
            LevelName.text = results.LevelName;
            // Only the first entry is shown, so the list must not be empty.
            PlayerResultSprite.ShowResult(results.PlayerResults[0]);
        }

        public void OnHomeTapped()
        {
            // The flag is not cleared, so the first tap of either button wins.
            if (!isLoadingScene)
            {
                // Can't press both home and rematch
                isLoadingScene = true;
                LevelLoader.GotoMainMenu();
            }
        }

        public void OnRematchTapped()
        {
            if (!isLoadingScene)
            {
                // Can't press both home and rematch
                isLoadingScene = true;
                LevelLoader.LoadLevel(LevelLoader.CurrentLevel);
            }
        }
    }
}
