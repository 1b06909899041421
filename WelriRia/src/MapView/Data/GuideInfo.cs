/*
 * Runs a guide download in two steps: the guide zip, then the audio zip, which starts only when
 * the guide zip has completed. A static dictionary keyed by the guide's folder path holds the
 * guides in progress. StartDownloadGuide adds a guide to it, and AudioFileComplete or
 * CancelDownloading remove it. CreateGuideInfo must come first: it refuses guides that are already
 * registered and looks up both file sizes with blocking requests.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using WelriRia;
using MapView.Data.Repository.InternalDataModels;
using MapView.Utils;

namespace MapView.Data
{
    // a guide being downloaded: its guide file first, then its audio file
    public class GuideInfo
    {
        // guides being downloaded, by guide folder
        private static readonly Dictionary<string, GuideInfo> Downloading = new Dictionary<string, GuideInfo>();

        /// <summary>
        /// Set by CancelDownloading so that a guide zip which completes afterwards does not start
        /// the audio transfer.
        /// </summary>
        private bool _cancelled;

        public int GuideId { get; private set; }
        public string GuideFullPath { get; private set; }
        public DownloadAmazonFile GuideDownloadFile { get; private set; }
        public DownloadAmazonFile AudioDownloadFile { get; private set; }

        public event EventHandler DownloadComplete;

        private GuideInfo(int guideId, string url)
        {
            GuideId = guideId;
            GuideFullPath = GuidePath.CreateFullPath(guideId);
            // Both files use the same host. DownloadAmazonFile appends "guide.zip" or "audio.zip"
            // to it.
            GuideDownloadFile = new DownloadAmazonFile(guideId, GuideFileType.Guide, url);
            AudioDownloadFile = new DownloadAmazonFile(guideId, GuideFileType.Audio, url);
        }

        public static GuideInfo CreateGuideInfo(int guideId, string url, EventHandler downloadComplete)
        {
            if (IsDownloading(guideId))
            {
                // Callers get null when the guide is already registered, so they must check the
                // result.
                return null;
            }

            var guideInfo = new GuideInfo(guideId, url);
            // Two HEAD requests run one after the other, and the calling thread waits for both.
            guideInfo.GuideDownloadFile.FileSize = GetFileSize(guideInfo.GuideDownloadFile.DownloadLink);
            guideInfo.AudioDownloadFile.FileSize = GetFileSize(guideInfo.AudioDownloadFile.DownloadLink);

            if (downloadComplete != null)
            {
                guideInfo.DownloadComplete += downloadComplete;
            }

            return guideInfo;
        }

        // size the server gives for a file, 0 when it does not answer
        private static long GetFileSize(string url)
        {
            try
            {
                var client = JaApp.AppInstance.HttpClientProvider.GetClient();
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Head, url))
                using (var response = Task.Run(() => client.SendAsync(requestMessage)).Result)
                {
                    // A non-success status or a missing Content-Length header gives 0.
                    if (response.IsSuccessStatusCode && response.Content.Headers.ContentLength.HasValue)
                    {
                        return response.Content.Headers.ContentLength.Value;
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogExceptions(Lg.Downloading, exc);
            }

            return 0;
        }

        public static void StartDownloadGuide(GuideInfo guideInfo)
        {
            lock (Downloading)
            {
                // The indexer replaces any earlier entry for the same folder instead of throwing.
                Downloading[guideInfo.GuideFullPath] = guideInfo;
            }

            GuideData.Save(guideInfo);

            // Both handlers are attached before the first transfer starts. Only the guide zip
            // starts here; GuideFileComplete starts the audio zip.
            guideInfo.GuideDownloadFile.OnComplete += guideInfo.GuideFileComplete;
            guideInfo.AudioDownloadFile.OnComplete += guideInfo.AudioFileComplete;
            guideInfo.GuideDownloadFile.Start();
        }

        private void GuideFileComplete()
        {
            if (!_cancelled)
            {
                AudioDownloadFile.Start();
            }
        }

        private void AudioFileComplete()
        {
            lock (Downloading)
            {
                // The guide is removed before DownloadComplete is raised, so handlers already see
                // IsDownloading as false.
                Downloading.Remove(GuideFullPath);
            }

            DownloadComplete?.Invoke(this, EventArgs.Empty);
        }

        public void CancelDownloading()
        {
            // The flag is set first so that GuideFileComplete, if it runs later, does not start
            // the audio transfer.
            _cancelled = true;

            lock (Downloading)
            {
                Downloading.Remove(GuideFullPath);
            }

            // Cancels every transfer listed for this guide id, not only the guide and audio ones.
            DownloadAmazonFile.CancelDownload(GuideId);
        }

        public static GuideInfo GetDownloading(string guideFolder)
        {
            lock (Downloading)
            {
                GuideInfo guideInfo;
                Downloading.TryGetValue(guideFolder, out guideInfo);
                return guideInfo;
            }
        }

        public static GuideInfo GetDownloading(int guideId)
        {
            // The id is turned into the same folder path used as the dictionary key, so both
            // overloads reach the same entry.
            return GetDownloading(GuidePath.CreateFullPath(guideId));
        }

        public static bool IsDownloading(string guideFolder)
        {
            return GetDownloading(guideFolder) != null;
        }

        public static bool IsDownloading(int guideId)
        {
            return GetDownloading(guideId) != null;
        }
    }
}
