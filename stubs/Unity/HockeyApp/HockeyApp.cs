// Stand-in for the HockeyApp SDK (HockeyAppAndroid and HockeyAppIOS): there is no beta distribution, so checking
// for an update does nothing.

public static class HockeyAppAndroid
{
    public static void CheckForUpdate()
    {
    }
}

public static class HockeyAppIOS
{
    public static void CheckForUpdate()
    {
    }
}
