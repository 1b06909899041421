// Stand-in for Xamarin.Android's Mono.Android (Android.Content, Android.Content.PM, Android.Content.Res): only the members WelriRia calls.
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

namespace Android.Content
{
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

        public virtual Java.IO.File FilesDir
        {
            get
            {
                var dir = Path.Combine(AndroidHost.DeviceDir, "data", "data", PackageName, "files");
                Directory.CreateDirectory(dir);
                return new Java.IO.File(dir);
            }
        }

        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            var dir = Path.Combine(AndroidHost.SdcardDir, "Android", "data", PackageName, "files");
            if (!string.IsNullOrEmpty(type)) dir = Path.Combine(dir, type.TrimStart('/'));
            Directory.CreateDirectory(dir);
            return new Java.IO.File(dir);
        }

        public string GetString(int resId) => Resources.GetString(resId);

        public virtual Java.Lang.Object GetSystemService(string name) => SystemServices.Get(name);

        public Java.Lang.Object GetSystemService(Java.Lang.Class serviceClass) => SystemServices.Get(serviceClass.Type);

        public virtual Permission CheckSelfPermission(string permission) => AppProcess.IsGranted(permission) ? Permission.Granted : Permission.Denied;

        public virtual void StartActivity(Intent intent)
        {
            if ((intent.Flags & ActivityFlags.NewTask) == 0)
                throw new Java.Lang.RuntimeException("Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag. Is this really what you want?");
            AppProcess.StartActivity(null, intent);
        }

        public virtual ComponentName StartService(Intent service) => AppProcess.StartService(service);
        public virtual bool StopService(Intent name) => AppProcess.StopService(name);
        public virtual bool BindService(Intent service, IServiceConnection conn, Bind flags) => AppProcess.BindService(this, service, conn, flags);
        public virtual void UnbindService(IServiceConnection conn) => AppProcess.UnbindService(conn);

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Broadcasts.Register(this, receiver, filter);
        public virtual void UnregisterReceiver(BroadcastReceiver receiver) => Broadcasts.Unregister(receiver);
        public virtual void SendBroadcast(Intent intent) => Broadcasts.Send(intent);
    }

    public abstract class ContextWrapper : Context
    {
        protected ContextWrapper() { }
        protected ContextWrapper(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
    }

    [Flags]
    public enum ActivityFlags
    {
        ReorderToFront = 0x00020000,
        BroughtToFront = 0x00400000,
        ClearTop = 0x04000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000,
        NoHistory = 0x40000000,
    }

    [Flags]
    public enum Bind
    {
        AutoCreate = 1,
    }

    public sealed class ComponentName : Java.Lang.Object, IParcelable
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
        public ComponentName(Context pkg, Type cls) : this(pkg.PackageName, new Java.Lang.Class(cls).Name) { Type = cls; }
        public string PackageName { get; }
        public string ClassName { get; }
        internal Type Type { get; }
        public override string ToString() => "ComponentInfo{" + PackageName + "/" + ClassName + "}";
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMediaButton = "android.intent.action.MEDIA_BUTTON";
        public const string ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED";
        public const string ActionPowerConnected = "android.intent.action.ACTION_POWER_CONNECTED";
        public const string ActionPowerDisconnected = "android.intent.action.ACTION_POWER_DISCONNECTED";
        public const string ExtraKeyEvent = "android.intent.extra.KEY_EVENT";

        internal readonly Bundle ExtrasBundle = new Bundle();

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

        public Intent PutExtra(string name, string value) { ExtrasBundle.Put(name, value); return this; }
        public Intent PutExtra(string name, string[] value) { ExtrasBundle.Put(name, value); return this; }
        public Intent PutExtra(string name, byte[] value) { ExtrasBundle.Put(name, value); return this; }
        public Intent PutExtra(string name, int value) { ExtrasBundle.Put(name, value); return this; }
        public Intent PutExtra(string name, long value) { ExtrasBundle.Put(name, value); return this; }
        public Intent PutExtra(string name, IParcelable value) { ExtrasBundle.Put(name, value); return this; }

        public string GetStringExtra(string name) => ExtrasBundle.Get<string>(name, null);
        public string[] GetStringArrayExtra(string name) => ExtrasBundle.Get<string[]>(name, null);
        public byte[] GetByteArrayExtra(string name) => ExtrasBundle.Get<byte[]>(name, null);
        public int GetIntExtra(string name, int defaultValue) => ExtrasBundle.Get(name, defaultValue);
        public long GetLongExtra(string name, long defaultValue) => ExtrasBundle.Get(name, defaultValue);
        public IParcelable GetParcelableExtra(string name) => ExtrasBundle.Get<IParcelable>(name, null);

        // An explicit intent resolves to its class; an implicit VIEW of a web or market address to the phone's browser/store.
        public ComponentName ResolveActivity(PackageManager pm)
        {
            if (Component != null) return Component;
            var scheme = Data?.Scheme;
            if (Action == ActionView && (scheme == "http" || scheme == "https" || scheme == "market"))
                return new ComponentName(scheme == "market" ? "com.android.vending" : "com.android.browser", "ViewActivity");
            return null;
        }

        internal Type ComponentType => Component?.Type;

        public override string ToString() => "Intent { " + (Action != null ? "act=" + Action + " " : "") + (Data != null ? "dat=" + Data + " " : "") + (Component != null ? "cmp=" + Component.ClassName + " " : "") + "}";
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();
        public IntentFilter() { }
        public IntentFilter(string action) { Actions.Add(action); }
        public void AddAction(string action) { if (!Actions.Contains(action)) Actions.Add(action); }
        internal bool Matches(Intent intent) => intent.Action != null && Actions.Contains(intent.Action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        protected BroadcastReceiver() { }
        protected BroadcastReceiver(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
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

    // Content URIs the phone hands out: downloads (content://downloads/...) and files.
    public sealed class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();

        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            var path = ToPath(uri) ?? throw new Java.IO.IOException("FileNotFoundException: No content provider: " + uri);
            if (!File.Exists(path)) throw new Java.IO.IOException("FileNotFoundException: " + uri + ": open failed: ENOENT (No such file or directory)");
            return File.OpenRead(path);
        }

        public int Delete(Android.Net.Uri url, string where, string[] selectionArgs)
        {
            var id = Android.App.DownloadManager.IdOfUri(url);
            if (id >= 0) return Android.App.DownloadManager.Instance.Remove(id);
            var path = ToPath(url);
            if (path != null && File.Exists(path)) { File.Delete(path); return 1; }
            return 0;
        }

        static string ToPath(Android.Net.Uri uri)
        {
            var id = Android.App.DownloadManager.IdOfUri(uri);
            if (id >= 0) return Android.App.DownloadManager.Instance.LocalPathOf(id);
            return uri.Scheme == "file" ? uri.Path : null;
        }
    }

    // The phone's system services: one each, as Context.GetSystemService hands them out.
    static class SystemServices
    {
        static readonly object Gate = new object();
        static readonly Dictionary<string, Java.Lang.Object> Services = new Dictionary<string, Java.Lang.Object>();

        internal static Java.Lang.Object Get(string name)
        {
            lock (Gate)
            {
                if (Services.TryGetValue(name ?? "", out var s)) return s;
                Java.Lang.Object created;
                switch (name)
                {
                    case Context.AudioService: created = new Android.Media.AudioManager(); break;
                    case Context.ConnectivityService: created = new Android.Net.ConnectivityManager(); break;
                    case Context.WifiService: created = new Android.Net.Wifi.WifiManager(); break;
                    case Context.LocationService: created = new Android.Locations.LocationManager(); break;
                    case Context.NotificationService: created = new NotificationManager(); break;
                    case Context.DownloadService: created = DownloadManager.Instance; break;
                    case Context.InputMethodService: created = new Android.Views.InputMethods.InputMethodManager(); break;
                    case Context.WindowService: created = new Android.Views.WindowManager(); break;
                    default: return null;
                }
                Services[name] = created;
                return created;
            }
        }

        internal static Java.Lang.Object Get(Type type)
        {
            foreach (var name in new[] { Context.AudioService, Context.ConnectivityService, Context.WifiService, Context.LocationService, Context.NotificationService, Context.DownloadService, Context.InputMethodService, Context.WindowService })
            {
                var s = Get(name);
                if (type.IsInstanceOfType(s)) return s;
            }
            return null;
        }
    }

    // Registered receivers and sticky broadcasts; delivery runs on the UI thread as on Android.
    static class Broadcasts
    {
        static readonly object Gate = new object();
        static readonly List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> Registered = new List<(Context, BroadcastReceiver, IntentFilter)>();
        static readonly Dictionary<string, Intent> Sticky = new Dictionary<string, Intent>();

        internal static Intent Register(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            Intent sticky = null;
            lock (Gate)
            {
                foreach (var a in filter.Actions)
                    if (Sticky.TryGetValue(a, out var s)) sticky = s;
                if (receiver != null) Registered.Add((context, receiver, filter));
            }
            if (receiver != null && sticky != null)
            {
                var deliver = sticky;
                Looper.MainLooper.Post(() => { if (IsRegistered(receiver)) receiver.OnReceive(context, deliver); });
            }
            return sticky;
        }

        static bool IsRegistered(BroadcastReceiver r) { lock (Gate) return Registered.Any(x => x.receiver == r); }

        internal static void Unregister(BroadcastReceiver receiver)
        {
            lock (Gate)
            {
                if (Registered.RemoveAll(r => r.receiver == receiver) == 0)
                    throw new ArgumentException("Receiver not registered: " + receiver);
            }
        }

        internal static void Send(Intent intent, bool sticky = false)
        {
            List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> targets;
            lock (Gate)
            {
                if (sticky && intent.Action != null) Sticky[intent.Action] = intent;
                targets = Registered.Where(r => r.filter.Matches(intent)).ToList();
            }
            foreach (var t in targets)
            {
                var target = t;
                Looper.MainLooper.Post(() => { if (IsRegistered(target.receiver)) target.receiver.OnReceive(target.context, intent); });
            }
        }

        internal static void RemoveAllOf(Context context)
        {
            lock (Gate) Registered.RemoveAll(r => r.context == context);
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        None = 0,
    }

    public sealed class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        // The installed app's version, from its manifest (android:versionName, android:versionCode).
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != AndroidHost.PackageName) throw new NameNotFoundException(packageName);
            return new PackageInfo { PackageName = packageName, VersionName = AndroidHost.VersionName, VersionCode = AndroidHost.VersionCode };
        }

        public class NameNotFoundException : Android.Util.AndroidException
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }
}

namespace Android.Content.Res
{
    public sealed class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        public string GetString(int id) => ResourceTable.GetString(id) ?? throw new NotFoundException("String resource ID #0x" + id.ToString("x"));

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message) { }
        }
    }

    // The app's Assets folder, as file:///android_asset/ and AssetManager.Open see it.
    public sealed class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();

        public Stream Open(string fileName)
        {
            var path = Path.Combine(AndroidHost.AssetsDir ?? "", fileName.TrimStart('/'));
            if (AndroidHost.AssetsDir == null || !File.Exists(path)) throw new Java.IO.IOException("FileNotFoundException: " + fileName);
            return File.OpenRead(path);
        }
    }
}
