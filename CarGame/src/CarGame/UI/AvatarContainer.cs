/*
 * Picks a sprite for a username from its hash modulo the sprite count; the uint cast keeps
 * negative hashes in range.
 */
using UnityEngine;

namespace CarGame.UI
{
    public class AvatarContainer : MonoBehaviour
    {
        public Sprite[] Avatars;

        public Sprite GetRobotAvatar(string username)
        {
            return this.Avatars[(uint)username.GetHashCode() % this.Avatars.Length];
        }
    }
}
