/*
 * Fourteen named values, from PlayerCSV at 0 to GPS at 13, in declaration order.
 */
namespace MapView.Utils
{
    public enum Lg
    {
        PlayerCSV,
        Location,
        Common,
        Downloading,
        Logger,
        Play,
        NSError,
        Saving,
        path,
        Freezing,
        Diagnostic,
        GuideFromParse,
        SigninCheck,
        GPS
    }
}
