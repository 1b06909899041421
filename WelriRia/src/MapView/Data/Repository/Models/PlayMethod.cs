/*
 * Ways playback is started, numbered from 1, so zero matches none.
 */
namespace MapView.Data.Repository.Models
{
    public enum PlayMethod
    {
        Gps = 1,
        Manual = 2,
        Intro = 3,
        BonusDialog = 4,
        BonusScreen = 5,
        BonusMarker = 6,
        Preview = 7
    }
}
