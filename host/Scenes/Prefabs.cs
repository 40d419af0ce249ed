// Part of the start: the prefabs that the game's code loads, registered with the Resources stand-in.
namespace CarGame.Host
{
    public static class Prefabs
    {
        public static void Register()
        {
            MenuPrefabs.Register();
            GamePrefabs.Register();
        }
    }
}
