/*
 * Holds the sprite, character and vertex indices of one sprite.
 */
using UnityEngine;

namespace TMPro
{
    public struct TMP_SpriteInfo
    {
        public int spriteIndex;
        public int characterIndex;
        public int vertexIndex;
    }
}
