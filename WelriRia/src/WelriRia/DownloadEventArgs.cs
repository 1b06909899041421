/*
 * Carries the details of one download event to its handlers. The event kind, the URL and the byte
 * counts can be read from outside, while the context, intent, download id and file path stay
 * private. The constructor sets every value.
 */
using System;

using Android.App;
using Android.Content;

namespace WelriRia
{
    public class DownloadEventArgs : EventArgs
    {
        private Context DownloadContext { get; set; }
        private Intent DownloadIntent { get; set; }
        public long ReceivedBytes { get; private set; }
        public long TotalBytes { get; private set; }
        public DownloadStatus DownloadEventType { get; private set; }
        private long DownloadId { get; set; }
        public string DownloadUrl { get; private set; }
        private string DownloadedFilePath { get; set; }
      
        /// <summary>
        /// Stores each argument as given without checking it, so null context, intent or strings
        /// pass straight through.
        /// </summary>
        public DownloadEventArgs (DownloadStatus downloadEventType, Context context, Intent intent, string downloadedFilePath, string url, long downloadId, long receivedBytes, long totalBytes)
        {
            DownloadEventType = downloadEventType;
            DownloadContext = context;
            DownloadIntent = intent;
            DownloadId = downloadId;
            DownloadUrl = url;
            ReceivedBytes = receivedBytes;
            TotalBytes = totalBytes;
            DownloadedFilePath = downloadedFilePath;
        }
    }
}
