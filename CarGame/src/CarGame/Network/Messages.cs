/*
 * Holds user-facing error texts for network operations. The lobby server locator reports
 * ConnectionError when asking for the server list throws.
 */
namespace CarGame.Network
{
    public static class Messages
    {
        public static string ConnectionError = "Couldn't connect to server.\nCheck your network settings and try again.";
        public static string WrongUsernameOrPassword = "Invalid username or password entered.";
        public static string NoLobbyServers = "Couldn't find a server to play on.\nPlease try again later.";
        public static string UnknownContent = "You have to update Race Day in order to play this round.";
        public static string NotificationTimeout = "Time out while turning on notifications. Please try again later.";
    }
}
