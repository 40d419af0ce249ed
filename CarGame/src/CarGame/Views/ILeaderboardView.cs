/*
 * Contract for a leaderboard screen: a waiting indicator, texts, three highlightable period
 * buttons and a row list.
 */
namespace CarGame.Views
{
    public interface ILeaderboardView
    {
        void ShowWaitingIndicator(bool visible);
        void SetHeadingText(string text);
        void SetPlayerCountText(string text);
        void SetErrorText(string text);
        void HighlightAllTimeButton();
        void HighlightWeeklyButton();
        void HighlightFriendsButton();
        void ClearList();
        /// <summary>
        /// Every column arrives as a preformatted string, and the highlighted flag marks a single
        /// row.
        /// </summary>
        void AddListItem(string position, string name, string time, bool highlighted);
    }
}
