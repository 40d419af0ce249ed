/*
 * Two fade directions, with Out declared first, so Out is the zero default.
 */
namespace CarGame.Rendering
{
    public enum FadeDirection
    {
        Out,
        In
    }
}
