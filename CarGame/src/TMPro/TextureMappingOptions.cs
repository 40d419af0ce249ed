/*
 * Four texture mapping options, with Character as the zero default.
 */
namespace TMPro
{
    public enum TextureMappingOptions { Character, Line, Paragraph, MatchAspect }
}
