/*
 * Contract for a list of level buttons that can be cleared and appended to.
 */
using CarGame.UI;

namespace CarGame.Views
{
    public interface ILeaderboardMenuView
    {
        void ClearLevelList();
        void AddLevelButton(IShortSceneryButton button);
    }
}
