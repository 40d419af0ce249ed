using CarGame.Game;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI
{
    /// <summary>
    /// One row of race results: the player's name and race time, and badges the owner switches
    /// on and off.
    /// </summary>
    public class PlayerResultSprite : MonoBehaviour
    {
        public Text PlayerNameText;
        public Text RaceTimeText;
        public Image ChatBadge;
        public Image RematchBadge;
        public Image DisconnectedBadge;

        /// <summary>
        /// The username last shown; null until ShowResult.
        /// </summary>
        public string PlayerName { get; private set; }

        /// <summary>
        /// A player who did not finish (position 0) is shown with "DNF" for a time. The badges are
        /// left as they are.
        /// </summary>
        public void ShowResult(PlayerResult playerResult)
        {
            PlayerName = playerResult.Username;
            PlayerNameText.text = playerResult.Username;
            RaceTimeText.text = playerResult.Position > 0 ? RaceTime.FormatTime(playerResult.RaceTime) : "DNF";
        }

        public void MarkPlayerAsDisconnected()
        {
            DisconnectedBadge.gameObject.SetActive(true);
        }
    }
}
