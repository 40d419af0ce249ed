/*
 * Three body types: Static, Kinematic and Dynamic, with Static as the zero default.
 */
namespace CarGame.Rube
{
    public enum RubeBodyType
    {
        Static,
        Kinematic,
        Dynamic
    }
}
