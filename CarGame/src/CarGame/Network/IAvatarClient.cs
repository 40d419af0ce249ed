using CarGame.UI;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.Network
{
    public interface IAvatarClient
    {
        /// <summary>
        /// Coroutine; the sprite or error arrives through successCallback or failureCallback, not
        /// through the enumerator.
        /// </summary>
        IEnumerator UpdateSpriteWithAvatar(string userId, string username, System.Action<Sprite> successCallback, System.Action<string> failureCallback, AvatarContainer avatarContainer = null);
    }
}
