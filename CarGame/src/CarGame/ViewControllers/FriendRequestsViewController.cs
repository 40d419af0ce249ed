/*
 * Shows a button for pending friend requests and handles replies to them. OnEnable subscribes to
 * the request manager, starts it and shows its current list. Tapping the button asks about the
 * first request in a Yes/No dialog, and the answer is sent through the REST API. The button starts
 * hidden and transparent.
 */
using System.Collections.Generic;
using CarGame.Model;
using CarGame.Network;
using CarGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.ViewControllers
{
  public partial class FriendRequestsViewController : MonoBehaviour
  {
    public Image ButtonImage;
    public Image Badge;
    public Text BadgeText;
    public ToastPresenter ToastPresenter;

    List<FriendRequest> currentFriendRequests;

    /// <summary>
    /// On success, an accepted request also registers the user as an online friend; a refused one
    /// registers nothing. Failure messages are shown in an OK dialog.
    /// </summary>
    public static void RespondToFriendRequest(FriendRequest friendRequest, bool accept)
    {
      RestApi.Instance.RespondToFriendRequest(accept, friendRequest.RequestId, delegate
      {
        if (accept) {
          GameRequestsManager.Instance.RegisterNewOnlineFriend(friendRequest.UserId, friendRequest.Username);
        }
      }, delegate(string err)
                                                        {
        ModalDialog.ShowModalDialogWithOkButton(err);
      });
    }

    /// <summary>
    /// Makes the button, badge and badge text fully transparent and hides the button until requests
    /// arrive.
    /// </summary>
    public void Awake()
    {
      ButtonImage.color = new Color(1, 1, 1, 0);
      Badge.color = new Color(1, 1, 1, 0);
      BadgeText.color = new Color(1, 1, 1, 0);
      ButtonImage.gameObject.SetActive(false);
    }

    public void OnEnable()
    {
      // Unsubscribed in OnDisable, so the view only updates while it is enabled.
      GameRequestsManager.Instance.OnFriendRequestsChanged += UpdateFriendRequests;

      GameRequestsManager.Instance.Start();

      UpdateFriendRequests(GameRequestsManager.Instance.PendingFriendRequests);
    }

    public void OnDisable()
    {
      GameRequestsManager.Instance.OnFriendRequestsChanged -= UpdateFriendRequests;
    }

    public void ButtonTapped()
    {
      if (currentFriendRequests != null)
      {
        // Only the first request is offered, and its toast is removed as soon as the dialog opens,
        // before the user answers.
        var friendRequest = currentFriendRequests[0];
        string text = string.Format("Do you want to be friends with {0}?", friendRequest.Username);
        ModalDialog.ShowModalDialog(text, new ModalDialog.ButtonTextAndEvent[]
                                    {
          new ModalDialog.ButtonTextAndEvent("Yes", delegate
          {
            RespondToFriendRequest(friendRequest, true);
          }),
          new ModalDialog.ButtonTextAndEvent("No", delegate
          {
            RespondToFriendRequest(friendRequest, false);
          })
        });
        this.ToastPresenter.RemoveToastForFriendRequestFrom(friendRequest.Username);
      }
    }

    void HideButton()
    {
      ButtonImage.gameObject.SetActive(false);
    }
  }
}
