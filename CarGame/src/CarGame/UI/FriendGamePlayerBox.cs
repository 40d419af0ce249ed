using CarGame.Model;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI
{
    /// <summary>
    /// A seat in the friend game lobby: empty, or holding a player's name.
    /// </summary>
    public class FriendGamePlayerBox : MonoBehaviour
    {
        public GameObject PlayerBox;
        public GameObject EmptyBox;
        public Text PlayerNameText;

        public void ShowAsEmpty()
        {
            EmptyBox.SetActive(true);
            PlayerBox.SetActive(false);
        }

        public void ShowPlayer(Player player)
        {
            EmptyBox.SetActive(false);
            PlayerBox.SetActive(true);
            PlayerNameText.text = player.Username;
        }
    }
}
