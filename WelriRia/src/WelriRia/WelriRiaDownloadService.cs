/*
 * Runs guide downloads through Android's DownloadManager and reports their progress to the rest of
 * the app. A start intent carrying a URL and a guide id enqueues a request that saves to
 * <guideId>.zip in the app's external files folder, and the DownloadManager id is recorded in a
 * static map keyed by URL. A one-second timer then polls every tracked download, copies its
 * progress into the matching DownloadAmazonFile, moves a finished file into the download's temp
 * folder, unzips it on a task and raises DownloadChanged. The start path, the timer and the static
 * Cancel each lock the map, and the service stops itself once nothing is left to track.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;

using Android.App;
using Android.Content;
using Android.Database;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;

using WelriRia.Utils.Android;

using MapView.Data;
using MapView.Data.Repository.InternalDataModels;
using MapView.Data.Repository.Models;
using MapView.Utils;

using Path = System.IO.Path;
using Thread = System.Threading.Thread;

namespace WelriRia
{
    [Service(Exported = false)]
    [IntentFilter(new[] { ActionDownload })]
    public class WelriRiaDownloadService : Service
    {
        // Intent action that OnStartCommand answers by starting a download.
        public const string ActionDownload = "com.welriria.welririaandroid.DownloadService";

        // Set in OnCreate; the timer reaches a ContentResolver through it when copying finished
        // files.
        private static WelriRiaDownloadService _theDownloadService;
        // URL to DownloadManager id for each download still being polled; a URL appears at most
        // once.
        private static Dictionary<string, long> _downloadManagerIds = new Dictionary<string, long>();
        private static NetworkStatusBroadcastReceiver _broadcastReceiver;

        // Polling period of the status timer, in milliseconds.
        private const long STATUS_INTERVAL = 1000;
         
        private static DownloadManager _downloadManager;

        private Timer _downloadStatusTimer;

        // Raised with a batch of reports after each poll, with a single report after each unzipped
        // success and with a failure report when a poll throws; it fires on timer or task threads,
        // not the UI thread.
        public static event DownloadEventHandler DownloadChanged;

        public delegate void DownloadEventHandler(object sender, List<DownloadEventArgs> e);

        public override void OnCreate()
        {
            base.OnCreate();

            _theDownloadService = this;

            ICursor cursorT = null;

            try
            {
                if (_downloadManager == null)
                {
                    _downloadManager = (DownloadManager)GetSystemService(DownloadService);
                }

                if (_downloadStatusTimer == null)
                {
                    _downloadStatusTimer = new Timer();
                }

                _downloadStatusTimer.Interval = STATUS_INTERVAL;
                // The timer is only wired up here; it starts ticking once StartDowloading enables
                // it.
                _downloadStatusTimer.Elapsed += this.DownloadStatusTimerElapsed;

                var intentFilter = new IntentFilter();
                intentFilter.AddAction(DownloadManager.ActionDownloadComplete);

                _broadcastReceiver = new NetworkStatusBroadcastReceiver();
                _broadcastReceiver.DownloadStatusChanged += BroadcastReceiverDownloadStatusChanged;

                Application.Context.RegisterReceiver(_broadcastReceiver, intentFilter);

                // remove all previous downloads.
                // (none while this process still tracks some: the service may have been stopped just as a new download came in)
                cursorT = _downloadManager.InvokeQuery(new DownloadManager.Query());

                cursorT.MoveToFirst();
                while (_downloadManagerIds.Count == 0 && !cursorT.IsAfterLast)
                {
                    _downloadManager.Remove(cursorT.GetInt(cursorT.GetColumnIndex(DownloadManager.ColumnId)));
                    cursorT.MoveToNext();
                }

                cursorT.Close();
            }
            catch (Exception exc)
            {
                // Setup failures go to analytics, noting whether the manager and the cursor had
                // been obtained.
                string message = "_downloadManager is NOT null";
                string message2 = "cursorT is NOT null";

                if(_downloadManager == null)
                {
                    message = "_downloadManager is null";
                }

                if (cursorT == null)
                {
                    message2 = "cursorT is null";
                }

                Dictionary<string, string> properties = new Dictionary<string, string>
                                                            {
                                                                { "_downloadManager", message },
                                                                { "cursorT", message2 }
                                                            };

                AnalyticsUtils.LogToInsight(exc, properties);
            }
        }

        [return: GeneratedEnum]
        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            if (intent != null)
            {
                if (AppWideCode.InternalMode)
                {
                    Log.Debug(Lg.Logger.ToString(),
                              "action " + intent.Action + " flags " + flags.ToString("X") + " startId " +
                              startId.ToString());
                }

                if (intent.Action == ActionDownload)
                {
                    string[] extra = intent.GetStringArrayExtra("params");
                    string downloadUrl = AndroidSpecificUtils.GetValueForValue("DOWNLOAD_URL", extra);
                    int guideId = Convert.ToInt32(AndroidSpecificUtils.GetValueForValue("GUIDE_ID", extra));

                    StartDowloading(downloadUrl, guideId);
                }
            }
            else
            {
                if (AppWideCode.InternalMode)
                {
                    Log.Debug(Lg.Logger.ToString(), "WelriRiaDownloadService.OnStartCommand intent was null, flags " + flags.ToString("X") + " startId " + startId.ToString());
                }
            }

            return StartCommandResult.NotSticky;
        }

        // One poll on the timer's thread-pool thread, holding the map's lock for the whole pass.
        // Each tracked id is queried, its byte counts are copied into its DownloadAmazonFile and
        // its status is acted on; one report per download is raised at the end.
        private void DownloadStatusTimerElapsed(object sender, ElapsedEventArgs e)
        {
            string downloadUrl = null;
            ICursor cursor2 = null;
            lock (_downloadManagerIds)
            try
            {
                DownloadManager.Query q = new DownloadManager.Query();
                List<DownloadEventArgs> eventArgsList = new List<DownloadEventArgs>();
                List<string> finishedIds = new List<string>();

                foreach (KeyValuePair<string, long> de in _downloadManagerIds)
                {
                    // Kept so the catch below knows which download was being handled; cleared at
                    // the end of each pass.
                    downloadUrl = de.Key;
                    q.SetFilterById(de.Value);

                    cursor2 = _downloadManager.InvokeQuery(q);

                    cursor2.MoveToFirst();
                    long bytesDownloaded = cursor2.GetLong(cursor2.GetColumnIndex(DownloadManager.ColumnBytesSoFar));
                    long totalSize = cursor2.GetLong(cursor2.GetColumnIndex(DownloadManager.ColumnTotalSizeBytes));
                    DownloadAmazonFile download = DownloadAmazonFile.GetDownloadFromTask(de.Key);

                    if (AppWideCode.InternalMode)
                    {
                        if (bytesDownloaded == totalSize || (download != null && download.TotalBytesExpectedToWrite <= 0))
                        {
                            Logger.Log(Lg.Downloading,
                                          "Received bytes " + bytesDownloaded + " Total bytes " + totalSize);
                        }
                    }

                    if (download != null)
                    {
                        // Sizes are filled once DownloadManager knows the total; e.g. a FileSize
                        // of 0 with a reported total of 2048 sets both sizes to 2048.
                        if ((download.FileSize == 0 || download.TotalBytesExpectedToWrite == 0) && totalSize > 0 &&
                            totalSize > 0)
                        {
                            download.FileSize = totalSize;
                            download.TotalBytesExpectedToWrite = totalSize;
                        }

                        if (bytesDownloaded > 0)
                        {
                            download.TotalBytesWritten = bytesDownloaded;
                        }
                    }

                    var status = (DownloadStatus)cursor2.GetInt(cursor2.GetColumnIndex(DownloadManager.ColumnStatus));

                    string uri = "";

                    switch (status)
                    {
                        case DownloadStatus.Successful:

                            // A finished download with no matching DownloadAmazonFile is just
                            // dropped from polling.
                            if (download == null)
                            {
                                finishedIds.Add(de.Key);
                                break;
                            }

                            if (AppWideCode.InternalMode)
                            {
                                Logger.Log(Lg.Downloading, "Download " + download.DownloadLink + " Succesfull!");
                            }

                            uri = _downloadManager.GetUriForDownloadedFile(de.Value).EncodedPath;

                            finishedIds.Add(de.Key);

                            // The timer is paused while the file is moved or copied and restarted
                            // after the unzip task has been started.
                            _downloadStatusTimer.Stop();

                            if (!Directory.Exists(download.TempDownloadPath))
                            {
                                Directory.CreateDirectory(download.TempDownloadPath);
                            }

                            // Below API 23 the downloaded file is moved directly by its path; from
                            // 23 on its content is copied through the ContentResolver and the
                            // DownloadManager entry is deleted afterwards.
                            if ((int)Build.VERSION.SdkInt < 23)
                            {
                                File.Move(uri, Path.Combine(download.TempDownloadPath, download.GetFilename()));
                            }
                            else
                            {
                                using (var inputStream = _theDownloadService.ContentResolver.OpenInputStream(_downloadManager.GetUriForDownloadedFile(de.Value)))
                                using (var outputStream = File.Create(Path.Combine(download.TempDownloadPath, download.GetFilename())))
                                {
                                    inputStream.CopyTo(outputStream);
                                }

                                _theDownloadService.ContentResolver.Delete(_downloadManager.GetUriForDownloadedFile(de.Value), null, null);
                            }

                            var param = new List<DownloadEventArgs>();
                            param.Add(new DownloadEventArgs(status, null, null, uri, de.Key, de.Value, bytesDownloaded, totalSize));

                            // For the all-guides file, completion records the downloaded version
                            // and the local time formatted as month-day-year-hour-minute-second.
                            if (download.GuideFileType == GuideFileType.AllGuides)
                            {
                                download.OnComplete += () =>
                                                           {
                                                               StateData.WriteAllGuideVersionAndDate(download.InternetVersionAllGuides.ToString(), DateTime.Now.ToString("MM-dd-yyyy-HH-mm-ss"));
                                                           };
                            }

                            System.Threading.Tasks.Task.Factory.StartNew(
                                () =>
                                    {
                                        // the listeners hear of the success from this tick, once it ends, before the file is unzipped and its OnComplete runs
                                        lock (_downloadManagerIds)
                                        {
                                        }

                                        if (AppWideCode.InternalMode)
                                        {
                                            Logger.Log(Lg.Downloading,
                                                          "Download " + download.DownloadLink + " Unzipping");
                                        }

                                        download.UnzipDownloadedFile();

                                        OnDownloadChanged(this, param);
                                    });

                            _downloadStatusTimer.Start();

                            break;
                        case DownloadStatus.Failed:
                            if (AppWideCode.InternalMode)
                            {
                                Logger.Log(Lg.Downloading, "Download " + download?.DownloadLink + " Failed");
                            }

                            // Failed downloads stop being polled; the batch report still carries
                            // their status.
                            finishedIds.Add(de.Key);

                            break;
                        // Paused and pending downloads stay in the map and are polled again on the
                        // next tick.
                        case DownloadStatus.Paused:
                            if (AppWideCode.InternalMode)
                            {
                                Logger.Log(Lg.Downloading, "Download " + download?.DownloadLink + " Paused");
                            }

                            break;
                        case DownloadStatus.Pending:
                            Logger.Log(Lg.Downloading, "Download " + download?.DownloadLink + " Pending");
                            break;
                        case DownloadStatus.Running:
                            break;
                    }

                    // Every polled download gets a report here, whatever its status; a success is
                    // reported again once it has been unzipped.
                    eventArgsList.Add(new DownloadEventArgs(status, null, null, uri, de.Key, de.Value, bytesDownloaded,
                                                            totalSize));

                    cursor2.Close();
                    downloadUrl = null;
                }

                // Entries are removed after the loop because a Dictionary cannot be changed while
                // it is being enumerated.
                foreach (string id in finishedIds)
                {
                    _downloadManagerIds.Remove(id);
                }

                OnDownloadChanged(this, eventArgsList);

                if (_downloadManagerIds.Count == 0)
                {
                    // With no downloads left, the service stops itself and polling ends; a new
                    // start intent enables the timer again.
                    StopSelf();
                    _downloadStatusTimer.Stop();

                    if (AppWideCode.InternalMode)
                    {
                        Logger.Log(Lg.Downloading, "_downloadStatusTimer stopped");
                    }
                }
            }
            catch (Exception exc)
            {
                if (AppWideCode.InternalMode)
                {
                    Logger.LogExceptions(Lg.Downloading, exc);
                }

                // The cursor of the download being handled is closed here, since the normal close
                // was skipped.
                cursor2?.Close();

                // the download that failed is no longer polled, and its callers hear of it
                if (downloadUrl != null && _downloadManagerIds.Remove(downloadUrl))
                {
                    OnDownloadChanged(this, new List<DownloadEventArgs> { new DownloadEventArgs(DownloadStatus.Failed, null, null, "", downloadUrl, 0, 0, 0) });
                }

                // Polling continues only while downloads remain.
                _downloadStatusTimer.Enabled = _downloadManagerIds.Count > 0;
            }
        }

        // Raises DownloadChanged with this service as sender; nothing happens when there are no
        // subscribers.
        private void OnDownloadChanged(object sender, List<DownloadEventArgs> e)
        {
            if (DownloadChanged != null)
            {
                DownloadChanged(this, e);
            }
        }

        // Returns no binder, so the service can only be started, not bound.
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        // Enqueues a DownloadManager request and tracks its id under the URL; if the URL is
        // already tracked, the new request is removed again so only one copy of the URL is polled.
        // The timer is then enabled.
        private void StartDowloading(string url, int guideId)
        {
            var request = CreateDowloadManagerRequest(url, guideId.ToString());

            long downloadManagerId = _downloadManager.Enqueue(request);

            lock (_downloadManagerIds)
            if (!_downloadManagerIds.ContainsKey(url))
            {
                _downloadManagerIds.Add(url, downloadManagerId);
            }
            else
            {
                // the url is already being downloaded: the second copy would never be polled
                _downloadManager.Remove(downloadManagerId);
            }

            lock (_downloadManagerIds)
            _downloadStatusTimer.Enabled = true;
        }

        // Returns 0 for a URL that is not tracked, the default that TryGetValue leaves.
        private static long GetDownloadId(string url)
        {
            long downloadID;
            _downloadManagerIds.TryGetValue(url, out downloadID);
            return downloadID;
        }

        // Removes the download from DownloadManager and stops polling it; being static, it needs
        // OnCreate to have set the manager first.
        public static void Cancel(string url)
        {
            lock (_downloadManagerIds)
            {
                _downloadManager.Remove(GetDownloadId(url));
                _downloadManagerIds.Remove(url);
            }
        }

        private static void BroadcastReceiverDownloadStatusChanged(object sender, EventArgs e)
        {
        }

        // Builds a request over Wi-Fi or mobile data with a visible notification, the guide id as
        // its description and a zip MIME type. The file goes to <guideId>.zip under the app's
        // external files directory, in a subfolder named after the Personal folder path; e.g.
        // guide 42 saves as 42.zip there.
        private static DownloadManager.Request CreateDowloadManagerRequest(string url, string guideId)
        {
            var request = new DownloadManager.Request(Android.Net.Uri.Parse(url));
            request.SetTitle("WelriRia");
            request.SetNotificationVisibility(DownloadVisibility.Visible);
            request.SetAllowedNetworkTypes(DownloadNetwork.Wifi | DownloadNetwork.Mobile);
            request.SetDescription(guideId);

            // folder name 
            string basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string filename = guideId + ".zip";
            string fullPath = Path.Combine(JaApp.AppInstance.ApplicationContext.GetExternalFilesDir(basePath).AbsolutePath, filename);

            request.SetDestinationInExternalFilesDir(JaApp.AppInstance.ApplicationContext, basePath, filename);

            // An earlier file left at that path is deleted before the request is returned.
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            request.SetShowRunningNotification(true);

            request.SetMimeType("application/zip");
            request.SetVisibleInDownloadsUi(true);

            return request;
        }
    }
}
