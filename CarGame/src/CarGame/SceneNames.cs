/*
 * Scene name constants; the main menu scene is named Menus.
 */
namespace CarGame
{
    public static class SceneNames
    {
        public const string PhysicsTest = "PhysicsTest";

        public const string Game = "Game";

        public const string MainMenu = "Menus";
    }
}
