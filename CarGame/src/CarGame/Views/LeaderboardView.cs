using UnityEngine;
using UnityEngine.UI;

namespace CarGame.Views
{
    /// <summary>
    /// Leaderboard list with its heading, counts and the all-time, weekly and friends tabs. The
    /// highlighted tab is the one that cannot be tapped. Each row is a copy of ListItemPrefab,
    /// with Texts in the children named "Position", "Name" and "Time" and a "Highlight" child
    /// shown for the player's own row.
    /// </summary>
    public class LeaderboardView : MonoBehaviour, ILeaderboardView
    {
        public GameObject WaitingIndicator;
        public Text HeadingText;
        public Text PlayerCountText;
        public Text ErrorText;
        public Button AllTimeButton;
        public Button WeeklyButton;
        public Button FriendsButton;
        public RectTransform ListContent;
        public GameObject ListItemPrefab;

        public void Awake()
        {
        }

        public void ShowWaitingIndicator(bool visible)
        {
            WaitingIndicator.SetActive(visible);
        }

        public void SetHeadingText(string text)
        {
            HeadingText.text = text;
        }

        public void SetPlayerCountText(string text)
        {
            PlayerCountText.text = text;
        }

        public void SetErrorText(string text)
        {
            ErrorText.text = text;
        }

        public void HighlightAllTimeButton()
        {
            Highlight(AllTimeButton);
        }

        public void HighlightWeeklyButton()
        {
            Highlight(WeeklyButton);
        }

        public void HighlightFriendsButton()
        {
            Highlight(FriendsButton);
        }

        public void ClearList()
        {
            var list = ListContent.transform;
            // Destroy is deferred, so the children stay in place during the loop.
            for (int i = 0; i < list.childCount; ++i)
            {
                Destroy(list.GetChild(i).gameObject);
            }
        }

        public void AddListItem(string position, string name, string time, bool highlighted)
        {
            var listItem = Instantiate(ListItemPrefab);
            // false keeps the row's local layout under the list.
            listItem.transform.SetParent(ListContent.transform, false);
            SetText(listItem, "Position", position);
            SetText(listItem, "Name", name);
            SetText(listItem, "Time", time);
            listItem.transform.Find("Highlight").gameObject.SetActive(highlighted);
        }

        private static void SetText(GameObject listItem, string childName, string text)
        {
            listItem.transform.Find(childName).GetComponent<Text>().text = text;
        }

        private void Highlight(Button button)
        {
            AllTimeButton.interactable = button != AllTimeButton;
            WeeklyButton.interactable = button != WeeklyButton;
            FriendsButton.interactable = button != FriendsButton;
        }
    }
}
