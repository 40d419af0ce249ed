/*
 * A text element is either a Character, the zero default, or a Sprite.
 */
namespace TMPro
{
    public enum TMP_TextElementType { Character, Sprite }
}
