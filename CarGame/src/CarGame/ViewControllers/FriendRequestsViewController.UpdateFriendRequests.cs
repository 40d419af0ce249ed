using System.Collections.Generic;
using CarGame.Model;
using DG.Tweening;

namespace CarGame.ViewControllers
{
  public partial class FriendRequestsViewController
  {
    private const float ButtonFadeInDuration = 0.3f;

    /// <summary>
    /// Keeps the pending requests for ButtonTapped and shows their number on the badge; with none
    /// pending, the list is dropped and the button hidden. A hidden button fades in when shown.
    /// </summary>
    void UpdateFriendRequests(List<FriendRequest> friendRequests)
    {
      if (friendRequests.Count == 0)
      {
        currentFriendRequests = null;
        HideButton();
        return;
      }

      currentFriendRequests = friendRequests;
      BadgeText.text = friendRequests.Count.ToString();
      if (!ButtonImage.gameObject.activeSelf)
      {
        ButtonImage.gameObject.SetActive(true);
        ButtonImage.DOFade(1f, ButtonFadeInDuration);
        Badge.DOFade(1f, ButtonFadeInDuration);
        BadgeText.DOFade(1f, ButtonFadeInDuration);
      }
    }
  }
}
