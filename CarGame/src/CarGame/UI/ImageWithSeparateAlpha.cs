using UnityEngine.UI;

namespace CarGame.UI
{
    /// <summary>
    /// The image of avatars and replay thumbnails; callers use it as a plain Image and set only
    /// its sprite.
    /// </summary>
    public class ImageWithSeparateAlpha : Image
    {
    }
}
