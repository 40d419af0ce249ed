/*
 * Masking offset given either as Percentage, the zero default, or as Pixel.
 */
namespace TMPro
{
    public enum MaskingOffsetMode { Percentage, Pixel }
}
