/*
 * Result of checking a media file: usable, no filename, or file missing.
 */
namespace MapView.Data.Repository.Models
{
    public enum MediaStatus
    {
        OK,
        NoFilename,
        FileNotFound
    }
}
