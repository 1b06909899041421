// Stand-in for Xamarin.Android's Mono.Android (Android.App: NotificationManager, PendingIntent, DownloadManager): only the members WelriRia calls.
// Notifications are recorded for the device's screen; DownloadManager downloads for real over HTTP and broadcasts its completion.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Database;
using Android.Runtime;

namespace Android.App;

public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }

public class Notification : Java.Lang.Object
{
    internal string ChannelId, Title, Text;
    internal bool Ongoing;
    internal readonly List<string> Actions = new();
    internal PendingIntent ContentIntent;

    internal string Describe() => Title + (Text != null ? " - " + Text : "") + string.Concat(Actions.Select(a => " [" + a + "]")) + (Ongoing ? " (ongoing)" : "");
}

public class NotificationChannel(string id, string name, NotificationImportance importance) : Java.Lang.Object
{
    public string Id { get; } = id;
    internal readonly string Name = name;
    internal readonly NotificationImportance Importance = importance;
}

// The status bar: the posted notifications by id (a foreground service's included) and the channels made.
public class NotificationManager : Java.Lang.Object
{
    static readonly HashSet<string> Channels = new();
    static readonly SortedDictionary<int, Notification> Posted = new();
    static int? _foregroundId;

    public void CreateNotificationChannel(NotificationChannel channel) { lock (Posted) Channels.Add(channel.Id); }
    public void Notify(int id, Notification notification) => Post(id, notification, false);
    public void Cancel(int id) { lock (Posted) Posted.Remove(id); }

    // Since Android 8 a notification needs a channel made before: without one it is not shown (and startForeground fails).
    internal static void Post(int id, Notification n, bool foreground)
    {
        lock (Posted)
        {
            if (n.ChannelId == null || !Channels.Contains(n.ChannelId))
            {
                if (foreground) throw new Java.Lang.RuntimeException("Bad notification for startForeground: invalid channel for service notification");
                AndroidHost.Logcat("E", "NotificationService", "No Channel found for notification " + id);
                return;
            }
            Posted[id] = n;
            if (foreground) _foregroundId = id;
        }
    }

    internal static void StopForeground(bool remove)
    {
        lock (Posted)
        {
            if (remove && _foregroundId.HasValue) Posted.Remove(_foregroundId.Value);
            _foregroundId = null;
        }
    }

    internal static List<string> Describe() { lock (Posted) return Posted.Select(kv => kv.Key + ": " + kv.Value.Describe()).ToList(); }
}

[Flags]
public enum PendingIntentFlags { UpdateCurrent = 0x08000000, CancelCurrent = 0x10000000 }

// What a notification button or the session activity would start: an activity or a service.
public sealed class PendingIntent : Java.Lang.Object
{
    internal readonly bool Service;
    internal readonly Intent Intent;

    internal PendingIntent(bool service, Intent intent) { Service = service; Intent = intent; }

    /// <summary>
    /// The request code and flags are ignored and each call gives a new object, unlike Android,
    /// where a matching PendingIntent with the same request code is shared and UpdateCurrent or
    /// CancelCurrent update or replace it.
    /// </summary>
    public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(false, intent);
}

public enum DownloadStatus { Pending = 1, Running = 2, Paused = 4, Successful = 8, Failed = 16 }

[Flags]
public enum DownloadNetwork { Mobile = 1, Wifi = 2 }

public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1, Hidden = 2 }

// The phone's download service: each request is fetched over HTTP (waiting while no allowed network is up), its progress
// is in the cursor, and ACTION_DOWNLOAD_COMPLETE with the id goes out when it succeeds or fails.
public class DownloadManager : Java.Lang.Object
{
    public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE", ExtraDownloadId = "extra_download_id";
    public const string ColumnId = "_id", ColumnStatus = "status", ColumnReason = "reason", ColumnBytesSoFar = "bytes_so_far",
        ColumnTotalSizeBytes = "total_size", ColumnLocalUri = "local_uri", ColumnTitle = "title", ColumnDescription = "description";
    const string ContentPrefix = "content://downloads/my_downloads/";

    internal static readonly DownloadManager Instance = new();
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    readonly Dictionary<long, Record> _records = new();
    long _nextId = 1;

    sealed class Record
    {
        public long Id, Bytes, Total = -1;
        public Request Request;
        public string Path;
        public DownloadStatus Status = DownloadStatus.Pending;
        public int Reason;
        public readonly CancellationTokenSource Cancel = new();
    }

    DownloadManager() { }

    internal int Active { get { lock (_records) return _records.Values.Count(r => r.Status <= DownloadStatus.Running); } }

    public long Enqueue(Request request)
    {
        Record r;
        lock (_records)
        {
            r = new Record { Id = _nextId++, Request = request };
            r.Path = request.Destination ?? System.IO.Path.Combine(AndroidHost.DeviceDir, "data", "downloads", r.Id + "-" + System.IO.Path.GetFileName(request.Uri.Path));
            // as Android's DownloadProvider, never two downloads into one file: a taken name gets "-1", "-2", ... before its extension
            var wanted = r.Path;
            for (int i = 1; File.Exists(r.Path) || _records.Values.Any(o => o.Path == r.Path); i++)
                r.Path = System.IO.Path.ChangeExtension(wanted, null) + "-" + i + System.IO.Path.GetExtension(wanted);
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
            lock (_records) r.Status = DownloadStatus.Running;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(r.Path));
            using var response = await Http.GetAsync(r.Request.Uri.ToString(), HttpCompletionOption.ResponseHeadersRead, r.Cancel.Token);
            if (!response.IsSuccessStatusCode) { Finish(r, DownloadStatus.Failed, (int)response.StatusCode); return; }
            lock (_records) r.Total = response.Content.Headers.ContentLength ?? -1;
            using (var input = await response.Content.ReadAsStreamAsync(r.Cancel.Token))
            using (var output = File.Create(r.Path))
            {
                var buffer = new byte[81920];
                for (int n; (n = await input.ReadAsync(buffer, r.Cancel.Token)) > 0;)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), r.Cancel.Token);
                    lock (_records) r.Bytes += n;
                }
            }
            lock (_records) if (r.Total < 0) r.Total = r.Bytes;
            Finish(r, DownloadStatus.Successful, 0);
        }
        catch (OperationCanceledException) when (r.Cancel.IsCancellationRequested) { }
        catch (Exception e)
        {
            AndroidHost.Logcat("W", "DownloadManager", "download " + r.Id + " failed: " + e.Message);
            Finish(r, DownloadStatus.Failed, 1000);   // ERROR_UNKNOWN
        }
    }

    static bool NetworkAllows(DownloadNetwork allowed) => Android.Net.ConnectivityManager.Network switch
    {
        "wifi" => allowed == 0 || allowed.HasFlag(DownloadNetwork.Wifi),
        "mobile" => allowed == 0 || allowed.HasFlag(DownloadNetwork.Mobile),
        _ => false,
    };

    void Finish(Record r, DownloadStatus status, int reason)
    {
        lock (_records)
        {
            if (!_records.ContainsKey(r.Id)) return;
            (r.Status, r.Reason) = (status, reason);
        }
        Broadcasts.Send(new Intent(ActionDownloadComplete).PutExtra(ExtraDownloadId, r.Id));
    }

    public ICursor InvokeQuery(Query query)
    {
        var cursor = new MatrixCursor(ColumnId, ColumnStatus, ColumnReason, ColumnBytesSoFar, ColumnTotalSizeBytes, ColumnLocalUri, ColumnTitle, ColumnDescription);
        lock (_records)
            foreach (var r in _records.Values.Where(x => query.Ids == null || query.Ids.Contains(x.Id)).OrderBy(x => x.Id))
                cursor.AddRow(r.Id, (int)r.Status, r.Reason, r.Bytes, r.Total, r.Status == DownloadStatus.Successful ? "file://" + r.Path : null, r.Request.Title, r.Request.Description);
        return cursor;
    }

    // Cancels the downloads and deletes their files; returns how many there were.
    public int Remove(params long[] ids)
    {
        int removed = 0;
        foreach (var id in ids)
        {
            Record r;
            lock (_records) if (!_records.Remove(id, out r)) continue;
            r.Cancel.Cancel();
            try { File.Delete(r.Path); } catch (IOException) { }
            removed++;
        }
        return removed;
    }

    public Android.Net.Uri GetUriForDownloadedFile(long id) => LocalPathOf(id) != null ? Android.Net.Uri.Parse(ContentPrefix + id) : null;

    internal static long IdOfUri(Android.Net.Uri uri) =>
        uri?.ToString() is string s && s.StartsWith(ContentPrefix) && long.TryParse(s[ContentPrefix.Length..], out var id) ? id : -1;

    internal string LocalPathOf(long id) { lock (_records) return _records.TryGetValue(id, out var r) && r.Status == DownloadStatus.Successful ? r.Path : null; }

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

        public Request(Android.Net.Uri uri) => Uri = uri?.Scheme is "http" or "https" ? uri : throw new Java.Lang.IllegalArgumentException("Can only download HTTP/HTTPS URIs: " + uri);

        public Request SetTitle(string title) { Title = title; return this; }
        public Request SetDescription(string description) { Description = description; return this; }
        public Request SetMimeType(string mimeType) { MimeType = mimeType; return this; }
        public Request SetAllowedNetworkTypes(DownloadNetwork flags) { Networks = flags; return this; }
        /// <summary>
        /// These three settings are ignored and no download notification is ever posted, unlike
        /// Android's DownloadManager, which shows one as they ask.
        /// </summary>
        public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
        public Request SetShowRunningNotification(bool show) => this;
        public Request SetVisibleInDownloadsUi(bool isVisible) => this;

        // The file goes to <the app's external files dir>/<dirType>/<subPath>, as Java's File(parent, child) joins them.
        public Request SetDestinationInExternalFilesDir(Context context, string dirType, string subPath)
        {
            Destination = System.IO.Path.Combine(context.GetExternalFilesDir(dirType).AbsolutePath, subPath.TrimStart('/'));
            return this;
        }
    }
}
