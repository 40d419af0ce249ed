/*
 * Masking can be off, hard or soft, with MaskOff as the zero default.
 */
namespace TMPro
{
    public enum MaskingTypes { MaskOff, MaskHard, MaskSoft }
}
