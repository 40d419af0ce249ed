using UnityEngine;

/// <summary>
/// Resizes textures in place.
/// </summary>
public static class TextureScale
{
    /// <summary>
    /// Bilinear resampling: each new pixel's centre is mapped onto the old texture and its colour
    /// is mixed from the four old pixels around that point.
    /// </summary>
    public static void Bilinear(Texture2D texture, int width, int height)
    {
        Color[] oldPixels = texture.GetPixels();
        int oldWidth = texture.width;
        int oldHeight = texture.height;
        var newPixels = new Color[width * height];

        for (int y = 0; y < height; y++)
        {
            float oldY = Mathf.Clamp((y + 0.5f) * oldHeight / height - 0.5f, 0, oldHeight - 1);
            int y0 = (int)oldY;
            int y1 = Mathf.Min(y0 + 1, oldHeight - 1);
            float ty = oldY - y0;

            for (int x = 0; x < width; x++)
            {
                float oldX = Mathf.Clamp((x + 0.5f) * oldWidth / width - 0.5f, 0, oldWidth - 1);
                int x0 = (int)oldX;
                int x1 = Mathf.Min(x0 + 1, oldWidth - 1);
                float tx = oldX - x0;

                Color bottom = Color.Lerp(oldPixels[y0 * oldWidth + x0], oldPixels[y0 * oldWidth + x1], tx);
                Color top = Color.Lerp(oldPixels[y1 * oldWidth + x0], oldPixels[y1 * oldWidth + x1], tx);
                newPixels[y * width + x] = Color.Lerp(bottom, top, ty);
            }
        }

        texture.Resize(width, height, texture.format, false);
        texture.SetPixels(newPixels);
        texture.Apply();
    }
}
