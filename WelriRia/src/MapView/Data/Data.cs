/*
 * Declares a progress callback that takes the total bytes written and the total bytes expected,
 * plus enums for failure kinds and image columns.
 */
namespace MapView.Data
{
    public delegate void ProgressAction(long totalBytesWritten, long totalBytesExpectedToWrite);

    public enum ParseEventType
    {
        /// <summary>
        /// Failure codes start at 1, so a default value of zero matches no member.
        /// </summary>
        AwaitQueryFailure = 1,
        DownloadImageFailure = 2,
        NetworkAccessError = 3,
        NetworkAccessException = 4,
        ParseNetworkConnectionFailed = 5,
        ParseUnknownError = 6
 
    }

    public enum ParseColumn
    {
        CoverImage,
        DetailImage,
        GuideFindImage,
       
        GuideFindHeaderImage
    }
}
