namespace MapView.Data
{
    public delegate void ProgressAction(long totalBytesWritten, long totalBytesExpectedToWrite);

    public enum ParseEventType
    {
        AwaitQueryFailure = 1,
        DownloadImageFailure = 2
 
    }

    public enum ParseColumn
    {
        CoverImage,
        DetailImage,
        GuideFindImage,
       
        GuideFindHeaderImage
    }
}
