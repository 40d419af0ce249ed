/*
 * DontRender clears every bit, while Render sets all eight low bits as 0xFF.
 */
namespace TMPro
{
    public enum TextRenderFlags { DontRender = 0x0, Render = 0xFF };
}
