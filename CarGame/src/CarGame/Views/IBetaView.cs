/*
 * Contract for the beta-user UI: a welcome dialog, a label, a forum button, a numbered badge, and
 * opening a URL in a browser.
 */
namespace CarGame.Views
{
    public interface IBetaView
    {
        void ShowBetaWelcomeDialog(string text);
        void ShowBetaLabel(bool visible);
        void ShowBetaForumButton(bool visible);
        void ShowBetaBadge(int numberForBadge);
        void HideBetaBadge();
        void OpenUrlInBrowser(string url);
    }
}
