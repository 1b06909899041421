/*
 * Two play-frequency enums share names but not values, so integer casts between them do not keep
 * the names.
 */
namespace MapView.Data.Repository.Models
{
    public enum WhenToPlay
    {
        PlayAlways = -1,
        PlayNever = 0,
        PlayFirstTimeOnly = 1,
        PlaySecondAndEveryTime = 2
    }
    public enum WhenToPlayDialog
    {
        PlayAlways,
        PlayNever,
        PlayFirstTimeOnly,
        PlaySecondAndEveryTime
    }
}
