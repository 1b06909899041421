// Stand-in for Xamarin.Android's Mono.Android: the host side a real phone provides (not an Android API).
// AndroidHost is how the device program (stubs/Device; console and in-process tests) runs the app:
//  1. On the thread that is to be the UI thread (the command loop), with HOME already set to <device>/home:
//     Configure(deviceDir, appAssembly, resourcesDir, assetsDir, manifestPath). That thread becomes the main Looper
//     (a SynchronizationContext posting to its queue is installed); Resource, strings and manifest are read; <device>/sdcard/Download is made.
//  2. Start(): the [Application] class through its (IntPtr, JniHandleOwnership) constructor, OnCreate, then the MainLauncher activity.
//  3. Per command, on the UI thread: Tap, LongTap, Type, TapItem, PressDialogButton, ChooseMenuItem, Back, Home, Resume, Gps,
//     AudioEnd, MediaButton, SetNetwork, SetBattery; then WaitIdle() (or Pump(ms) for `wait`); then ReadScreen() to print.
//     A command the phone cannot carry out throws CommandException. (`scan` goes to the ZXing stand-in: MobileBarcodeScanner.DeliverScan.)
//  4. An exception escaping app code that the phone runs ends the app, as on Android: Exited and Crash are set and nothing more runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Locations;
using Android.Media;
using Android.OS;
using Android.Support.V4.Media.Session;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Android.Runtime;

public static partial class AndroidHost
{
    sealed class AppExit : Exception { }

    public sealed class CommandException : InvalidOperationException
    {
        public CommandException(string message) : base(message) { }
    }

    static Looper _looper;
    static readonly object Gate = new object();
    static readonly List<(string text, long start, long end)> ToastLog = new List<(string, long, long)>();
    static readonly List<string> Log = new(), External = new List<string>();
    static bool? _charging;

    public static string DeviceDir { get; private set; }
    public static string SdcardDir { get; private set; }
    public static string ResourcesDir { get; private set; }
    public static string AssetsDir { get; private set; }
    public static Assembly App { get; private set; }
    public static string PackageName { get; private set; } = "com.example.app";
    public static string AppLabel { get; private set; }
    public static string VersionName { get; private set; }
    public static int VersionCode { get; private set; }
    internal static HashSet<string> ManifestPermissions;
    // Set when the app's process ended (JavaSystem.Exit, or Crash).
    public static bool Exited { get; private set; }
    // The exception that ended the app, if one did.
    public static Exception Crash { get; private set; }

    static AndroidHost()
    {
        SetNetwork("wifi");
        Battery(80, false);
    }

    public static void Configure(string deviceDir, Assembly app, string resourcesDir, string assetsDir, string manifestPath = null)
    {
        DeviceDir = Path.GetFullPath(deviceDir);
        SdcardDir = Path.Combine(DeviceDir, "sdcard");
        Directory.CreateDirectory(Path.Combine(SdcardDir, Android.OS.Environment.DirectoryDownloads));
        App = app;
        ResourcesDir = resourcesDir == null ? null : Path.GetFullPath(resourcesDir);
        AssetsDir = assetsDir == null ? null : Path.GetFullPath(assetsDir);
        _looper = Looper.PrepareMain();
        ResourceTable.Load(app);
        if (manifestPath != null && File.Exists(manifestPath))
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var root = XDocument.Load(manifestPath).Root;
            PackageName = (string)root.Attribute("package") ?? PackageName;
            VersionName = (string)root.Attribute(android + "versionName");
            VersionCode = int.TryParse((string)root.Attribute(android + "versionCode"), out var code) ? code : 0;
            ManifestPermissions = new HashSet<string>(root.Elements("uses-permission").Select(e => (string)e.Attribute(android + "name")));
            AppLabel = ResourceTable.ResolveText((string)root.Element("application")?.Attribute(android + "label"));
        }
        AppLabel ??= ResourceTable.StringNamed("app_name") ?? PackageName;
    }
    // Settings.Secure.ANDROID_ID: made once, kept in the device folder.
    public static string DeviceId
    {
        get
        {
            var file = Path.Combine(DeviceDir, "android_id");
            lock (Gate)
            {
                if (!File.Exists(file)) File.WriteAllText(file, Guid.NewGuid().ToString("N")[..16]);
                return File.ReadAllText(file).Trim();
            }
        }
    }

    public static void Start()
    {
        CheckUi();
        var appType = AppTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null) ?? typeof(Application);
        var main = AppTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                   ?? throw new CommandException("the app has no [Activity(MainLauncher = true)]");
        RunGuarded(() =>
        {
            ((Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer)).OnCreate();
            AppProcess.Launcher(main);
        });
    }

    internal static IEnumerable<System.Type> AppTypes()
    {
        try { return App?.GetTypes() ?? System.Type.EmptyTypes; }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    }

    // ---- the UI queue ----

    static void CheckUi()
    {
        if (_looper == null || !_looper.IsCurrent) throw new InvalidOperationException("call AndroidHost on the thread that called Configure");
    }
    // Runs the UI work due now; returns how many items ran.
    public static int RunPending()
    {
        CheckUi();
        return _looper.RunPending();
    }
    // Runs UI work as it comes for the given time (the device's `wait`).
    public static void Pump(int millis)
    {
        CheckUi();
        long end = Looper.Now() + millis;
        for (long left = millis; left > 0; left = end - Looper.Now())
        {
            _looper.RunPending();
            _looper.WaitForWork((int)left);
        }
        _looper.RunPending();
    }
    // Runs UI work until the app is quiet: nothing due, no download running, and for quietMillis no UI post and no thread-pool work finishing. False if that did not happen within timeoutMillis.
    public static bool WaitIdle(int timeoutMillis = 5000, int quietMillis = 150)
    {
        CheckUi();
        long end = Looper.Now() + timeoutMillis;
        while (Looper.Now() < end)
        {
            _looper.RunPending();
            long posted = _looper.Posted, done = ThreadPool.CompletedWorkItemCount;
            if (!_looper.WaitForWork(quietMillis) && posted == _looper.Posted && done == ThreadPool.CompletedWorkItemCount
                && ThreadPool.PendingWorkItemCount == 0 && DownloadManager.Instance.Active == 0)
                return true;
        }
        _looper.RunPending();
        return false;
    }

    // Runs app code as the phone's main thread does: an exception that escapes ends the app (after Xamarin's handlers).
    internal static void RunGuarded(Action action)
    {
        if (Exited) return;
        try { action(); }
        catch (AppExit) { }
        catch (CommandException) { throw; }
        catch (Exception e)
        {
            if (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException;
            if (AndroidEnvironment.Raise(e)) return;
            try { Java.Lang.Thread.DefaultUncaughtExceptionHandler?.UncaughtException(Java.Lang.Thread.CurrentThread(), new Java.Lang.Throwable(e.Message, e)); }
            catch (Exception) { }
            Logcat("E", "AndroidRuntime", "FATAL EXCEPTION: main\n" + e);
            Crash = e;
            Exited = true;
        }
    }

    internal static void ExitApp(int status)
    {
        Logcat("I", "Process", "exit(" + status + ")");
        Exited = true;
        if (_looper != null && _looper.IsCurrent) throw new AppExit();
    }

    static void Command(Action action)
    {
        CheckUi();
        if (Exited) throw new CommandException("the app is not running" + (Crash != null ? " (crashed: " + Crash.GetType().Name + ": " + Crash.Message + ")" : ""));
        RunGuarded(action);
    }

    // ---- what the phone records ----

    // Toasts are shown one after another, each for its time.
    internal static void RecordToast(string text, int millis)
    {
        lock (Gate)
        {
            long start = Math.Max(Looper.Now(), ToastLog.Count > 0 ? ToastLog[^1].end : 0);
            ToastLog.Add((text, start, start + millis));
        }
    }

    internal static void RecordExternal(Intent intent) { lock (Gate) External.Add(intent.Action + " " + intent.Data); }

    internal static int Logcat(string level, string tag, string message)
    {
        lock (Gate) { Log.Add(level + "/" + tag + ": " + message); if (Log.Count > 2000) Log.RemoveAt(0); }
        return 0;
    }
    // Every toast shown so far.
    public static IReadOnlyList<string> ToastHistory { get { lock (Gate) return ToastLog.Select(t => t.text).ToList(); } }
    // Intents the app sent out of itself (a web page to the browser, ...).
    public static IReadOnlyList<string> ExternalIntents { get { lock (Gate) return External.ToList(); } }
    // The log (Android.Util.Log, crashes).
    public static IReadOnlyList<string> LogLines { get { lock (Gate) return Log.ToList(); } }

    // ---- activities and views ----

    public static Activity CurrentActivity => Exited || AppProcess.InBackground ? null : AppProcess.Top;
    public static IReadOnlyList<Activity> Activities => AppProcess.Stack.Where(a => !a.IsFinishing).ToList();
    public static bool InBackground => AppProcess.InBackground;

    static IEnumerable<View> Tree(View v) => v is ViewGroup g ? g.Children.ToList().SelectMany(Tree).Prepend(v) : new[] { v };

    static bool Hidden(View v)
    {
        for (; v != null; v = v.ParentGroup) if (v.Visibility != ViewStates.Visible) return true;
        return false;
    }

    static Activity Top => CurrentActivity ?? throw new CommandException(AppProcess.InBackground ? "the app is in the background" : "no activity is shown");
    // The n-th view (in tree order, rows of lists included) of the shown activity with this id name, or null.
    public static View FindView(string idName, int index = 0) =>
        CurrentActivity == null ? null : Tree(CurrentActivity.Decor).Where(v => v.IdName == idName).Skip(index).FirstOrDefault();

    static View Require(string idName, int index)
    {
        var top = Top;
        if (top.Dialogs.Any(d => d.IsShowing)) throw new CommandException("a dialog is open");
        var v = FindView(idName, index) ?? throw new CommandException("no view '" + idName + "'" + (index > 0 ? " #" + index : "") + " on " + top.GetType().Name);
        return Hidden(v) ? throw new CommandException("view '" + idName + "' is not visible") : v;
    }

    public static void Tap(string idName, int index = 0) => Command(() => Require(idName, index).DispatchTap(false));
    public static void LongTap(string idName, int index = 0) => Command(() => Require(idName, index).DispatchTap(true));
    // Focuses a text field and replaces its text, as typing does; a SeekBar is dragged to the number.
    public static void Type(string idName, string text, int index = 0) => Command(() =>
    {
        var v = Require(idName, index);
        if (v is SeekBar sb) { sb.Drag(int.Parse(text)); return; }
        if (!(v is EditText et) || !et.Enabled) throw new CommandException("view '" + idName + "' is not an enabled text field");
        et.RequestFocus();
        Android.Views.InputMethods.InputMethodManager.KeyboardShown = true;
        et.Text = text;
        et.SetSelection(et.Text.Length);
    });
    // Taps row n of a list or grid: its clickable view if it has one, otherwise the list's ItemClick.
    public static void TapItem(string listIdName, int position, bool longPress = false) => Command(() =>
    {
        if (!(Require(listIdName, 0) is AbsListView list)) throw new CommandException("view '" + listIdName + "' is not a list or grid");
        if (position < 0 || position >= list.Children.Count) throw new CommandException("'" + listIdName + "' has no row " + position + " (" + list.Children.Count + " rows)");
        var row = list.Children[position];
        var target = Tree(row).FirstOrDefault(v => v.HasTouchHandlers && !Hidden(v));
        if (target != null) target.DispatchTap(longPress);
        else if (longPress) list.PerformItemLongClick(row, position, list.Adapter.GetItemId(position));
        else list.PerformItemClick(row, position, list.Adapter.GetItemId(position));
    });
    // Presses the open dialog's button whose text matches (case-insensitive).
    public static void PressDialogButton(string text) => Command(() =>
    {
        var dialog = Top.Dialogs.LastOrDefault(d => d.IsShowing) ?? throw new CommandException("no dialog is open");
        int i = dialog.Buttons.FindIndex(b => string.Equals(b.text?.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (i < 0) throw new CommandException("the dialog has no button '" + text + "' (" + string.Join(", ", dialog.Buttons.Select(b => b.text)) + ")");
        dialog.Press(i);
    });
    // Picks the item (by id name) of the open popup menu.
    public static void ChooseMenuItem(string idName) => Command(() =>
    {
        var popup = Top.OpenPopup ?? throw new CommandException("no menu is open");
        popup.Choose(popup.Items.FirstOrDefault(i => i.IdName == idName) ?? throw new CommandException("the menu has no item '" + idName + "'"));
    });

    public static void Back() => Command(AppProcess.Back);
    public static void Home() => Command(AppProcess.Home);
    public static void Resume() => Command(AppProcess.Resume);

    // ---- the phone's sensors and radios ----
    // A GPS fix (speed in m/s, bearing in degrees) for the location listeners.
    public static void Gps(double latitude, double longitude, float? speed = null, float? bearing = null) => Command(() =>
    {
        var fix = new Location(LocationManager.GpsProvider) { Latitude = latitude, Longitude = longitude, Time = Java.Lang.JavaSystem.CurrentTimeMillis(), Accuracy = 5 };
        if (speed.HasValue) fix.Speed = speed.Value;
        if (bearing.HasValue) fix.Bearing = bearing.Value;
        LocationManager.Fix(fix);
    });
    // The network: "wifi" (SSID, by default AndroidWifi), "mobile" or "none".
    public static void SetNetwork(string type, string ssid = null)
    {
        if (type != "wifi" && type != "mobile" && type != "none") throw new CommandException("net wifi|mobile|none [ssid]");
        Android.Net.ConnectivityManager.Network = type;
        Android.Net.Wifi.WifiManager.Ssid = type == "wifi" ? ssid ?? "AndroidWifi" : null;
    }
    // Battery level and charger: the sticky ACTION_BATTERY_CHANGED, and power (dis)connected when the charger changes.
    public static void SetBattery(int level, bool charging) => Command(() => Battery(level, charging));

    static void Battery(int level, bool charging)
    {
        var intent = new Intent(Intent.ActionBatteryChanged);
        intent.PutExtra("level", Math.Clamp(level, 0, 100)).PutExtra("scale", 100).PutExtra("plugged", charging ? 1 : 0);
        intent.PutExtra("status", (int)(!charging ? BatteryStatus.Discharging : level >= 100 ? BatteryStatus.Full : BatteryStatus.Charging));
        if (_charging.HasValue && _charging != charging) Broadcasts.Send(new Intent(charging ? Intent.ActionPowerConnected : Intent.ActionPowerDisconnected));
        Broadcasts.Send(intent, true);
        _charging = charging;
    }
    // Runs each playing MediaPlayer to its end (Completion follows on the UI queue).
    public static void AudioEnd() => Command(() => MediaPlayer.Players().ForEach(p => p.RunOut()));
    // A media button (play, pause, next, previous, stop, playpause) to the active media session.
    public static void MediaButton(string button) => Command(() =>
    {
        var code = button switch
        {
            "play" => Keycode.MediaPlay, "pause" => Keycode.MediaPause, "next" => Keycode.MediaNext, "previous" => Keycode.MediaPrevious,
            "stop" => Keycode.MediaStop, "playpause" => Keycode.MediaPlayPause, _ => throw new CommandException("media play|pause|next|previous"),
        };
        var session = MediaSessionCompat.ActiveSession ?? throw new CommandException("no active media session");
        session.DispatchMediaButton(new Intent(Intent.ActionMediaButton).PutExtra(Intent.ExtraKeyEvent, new KeyEvent(KeyEventActions.Down, code)));
    });
}
