/*
 * Holds the leaderboard's list of level buttons inside a scroll view. It only clears the list and
 * adds buttons to it.
 */
using CarGame.Network;
using CarGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.Views
{
    public class LeaderboardMenuView : MonoBehaviour, ILeaderboardMenuView
    {
        public RectTransform LevelScrollViewContent;

        public void Awake()
        {
        }

        public void ClearLevelList()
        {
            var list = LevelScrollViewContent.transform;
            // The count is read once; because Destroy is deferred, the children stay in place
            // until the frame ends.
            var count = list.childCount;
            for (int i = 0; i < count; ++i)
            {
                Destroy(list.GetChild(i).gameObject);
            }
        }

        public void AddLevelButton(IShortSceneryButton button)
        {
            // Parents the button under the scroll content while keeping its local layout values.
            button.gameObject.transform.SetParent(LevelScrollViewContent.transform, false);
        }
    }
}
