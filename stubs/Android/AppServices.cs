// Stand-in for Xamarin.Android's Mono.Android (Android.App: NotificationManager, PendingIntent, DownloadManager): only the members WelriRia calls.
// Notifications are recorded for the device's screen; DownloadManager downloads for real over HTTP and broadcasts its completion.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Runtime;
using Android.Content;
using Android.Database;
using Android.OS;

namespace Android.App
{
    public enum NotificationImportance
    {
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
    }

    public class Notification : Java.Lang.Object
    {
        internal string ChannelId;
        internal string Title;
        internal string Text;
        internal bool Ongoing;
        internal readonly List<string> Actions = new List<string>();
        internal PendingIntent ContentIntent;

        internal string Describe() => (Title ?? "") + (Text != null ? " - " + Text : "") + (Actions.Count > 0 ? " [" + string.Join("] [", Actions) + "]" : "") + (Ongoing ? " (ongoing)" : "");
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        internal string Name;
        internal NotificationImportance Importance;
    }

    // The status bar: posted notifications by id (a foreground service's one included) and the created channels.
    public class NotificationManager : Java.Lang.Object
    {
        static readonly object Gate = new object();
        static readonly HashSet<string> Channels = new HashSet<string>();
        internal static readonly SortedDictionary<int, Notification> Posted = new SortedDictionary<int, Notification>();
        static int? _foregroundId;

        public void CreateNotificationChannel(NotificationChannel channel) { lock (Gate) Channels.Add(channel.Id); }

        public void Notify(int id, Notification notification) => Post(id, notification, false);

        public void Cancel(int id) { lock (Gate) Posted.Remove(id); }

        // Since Android 8 a notification needs a created channel: without one it is not shown (startForeground fails).
        internal static void Post(int id, Notification n, bool foreground)
        {
            lock (Gate)
            {
                if (n.ChannelId == null || !Channels.Contains(n.ChannelId))
                {
                    if (foreground) throw new Java.Lang.RuntimeException("Bad notification for startForeground: invalid channel for service notification: " + n.Describe());
                    AndroidHost.Logcat("E", "NotificationService", "No Channel found for notification " + id);
                    return;
                }
                Posted[id] = n;
                if (foreground) _foregroundId = id;
            }
        }

        internal static void StopForeground(bool remove)
        {
            lock (Gate)
            {
                if (remove && _foregroundId.HasValue) Posted.Remove(_foregroundId.Value);
                _foregroundId = null;
            }
        }

        internal static List<string> Describe() { lock (Gate) return Posted.Select(kv => kv.Key + ": " + kv.Value.Describe()).ToList(); }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x08000000,
        CancelCurrent = 0x10000000,
    }

    // What a notification button or session activity would start: an activity, a service or a broadcast.
    public sealed class PendingIntent : Java.Lang.Object
    {
        internal enum Kind { Activity, Service, Broadcast }
        internal readonly Kind Target;
        internal readonly Intent Intent;

        internal PendingIntent(Kind kind, Intent intent) { Target = kind; Intent = intent; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(Kind.Activity, intent);

        internal void Send()
        {
            switch (Target)
            {
                case Kind.Activity: Application.Context.StartActivity(new Intent { Component = Intent.Component, Action = Intent.Action, Data = Intent.Data, Flags = Intent.Flags | ActivityFlags.NewTask }); break;
                case Kind.Service: Application.Context.StartService(Intent); break;
                default: Application.Context.SendBroadcast(Intent); break;
            }
        }
    }

    public enum DownloadStatus
    {
        Pending = 1,
        Running = 2,
        Paused = 4,
        Successful = 8,
        Failed = 16,
    }

    [Flags]
    public enum DownloadNetwork
    {
        Mobile = 1,
        Wifi = 2,
    }

    public enum DownloadVisibility
    {
        Visible = 0,
        VisibleNotifyCompleted = 1,
        Hidden = 2,
    }

    // The phone's download service: each request is fetched over HTTP (waiting while the allowed network is missing),
    // its progress is in the cursor, and ACTION_DOWNLOAD_COMPLETE with the id goes out when it succeeds or fails.
    public class DownloadManager : Java.Lang.Object
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";
        public const string ExtraDownloadId = "extra_download_id";
        public const string ColumnId = "_id";
        public const string ColumnStatus = "status";
        public const string ColumnReason = "reason";
        public const string ColumnBytesSoFar = "bytes_so_far";
        public const string ColumnTotalSizeBytes = "total_size";
        public const string ColumnLocalUri = "local_uri";
        public const string ColumnUri = "uri";
        public const string ColumnTitle = "title";
        public const string ColumnDescription = "description";

        static readonly string[] Columns = { ColumnId, ColumnStatus, ColumnReason, ColumnBytesSoFar, ColumnTotalSizeBytes, ColumnLocalUri, ColumnUri, ColumnTitle, ColumnDescription };
        const string ContentPrefix = "content://downloads/my_downloads/";

        internal static readonly DownloadManager Instance = new DownloadManager();
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        readonly object _gate = new object();
        readonly Dictionary<long, Record> _records = new Dictionary<long, Record>();
        long _nextId = 1;

        sealed class Record
        {
            public long Id;
            public Request Request;
            public string Path;
            public DownloadStatus Status = DownloadStatus.Pending;
            public int Reason;
            public long Bytes;
            public long Total = -1;
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
        }

        DownloadManager() { }

        internal int Active { get { lock (_gate) return _records.Values.Count(r => r.Status == DownloadStatus.Pending || r.Status == DownloadStatus.Running); } }

        public long Enqueue(Request request)
        {
            Record r;
            lock (_gate)
            {
                r = new Record { Id = _nextId++, Request = request };
                r.Path = request.Destination ?? System.IO.Path.Combine(AndroidHost.DeviceDir, "data", "downloads", r.Id + "-" + System.IO.Path.GetFileName(request.Uri.Path ?? "download"));
                _records[r.Id] = r;
            }
            Task.Run(() => Download(r));
            return r.Id;
        }

        async Task Download(Record r)
        {
            try
            {
                while (!NetworkAllows(r.Request.Networks)) await Task.Delay(200, r.Cancel.Token);
                lock (_gate) r.Status = DownloadStatus.Running;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(r.Path));
                using (var response = await Http.GetAsync(r.Request.Uri.ToString(), HttpCompletionOption.ResponseHeadersRead, r.Cancel.Token))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Finish(r, DownloadStatus.Failed, (int)response.StatusCode);
                        return;
                    }
                    lock (_gate) r.Total = response.Content.Headers.ContentLength ?? -1;
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(r.Path))
                    {
                        var buffer = new byte[81920];
                        int n;
                        while ((n = await input.ReadAsync(buffer, 0, buffer.Length, r.Cancel.Token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, n, r.Cancel.Token);
                            lock (_gate) r.Bytes += n;
                        }
                    }
                    lock (_gate) if (r.Total < 0) r.Total = r.Bytes;
                }
                Finish(r, DownloadStatus.Successful, 0);
            }
            catch (OperationCanceledException) when (r.Cancel.IsCancellationRequested) { }
            catch (Exception e)
            {
                AndroidHost.Logcat("W", "DownloadManager", "download " + r.Id + " failed: " + e.Message);
                Finish(r, DownloadStatus.Failed, 1000);
            }
        }

        static bool NetworkAllows(DownloadNetwork allowed)
        {
            var n = Android.Net.ConnectivityManager.Network;
            if (n == "none") return false;
            return allowed == 0 || (n == "wifi" ? (allowed & DownloadNetwork.Wifi) != 0 : (allowed & DownloadNetwork.Mobile) != 0);
        }

        void Finish(Record r, DownloadStatus status, int reason)
        {
            lock (_gate)
            {
                if (!_records.ContainsKey(r.Id)) return;
                r.Status = status;
                r.Reason = reason;
            }
            var intent = new Intent(ActionDownloadComplete);
            intent.PutExtra(ExtraDownloadId, r.Id);
            Broadcasts.Send(intent);
        }

        public ICursor InvokeQuery(Query query)
        {
            var cursor = new MatrixCursor(Columns);
            lock (_gate)
                foreach (var r in _records.Values.Where(x => query.Ids == null || query.Ids.Contains(x.Id)).OrderBy(x => x.Id))
                    cursor.AddRow(r.Id, (int)r.Status, r.Reason, r.Bytes, r.Total,
                        r.Status == DownloadStatus.Successful ? "file://" + r.Path : null, r.Request.Uri.ToString(), r.Request.Title, r.Request.Description);
            return cursor;
        }

        // Cancels the downloads and deletes their files; returns how many were removed.
        public int Remove(params long[] ids)
        {
            int removed = 0;
            foreach (var id in ids)
            {
                Record r;
                lock (_gate)
                {
                    if (!_records.TryGetValue(id, out r)) continue;
                    _records.Remove(id);
                }
                r.Cancel.Cancel();
                try { if (File.Exists(r.Path)) File.Delete(r.Path); } catch (IOException) { }
                removed++;
            }
            return removed;
        }

        public Android.Net.Uri GetUriForDownloadedFile(long id)
        {
            lock (_gate)
                return _records.TryGetValue(id, out var r) && r.Status == DownloadStatus.Successful ? Android.Net.Uri.Parse(ContentPrefix + id) : null;
        }

        internal static long IdOfUri(Android.Net.Uri uri)
        {
            var s = uri?.ToString() ?? "";
            return s.StartsWith(ContentPrefix) && long.TryParse(s.Substring(ContentPrefix.Length), out var id) ? id : -1;
        }

        internal string LocalPathOf(long id)
        {
            lock (_gate) return _records.TryGetValue(id, out var r) && r.Status == DownloadStatus.Successful ? r.Path : null;
        }

        public class Query : Java.Lang.Object
        {
            internal long[] Ids;
            public Query SetFilterById(params long[] ids) { Ids = ids; return this; }
        }

        public class Request : Java.Lang.Object
        {
            internal readonly Android.Net.Uri Uri;
            internal string Title, Description, MimeType, Destination;
            internal DownloadNetwork Networks;

            public Request(Android.Net.Uri uri)
            {
                var scheme = uri?.Scheme;
                if (scheme != "http" && scheme != "https") throw new Java.Lang.IllegalArgumentException("Can only download HTTP/HTTPS URIs: " + uri);
                Uri = uri;
            }

            public Request SetTitle(string title) { Title = title; return this; }
            public Request SetDescription(string description) { Description = description; return this; }
            public Request SetMimeType(string mimeType) { MimeType = mimeType; return this; }
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
            public Request SetShowRunningNotification(bool show) => this;
            public Request SetVisibleInDownloadsUi(bool isVisible) => this;
            public Request SetAllowedNetworkTypes(DownloadNetwork flags) { Networks = flags; return this; }

            // The file goes to <external files dir of the app>/<dirType>/<subPath>, as Android's Java File(parent, child) joins them.
            public Request SetDestinationInExternalFilesDir(Context context, string dirType, string subPath)
            {
                Destination = System.IO.Path.Combine(context.GetExternalFilesDir(dirType).AbsolutePath, subPath.TrimStart('/'));
                return this;
            }
        }
    }
}
