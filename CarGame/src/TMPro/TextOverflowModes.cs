/*
 * Six overflow modes; Overflow is zero and the others count up from it.
 */
namespace TMPro
{
    public enum TextOverflowModes { Overflow = 0, Ellipsis, Masking, Truncate, ScrollRect, Page}
}
