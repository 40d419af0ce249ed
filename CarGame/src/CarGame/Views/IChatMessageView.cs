/*
 * Contract for one chat message entry, with message text, a username, and an avatar loaded from a
 * user id and a username.
 */
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace CarGame.Views
{
    public interface IChatMessageView
    {
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Field must be named as in the Component class")]
        GameObject gameObject { get; }

        void SetMessage(string message);
        void SetUsername(string username);
        void LoadAvatarImage(string userId, string username);
    }
}
