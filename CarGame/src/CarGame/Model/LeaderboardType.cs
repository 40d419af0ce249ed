/*
 * Leaderboard scopes; Global is zero and so is the enum's default.
 */
namespace CarGame.Model
{
    public enum LeaderboardType
    {
        Global,
        Weekly,
        Friends,
    }
}
