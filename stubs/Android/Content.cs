// Stand-in for Xamarin.Android's Mono.Android (Android.Content): only the members WelriRia calls.
// Every Context of the app (Application, Activity, Service) shares one process state (Android.App.AppProcess).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.Content;

public abstract class Context : Java.Lang.Object
{
    public const string AudioService = "audio";
    public const string ConnectivityService = "connectivity";
    public const string DownloadService = "download";
    public const string InputMethodService = "input_method";
    public const string LocationService = "location";
    public const string NotificationService = "notification";
    public const string WifiService = "wifi";
    public const string WindowService = "window";

    protected Context() { }
    protected Context(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

    public virtual string PackageName => AndroidHost.PackageName;
    public virtual Resources Resources => Resources.Instance;
    public virtual AssetManager Assets => AssetManager.Instance;
    public virtual Context ApplicationContext => Application.Context;
    public virtual Looper MainLooper => Looper.MainLooper;
    public virtual ContentResolver ContentResolver => ContentResolver.Instance;
    public virtual PackageManager PackageManager => PackageManager.Instance;
    public virtual Java.IO.File FilesDir => Dir(Path.Combine(AndroidHost.DeviceDir, "data", "data", PackageName, "files"));

    public virtual Java.IO.File GetExternalFilesDir(string type) =>
        Dir(Path.Combine(AndroidHost.SdcardDir, "Android", "data", PackageName, "files", (type ?? "").TrimStart('/')));

    static Java.IO.File Dir(string path)
    {
        Directory.CreateDirectory(path);
        return new Java.IO.File(path);
    }

    public string GetString(int resId) => Resources.GetString(resId);
    public virtual Java.Lang.Object GetSystemService(string name) => SystemServices.Get(name);
    public Java.Lang.Object GetSystemService(Java.Lang.Class serviceClass) => SystemServices.Get(serviceClass.Type);
    public virtual Permission CheckSelfPermission(string permission) => AppProcess.IsGranted(permission) ? Permission.Granted : Permission.Denied;

    public virtual void StartActivity(Intent intent)
    {
        if ((intent.Flags & ActivityFlags.NewTask) == 0)
            throw new Java.Lang.RuntimeException("Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag. Is this really what you want?");
        AppProcess.StartActivity(intent);
    }

    public virtual ComponentName StartService(Intent service) => AppProcess.StartService(service);
    public virtual bool StopService(Intent name) => AppProcess.StopService(name);
    public virtual bool BindService(Intent service, IServiceConnection conn, Bind flags) => AppProcess.BindService(this, service, conn, flags);
    public virtual void UnbindService(IServiceConnection conn) => AppProcess.UnbindService(conn);
    public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Broadcasts.Register(this, receiver, filter);
    public virtual void UnregisterReceiver(BroadcastReceiver receiver) => Broadcasts.Unregister(receiver);
    /// <summary>
    /// Sends a normal broadcast: Send's sticky argument is left false here, so nothing is kept for
    /// later registrations.
    /// </summary>
    public virtual void SendBroadcast(Intent intent) => Broadcasts.Send(intent);
}

public abstract class ContextWrapper : Context
{
    protected ContextWrapper() { }
    protected ContextWrapper(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
}

[Flags]
public enum ActivityFlags { ReorderToFront = 0x20000, BroughtToFront = 0x400000, ClearTop = 0x4000000, NewTask = 0x10000000, SingleTop = 0x20000000 }

[Flags]
public enum Bind { AutoCreate = 1 }

public sealed class ComponentName : Java.Lang.Object, IParcelable
{
    public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
    public ComponentName(Context pkg, Type cls) : this(pkg.PackageName, Java.Lang.Class.FromType(cls).Name) { Type = cls; }
    public string PackageName { get; }
    public string ClassName { get; }
    internal Type Type { get; }
}

public class Intent : Java.Lang.Object, IParcelable
{
    public const string ActionView = "android.intent.action.VIEW";
    public const string ActionMediaButton = "android.intent.action.MEDIA_BUTTON";
    public const string ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED";
    public const string ActionPowerConnected = "android.intent.action.ACTION_POWER_CONNECTED";
    public const string ActionPowerDisconnected = "android.intent.action.ACTION_POWER_DISCONNECTED";
    public const string ExtraKeyEvent = "android.intent.extra.KEY_EVENT";

    readonly Bundle _extras = new Bundle();

    public Intent() { }
    public Intent(string action) { Action = action; }
    public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
    public Intent(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); }

    public string Action { get; set; }
    public Android.Net.Uri Data { get; set; }
    public ActivityFlags Flags { get; set; }
    public ComponentName Component { get; set; }

    public Intent SetAction(string action) { Action = action; return this; }
    public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
    public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

    Intent Put(string name, object value) { _extras.Put(name, value); return this; }
    public Intent PutExtra(string name, string value) => Put(name, value);
    public Intent PutExtra(string name, string[] value) => Put(name, value);
    public Intent PutExtra(string name, byte[] value) => Put(name, value);
    public Intent PutExtra(string name, int value) => Put(name, value);
    public Intent PutExtra(string name, long value) => Put(name, value);
    public Intent PutExtra(string name, IParcelable value) => Put(name, value);

    public string GetStringExtra(string name) => _extras.Get<string>(name, null);
    public string[] GetStringArrayExtra(string name) => _extras.Get<string[]>(name, null);
    public byte[] GetByteArrayExtra(string name) => _extras.Get<byte[]>(name, null);
    public int GetIntExtra(string name, int defaultValue) => _extras.Get(name, defaultValue);
    public long GetLongExtra(string name, long defaultValue) => _extras.Get(name, defaultValue);
    public IParcelable GetParcelableExtra(string name) => _extras.Get<IParcelable>(name, null);

    // An explicit intent resolves to its class; an implicit VIEW of a web or market address to the phone's browser or store.
    public ComponentName ResolveActivity(PackageManager pm)
    {
        if (Component != null) return Component;
        var scheme = Data?.Scheme;
        return Action == ActionView && (scheme == "http" || scheme == "https" || scheme == "market")
            ? new ComponentName(scheme == "market" ? "com.android.vending" : "com.android.browser", "ViewActivity") : null;
    }

    /// <summary>
    /// Flags and extras are left out and cmp gives only the class name, whereas Android's text also
    /// shows flg= and puts the package in cmp=.
    /// </summary>
    public override string ToString() => "Intent { " + (Action != null ? "act=" + Action + " " : "") + (Data != null ? "dat=" + Data + " " : "") + (Component != null ? "cmp=" + Component.ClassName + " " : "") + "}";
}

public class IntentFilter : Java.Lang.Object
{
    internal readonly List<string> Actions = new();
    public IntentFilter() { }
    public IntentFilter(string action) { Actions.Add(action); }
    public void AddAction(string action) { if (!Actions.Contains(action)) Actions.Add(action); }
}

public abstract class BroadcastReceiver : Java.Lang.Object
{
    public abstract void OnReceive(Context context, Intent intent);
}

public interface IServiceConnection : IJavaObject
{
    void OnServiceConnected(ComponentName name, IBinder service);
    void OnServiceDisconnected(ComponentName name);
}

public interface IDialogInterface : IJavaObject
{
    void Dismiss();
}

public class DialogClickEventArgs : EventArgs
{
    public DialogClickEventArgs(int which) { Which = which; }
    public int Which { get; }
}

public class ActivityNotFoundException(string message) : Java.Lang.RuntimeException(message);

// Content URIs the phone hands out: downloads (content://downloads/...) and files.
public sealed class ContentResolver : Java.Lang.Object
{
    internal static readonly ContentResolver Instance = new ContentResolver();

    /// <summary>
    /// Only download URIs and file: URIs map to a path; Android reaches any content provider, and a
    /// missing file there surfaces as Java.IO.FileNotFoundException rather than the plain
    /// IOException thrown here.
    /// </summary>
    public Stream OpenInputStream(Android.Net.Uri uri)
    {
        var path = PathOf(uri) ?? throw new Java.IO.IOException("FileNotFoundException: No content provider: " + uri);
        return File.Exists(path) ? File.OpenRead(path) : throw new Java.IO.IOException("FileNotFoundException: " + uri + ": open failed: ENOENT (No such file or directory)");
    }

    public int Delete(Android.Net.Uri url, string where, string[] selectionArgs)
    {
        var id = DownloadManager.IdOfUri(url);
        if (id >= 0) return DownloadManager.Instance.Remove(id);
        // A file: URI is deleted straight from disk here, giving 1 or 0; Android's resolver has no
        // provider for the file: scheme.
        var path = PathOf(url);
        if (path == null || !File.Exists(path)) return 0;
        File.Delete(path);
        return 1;
    }

    static string PathOf(Android.Net.Uri uri)
    {
        var id = DownloadManager.IdOfUri(uri);
        return id >= 0 ? DownloadManager.Instance.LocalPathOf(id) : uri.Scheme == "file" ? uri.Path : null;
    }
}

// The phone's system services, one each, as Context.GetSystemService hands them out.
static class SystemServices
{
    static readonly Dictionary<string, Java.Lang.Object> Services = new();
    static readonly string[] Names = { Context.AudioService, Context.ConnectivityService, Context.WifiService, Context.LocationService, Context.NotificationService, Context.DownloadService, Context.InputMethodService, Context.WindowService };

    internal static Java.Lang.Object Get(string name)
    {
        lock (Services)
        {
            if (Services.TryGetValue(name ?? "", out var s)) return s;
            Java.Lang.Object created = name switch
            {
                Context.AudioService => new Android.Media.AudioManager(),
                Context.ConnectivityService => new Android.Net.ConnectivityManager(),
                Context.WifiService => new Android.Net.Wifi.WifiManager(),
                Context.LocationService => new Android.Locations.LocationManager(),
                Context.NotificationService => new NotificationManager(),
                Context.DownloadService => DownloadManager.Instance,
                Context.InputMethodService => new Android.Views.InputMethods.InputMethodManager(),
                Context.WindowService => new Android.Views.WindowManager(),
                _ => null,
            };
            if (created != null) Services[name] = created;
            return created;
        }
    }

    internal static Java.Lang.Object Get(Type type) => Names.Select(Get).FirstOrDefault(type.IsInstanceOfType);
}

// Registered receivers and sticky broadcasts; delivery runs on the UI thread as on Android.
static class Broadcasts
{
    static readonly List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> Registered = new List<(Context, BroadcastReceiver, IntentFilter)>();
    static readonly Dictionary<string, Intent> Sticky = new();

    // Returns the sticky intent the filter matches (battery state); a null receiver only asks for it.
    internal static Intent Register(Context context, BroadcastReceiver receiver, IntentFilter filter)
    {
        Intent sticky = null;
        lock (Registered)
        {
            foreach (var a in filter.Actions) if (Sticky.TryGetValue(a, out var s)) sticky = s;
            if (receiver == null) return sticky;
            Registered.Add((context, receiver, filter));
        }
        if (sticky != null) Deliver(context, receiver, sticky);
        return sticky;
    }

    internal static void Unregister(BroadcastReceiver receiver)
    {
        lock (Registered)
            if (Registered.RemoveAll(r => r.receiver == receiver) == 0) throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
    }

    internal static void Send(Intent intent, bool sticky = false)
    {
        List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> targets;
        lock (Registered)
        {
            if (sticky) Sticky[intent.Action] = intent;
            // Only the action is matched; Android's filter also checks the intent's categories,
            // data type and scheme, and honours an explicit component or package in the intent.
            targets = Registered.Where(r => r.filter.Actions.Contains(intent.Action)).ToList();
        }
        foreach (var t in targets) Deliver(t.context, t.receiver, intent);
    }

    static void Deliver(Context context, BroadcastReceiver receiver, Intent intent) => Looper.MainLooper.Post(() =>
    {
        bool registered;
        lock (Registered) registered = Registered.Any(r => r.receiver == receiver);
        if (registered) receiver.OnReceive(context, intent);
    });

    // A destroyed activity's receivers are dropped (Android logs them as leaked).
    internal static void RemoveAllOf(Context context)
    {
        lock (Registered) Registered.RemoveAll(r => r.context == context);
    }
}
