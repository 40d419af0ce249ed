using UnityEngine.UI;

namespace CarGame.UI
{
    /// <summary>
    /// An opponent's marker, labelled with the opponent's username.
    /// </summary>
    public class RemotePlayerIndicator : PlayerIndicator
    {
        public Text UsernameText;

        public void SetUsername(string username)
        {
            UsernameText.text = username;
        }
    }
}
