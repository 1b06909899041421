/*
 * Tracks guide zip transfers in one static list shared across threads, with entries identified by
 * guide id and file type or by their link. Start adds an entry and then asks
 * WelriRiaDownloadService to fetch DownloadLink. The entry stays listed until UnzipDownloadedFile
 * or CancelDownload removes it, so IsDownloading is also true while the file is being unzipped.
 * UnzipDownloadedFile raises OnComplete only for entries that were not cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using WelriRia;
using MapView.Data.Repository.InternalDataModels;
using MapView.Utils;

namespace MapView.Data
{
    // one zip file of a guide, transferred by WelriRiaDownloadService
    public class DownloadAmazonFile
    {
        // files being downloaded or unzipped
        private static readonly List<DownloadAmazonFile> Downloads = new List<DownloadAmazonFile>();

        public int GuideId { get; private set; }
        public GuideFileType GuideFileType { get; private set; }
        public string DownloadLink { get; private set; }
        public long FileSize { get; set; }
        public long TotalBytesWritten { get; set; }
        public long TotalBytesExpectedToWrite { get; set; }
        public bool Cancelling { get; private set; }
        public int InternetVersionAllGuides { get; set; }

        public event Action OnComplete;

        public string GuideFullPath => GuidePath.CreateFullPath(GuideId);
        public string TempDownloadPath => GetTempPath(GuideId);

        internal DownloadAmazonFile(int guideId, GuideFileType guideFileType, string downloadHost)
        {
            GuideId = guideId;
            GuideFileType = guideFileType;
            // The link is the host string followed directly by the zip name, so the host must
            // already end with the separator the URL needs.
            DownloadLink = downloadHost + GetFilename();
        }

        public string GetFilename()
        {
            switch (GuideFileType)
            {
                case GuideFileType.Audio: return "audio.zip";
                case GuideFileType.Map: return "map.zip";
                // The AllGuides type yields "all.zip". Guide, and any type not listed, falls back
                // to "guide.zip".
                case GuideFileType.AllGuides: return AllGuides.GetAllFolderName() + ".zip";
                default: return "guide.zip";
            }
        }

        public int GetProgress()
        {
            // The multiplication is done in long before the cast, and integer division truncates:
            // 512 of 2048 bytes gives 25. The result is 0 while the expected size is unknown (0 or
            // less).
            return TotalBytesExpectedToWrite > 0 ? (int)(100 * TotalBytesWritten / TotalBytesExpectedToWrite) : 0;
        }

        public static void DownloadFile(int guideId, GuideFileType guideFileType)
        {
            // A request for a guide and file type that is already listed returns without starting
            // a second transfer.
            if (IsDownloading(guideId, guideFileType))
            {
                return;
            }

            new DownloadAmazonFile(guideId, guideFileType, JaApp.AppInstance.DataService.GetDownloadHost(guideId)).Start();
        }

        internal void Start()
        {
            lock (Downloads)
            {
                // The entry is added before the service is started, so IsDownloading and
                // GetDownloadFromTask already see it while the request is pending.
                Downloads.Add(this);
            }

            var intent = new Intent(Application.Context, typeof(WelriRiaDownloadService));
            intent.SetAction(WelriRiaDownloadService.ActionDownload);
            // The "params" extra is a flat array of alternating keys and values.
            intent.PutExtra("params", new[] { "DOWNLOAD_URL", DownloadLink, "GUIDE_ID", GuideId.ToString() });
            Application.Context.StartService(intent);

            if (AppWideCode.InternalMode)
            {
                Logger.Log(Lg.Downloading, "Download " + DownloadLink + " started");
            }
        }

        public static DownloadAmazonFile GetDownload(int guideId, GuideFileType guideFileType)
        {
            lock (Downloads)
            {
                return Downloads.FirstOrDefault(d => d.GuideId == guideId && d.GuideFileType == guideFileType);
            }
        }

        public static bool IsDownloading(int guideId, GuideFileType guideFileType)
        {
            return GetDownload(guideId, guideFileType) != null;
        }

        public static DownloadAmazonFile GetDownloadFromTask(string url)
        {
            lock (Downloads)
            {
                // Matches the full link exactly. If two entries share a link, the first one in the
                // list is returned.
                return Downloads.FirstOrDefault(d => d.DownloadLink == url);
            }
        }

        // guides whose guide or audio file is on its way, by guide id
        public static Dictionary<int, DownloadAmazonFile> GetProgressDownloads()
        {
            var progressDownloads = new Dictionary<int, DownloadAmazonFile>();
            lock (Downloads)
            {
                // Map and AllGuides transfers are left out. When a guide has both a guide and an
                // audio entry, the later one in the list wins for that id.
                foreach (var download in Downloads.Where(d => d.GuideFileType == GuideFileType.Guide || d.GuideFileType == GuideFileType.Audio))
                {
                    progressDownloads[download.GuideId] = download;
                }
            }
            return progressDownloads;
        }

        public static void CancelDownload(int guideId)
        {
            List<DownloadAmazonFile> cancelled;
            lock (Downloads)
            {
                // Every entry of the guide is copied and removed under the lock, so the service
                // calls below run outside it.
                cancelled = Downloads.Where(d => d.GuideId == guideId).ToList();
                Downloads.RemoveAll(d => d.GuideId == guideId);
            }

            foreach (var download in cancelled)
            {
                // Setting Cancelling stops a pending UnzipDownloadedFile from raising OnComplete.
                // A failing service call is logged and the loop goes on to the next entry.
                download.Cancelling = true;
                try
                {
                    WelriRiaDownloadService.Cancel(download.DownloadLink);
                }
                catch (Exception exc)
                {
                    Logger.LogExceptions(Lg.Downloading, exc);
                }
            }

            // The guide's temporary folder is deleted even when some cancel calls failed.
            DeleteTempPath(guideId);
        }

        public void UnzipDownloadedFile()
        {
            // The entry stays listed until unzipping returns, so the guide still counts as
            // downloading during that step.
            Unzip.UnzipGuide(this);

            lock (Downloads)
            {
                Downloads.Remove(this);
            }

            if (!Cancelling)
            {
                OnComplete?.Invoke();
            }
        }

        private static string GetTempPath(int guideId)
        {
            // There is one folder per guide id, such as "g42" under the Tmp folder, shared by all
            // file types of that guide. DeleteTempPath therefore clears them all together.
            return Path.Combine(GuidePath.GetFolderFromType(FolderType.Tmp), "g" + guideId);
        }

        public static void DeleteTempPath(int guideId)
        {
            string tempPath = GetTempPath(guideId);
            if (Directory.Exists(tempPath))
            {
                // Deletes recursively. When the folder does not exist, nothing happens.
                Directory.Delete(tempPath, true);
            }
        }
    }
}
