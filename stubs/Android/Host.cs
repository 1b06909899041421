// Stand-in for Xamarin.Android's Mono.Android: the host side that a real phone provides. Not an Android API.
//
// AndroidHost is how the device program (stubs/Device, console and in-process tests) runs the app:
//   1. On the thread that will be the UI thread (the command loop), with HOME already set to <device>/home:
//        AndroidHost.Configure(deviceDir, appAssembly, resourcesDir, assetsDir, manifestPath);
//      This makes that thread the main Looper (a SynchronizationContext posting to its queue is installed),
//      reads Resource/strings/manifest, and creates <device>/sdcard/Download.
//   2. AndroidHost.Start(): the [Application] class through its (IntPtr, JniHandleOwnership) constructor, OnCreate,
//      then the [Activity(MainLauncher = true)] class; then WaitIdle().
//   3. Per command, call the matching method on the UI thread (Tap, LongTap, Type, TapItem, PressDialogButton, ChooseMenuItem,
//      Back, Home, Resume, Gps, Scan, AudioEnd, MediaButton, SetNetwork, SetBattery), then WaitIdle() (or Pump(ms) for `wait`),
//      then ReadScreen() to print. A missing target throws InvalidOperationException with the reason.
//   4. Exceptions that escape app code run by the phone end the app as on Android: Crash is set, and nothing more runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.Media;
using Android.OS;
using Android.Support.V4.Media.Session;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Android.Runtime
{
    public static class AndroidHost
    {
        sealed class AppExit : Exception { }

        static Looper _looper;
        static readonly object Gate = new object();
        static readonly List<(string text, long start, long end)> ToastLog = new List<(string, long, long)>();
        static readonly List<string> Log = new List<string>();
        static readonly List<string> External = new List<string>();
        static readonly Queue<string> Scans = new Queue<string>();
        static TaskCompletionSource<string> _scanWaiter;
        static Application _app;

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

        /// <summary>Set when the app's process ended (JavaSystem.Exit or an unhandled exception).</summary>
        public static bool Exited { get; private set; }
        /// <summary>The exception that ended the app, if one did.</summary>
        public static Exception Crash { get; private set; }

        public static void Configure(string deviceDir, Assembly app, string resourcesDir, string assetsDir, string manifestPath = null)
        {
            DeviceDir = Path.GetFullPath(deviceDir);
            SdcardDir = Path.Combine(DeviceDir, "sdcard");
            Directory.CreateDirectory(Path.Combine(SdcardDir, Android.OS.Environment.DirectoryDownloads));
            App = app;
            ResourcesDir = resourcesDir == null ? null : Path.GetFullPath(resourcesDir);
            AssetsDir = assetsDir == null ? null : Path.GetFullPath(assetsDir);
            _looper = Looper.PrepareMain();
            Android.Content.Res.ResourceTable.Load(app);
            if (manifestPath != null && File.Exists(manifestPath))
            {
                XNamespace android = "http://schemas.android.com/apk/res/android";
                var root = XDocument.Load(manifestPath).Root;
                PackageName = (string)root.Attribute("package") ?? PackageName;
                VersionName = (string)root.Attribute(android + "versionName");
                VersionCode = int.TryParse((string)root.Attribute(android + "versionCode"), out var code) ? code : 0;
                ManifestPermissions = new HashSet<string>(root.Elements("uses-permission").Select(e => (string)e.Attribute(android + "name")));
                AppLabel = Android.Content.Res.ResourceTable.ResolveText((string)root.Element("application")?.Attribute(android + "label"));
            }
            AppLabel = AppLabel ?? Android.Content.Res.ResourceTable.StringNamed("app_name") ?? PackageName;
        }

        /// <summary>A stable id of this device (Settings.Secure.ANDROID_ID), kept in the device folder.</summary>
        public static string DeviceId
        {
            get
            {
                var file = Path.Combine(DeviceDir, "android_id");
                lock (Gate)
                {
                    if (!File.Exists(file)) File.WriteAllText(file, Guid.NewGuid().ToString("N").Substring(0, 16));
                    return File.ReadAllText(file).Trim();
                }
            }
        }

        public static void Start()
        {
            CheckUi();
            var appType = AppTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null);
            var main = AppTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                       ?? throw new InvalidOperationException("the app has no [Activity(MainLauncher = true)]");
            RunGuarded(() =>
            {
                _app = appType == null ? new Application(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
                    : (Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                _app.OnCreate();
                AppProcess.Launcher(main);
            });
        }

        internal static IEnumerable<Type> AppTypes()
        {
            if (App == null) return Enumerable.Empty<Type>();
            try { return App.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // ---- the UI queue ----

        static void CheckUi()
        {
            if (_looper == null) throw new InvalidOperationException("AndroidHost.Configure was not called");
            if (!_looper.IsCurrent) throw new InvalidOperationException("call AndroidHost from the UI thread (the one that called Configure)");
        }

        /// <summary>Runs the UI work that is due now; returns how many items ran.</summary>
        public static int RunPending()
        {
            CheckUi();
            return _looper.RunPending();
        }

        /// <summary>Runs UI work as it comes for the given time (the device's `wait`).</summary>
        public static void Pump(int millis)
        {
            CheckUi();
            var end = DateTime.UtcNow.AddMilliseconds(millis);
            while (true)
            {
                _looper.RunPending();
                var left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) return;
                _looper.WaitForWork(left);
            }
        }

        /// <summary>
        /// Runs UI work until the app is quiet: no UI work due, no running download, and for quietMillis no new UI post
        /// and no thread-pool work finishing. Returns false if that did not happen within timeoutMillis.
        /// </summary>
        public static bool WaitIdle(int timeoutMillis = 5000, int quietMillis = 150)
        {
            CheckUi();
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMillis);
            while (DateTime.UtcNow < end)
            {
                _looper.RunPending();
                long posted = _looper.Posted, completed = ThreadPool.CompletedWorkItemCount;
                bool work = _looper.WaitForWork(quietMillis);
                if (!work && posted == _looper.Posted && completed == ThreadPool.CompletedWorkItemCount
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
            catch (Exception e)
            {
                if (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException;
                if (AndroidEnvironment.Raise(e)) return;
                try { Java.Lang.Thread.DefaultUncaughtExceptionHandler?.UncaughtException(Java.Lang.Thread.CurrentThread(), new Java.Lang.Throwable(e.Message, e)); }
                catch (Exception) { }
                Crash = e;
                Logcat("E", "AndroidRuntime", "FATAL EXCEPTION: main\n" + e);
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
            if (Exited) throw new InvalidOperationException("the app is not running" + (Crash != null ? " (crashed: " + Crash.GetType().Name + ": " + Crash.Message + ")" : ""));
            RunGuarded(action);
        }

        // ---- records the screen shows ----

        internal static void RecordToast(string text, int millis)
        {
            lock (Gate)
            {
                long now = System.Environment.TickCount64;
                long start = Math.Max(now, ToastLog.Count > 0 ? ToastLog[ToastLog.Count - 1].end : now);
                ToastLog.Add((text, start, start + millis));
            }
        }

        internal static void RecordExternal(Intent intent) { lock (Gate) External.Add((intent.Action ?? "") + " " + intent.Data); }

        internal static int Logcat(string level, string tag, string message)
        {
            lock (Gate) { Log.Add(level + "/" + tag + ": " + message); if (Log.Count > 2000) Log.RemoveAt(0); }
            return 0;
        }

        /// <summary>Every toast shown so far, oldest first.</summary>
        public static IReadOnlyList<string> ToastHistory { get { lock (Gate) return ToastLog.Select(t => t.text).ToList(); } }
        /// <summary>Intents the app sent outside itself (a web page to the browser, ...), oldest first.</summary>
        public static IReadOnlyList<string> ExternalIntents { get { lock (Gate) return External.ToList(); } }
        /// <summary>The log the app and the phone wrote (Android.Util.Log, crashes).</summary>
        public static IReadOnlyList<string> LogLines { get { lock (Gate) return Log.ToList(); } }

        // ---- activities and views ----

        public static Activity CurrentActivity => Exited || AppProcess.InBackground ? null : AppProcess.Top;
        public static IReadOnlyList<Activity> Activities => AppProcess.Stack.Where(a => !a.IsFinishing).ToList();
        public static bool InBackground => AppProcess.InBackground;

        static IEnumerable<View> Tree(View v)
        {
            yield return v;
            if (v is ViewGroup g)
                foreach (var c in g.Children.ToList())
                    foreach (var d in Tree(c)) yield return d;
        }

        static Activity Top => CurrentActivity ?? throw new InvalidOperationException(Exited ? "the app is not running" : AppProcess.InBackground ? "the app is in the background" : "no activity is shown");

        /// <summary>The n-th view (tree order, rows of lists included) of the shown activity with this id name, or null.</summary>
        public static View FindView(string idName, int index = 0) =>
            CurrentActivity == null ? null : Tree(CurrentActivity.Decor).Where(v => v.IdName == idName).Skip(index).FirstOrDefault();

        static View Require(string idName, int index)
        {
            var top = Top;
            if (top.Dialogs.Any(d => d.IsShowing)) throw new InvalidOperationException("a dialog is open");
            var v = FindView(idName, index) ?? throw new InvalidOperationException("no view '" + idName + "'" + (index > 0 ? " #" + index : "") + " on " + top.GetType().Name);
            if (Hidden(v)) throw new InvalidOperationException("view '" + idName + "' is not visible");
            return v;
        }

        static bool Hidden(View v)
        {
            for (var x = v; x != null; x = x.ParentGroup) if (x.Visibility != ViewStates.Visible) return true;
            return false;
        }

        public static void Tap(string idName, int index = 0) => Command(() => Require(idName, index).DispatchTap(false));

        public static void LongTap(string idName, int index = 0) => Command(() => Require(idName, index).DispatchTap(true));

        /// <summary>Focuses a text field and replaces its text as the keyboard would; a SeekBar is dragged to the number.</summary>
        public static void Type(string idName, string text, int index = 0) => Command(() =>
        {
            var v = Require(idName, index);
            if (v is SeekBar sb) { sb.Drag(int.Parse(text)); return; }
            if (!(v is EditText et)) throw new InvalidOperationException("view '" + idName + "' is not a text field");
            if (!et.Enabled) throw new InvalidOperationException("view '" + idName + "' is disabled");
            if (!et.HasFocus) et.RequestFocus();
            Android.Views.InputMethods.InputMethodManager.KeyboardShown = true;
            et.Text = text;
            et.SetSelection(et.Text.Length);
        });

        /// <summary>Taps the row at position of a list or grid: its clickable view if it has one, otherwise the list's ItemClick.</summary>
        public static void TapItem(string listIdName, int position, bool longPress = false) => Command(() =>
        {
            if (!(Require(listIdName, 0) is AbsListView list)) throw new InvalidOperationException("view '" + listIdName + "' is not a list or grid");
            if (position < 0 || position >= list.Children.Count) throw new InvalidOperationException("'" + listIdName + "' has no row " + position + " (" + list.Children.Count + " rows)");
            var row = list.Children[position];
            var target = Tree(row).FirstOrDefault(v => v.HasTouchHandlers && !Hidden(v));
            if (target != null) { target.DispatchTap(longPress); return; }
            long id = list.Adapter?.GetItemId(position) ?? position;
            if (longPress) list.PerformItemLongClick(row, position, id);
            else list.PerformItemClick(row, position, id);
        });

        /// <summary>Presses the button of the open dialog whose text matches (case-insensitive).</summary>
        public static void PressDialogButton(string text) => Command(() =>
        {
            var dialog = Top.Dialogs.LastOrDefault(d => d.IsShowing) ?? throw new InvalidOperationException("no dialog is open");
            int i = dialog.Buttons.FindIndex(b => string.Equals(b.text?.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new InvalidOperationException("the dialog has no button '" + text + "' (" + string.Join(", ", dialog.Buttons.Select(b => b.text)) + ")");
            dialog.Press(i);
        });

        /// <summary>Picks the item (by its id name) of the open popup menu.</summary>
        public static void ChooseMenuItem(string idName) => Command(() =>
        {
            var popup = Top.OpenPopup ?? throw new InvalidOperationException("no menu is open");
            var item = popup.Items.FirstOrDefault(i => i.IdName == idName) ?? throw new InvalidOperationException("the menu has no item '" + idName + "'");
            popup.Choose(item);
        });

        public static void Back() => Command(() => AppProcess.Back());
        public static void Home() => Command(() => AppProcess.Home());
        public static void Resume() => Command(() => AppProcess.Resume());

        // ---- the phone's sensors and radios ----

        /// <summary>A GPS fix (speed in m/s, bearing in degrees) for the location listeners.</summary>
        public static void Gps(double latitude, double longitude, float? speed = null, float? bearing = null) => Command(() =>
        {
            var fix = new Location(LocationManager.GpsProvider) { Latitude = latitude, Longitude = longitude, Time = Java.Lang.JavaSystem.CurrentTimeMillis(), Accuracy = 5f };
            if (speed.HasValue) fix.Speed = speed.Value;
            if (bearing.HasValue) fix.Bearing = bearing.Value;
            LocationManager.Fix(fix);
        });

        /// <summary>Network state: "wifi", "mobile" or "none", and the Wi-Fi's SSID.</summary>
        public static void SetNetwork(string type, string ssid = null)
        {
            if (type != "wifi" && type != "mobile" && type != "none") throw new ArgumentException("net wifi|mobile|none [ssid]");
            Android.Net.ConnectivityManager.Network = type;
            Android.Net.Wifi.WifiManager.Ssid = type == "wifi" ? ssid ?? "AndroidWifi" : null;
        }

        /// <summary>Battery level and charger: the sticky ACTION_BATTERY_CHANGED, and power (dis)connected when the charger changes.</summary>
        public static void SetBattery(int level, bool charging) => Command(() => Battery(level, charging));

        static bool? _charging;

        static void Battery(int level, bool charging)
        {
            var intent = new Intent(Intent.ActionBatteryChanged);
            intent.PutExtra("level", Math.Max(0, Math.Min(100, level)));
            intent.PutExtra("scale", 100);
            intent.PutExtra("plugged", charging ? 1 : 0);
            intent.PutExtra("status", (int)(charging ? (level >= 100 ? BatteryStatus.Full : BatteryStatus.Charging) : BatteryStatus.Discharging));
            Broadcasts.Send(intent, true);
            if (_charging.HasValue && _charging.Value != charging)
                Broadcasts.Send(new Intent(charging ? Intent.ActionPowerConnected : Intent.ActionPowerDisconnected));
            _charging = charging;
        }

        static AndroidHost()
        {
            SetNetwork("wifi");
            Battery(80, false);
        }

        /// <summary>Runs every playing MediaPlayer to its end (Completion follows on the UI queue).</summary>
        public static void AudioEnd() => Command(() => { foreach (var p in MediaPlayer.Players()) p.RunOut(); });

        /// <summary>A media button ("play", "pause", "next", "previous", "stop", "playpause") to the active media session.</summary>
        public static void MediaButton(string button) => Command(() =>
        {
            Keycode code;
            switch (button)
            {
                case "play": code = Keycode.MediaPlay; break;
                case "pause": code = Keycode.MediaPause; break;
                case "next": code = Keycode.MediaNext; break;
                case "previous": code = Keycode.MediaPrevious; break;
                case "stop": code = Keycode.MediaStop; break;
                case "playpause": code = Keycode.MediaPlayPause; break;
                default: throw new ArgumentException("media play|pause|next|previous");
            }
            var session = MediaSessionCompat.ActiveSession ?? throw new InvalidOperationException("no active media session");
            var intent = new Intent(Intent.ActionMediaButton);
            intent.PutExtra(Intent.ExtraKeyEvent, new KeyEvent(KeyEventActions.Down, code));
            session.DispatchMediaButton(intent);
        });

        // ---- the camera scanner (for the ZXing stand-in) ----

        /// <summary>True while the app waits for a scan (the camera scanner is open).</summary>
        public static bool ScannerOpen { get { lock (Gate) return _scanWaiter != null; } }

        /// <summary>The device's `scan text`: handed to the open scanner, or kept for the next one.</summary>
        public static void Scan(string text)
        {
            TaskCompletionSource<string> waiter;
            lock (Gate)
            {
                waiter = _scanWaiter;
                _scanWaiter = null;
                if (waiter == null) Scans.Enqueue(text);
            }
            waiter?.TrySetResult(text);
        }

        /// <summary>What the camera reads next: completes when the device scans (null if cancelled, e.g. by back).</summary>
        public static Task<string> NextScan()
        {
            lock (Gate)
            {
                if (Scans.Count > 0) return Task.FromResult(Scans.Dequeue());
                _scanWaiter?.TrySetResult(null);
                _scanWaiter = new TaskCompletionSource<string>();
                return _scanWaiter.Task;
            }
        }

        /// <summary>Closes the open scanner without a result.</summary>
        public static void CancelScan()
        {
            TaskCompletionSource<string> w;
            lock (Gate) { w = _scanWaiter; _scanWaiter = null; }
            w?.TrySetResult(null);
        }

        // ---- reading the screen ----

        public sealed class ScreenView
        {
            public string Id;
            public string Type;
            public string Text;
            public string Detail;     // image shown, progress "n/max", checked, web address
            public bool Hidden;
            public bool Disabled;
            public int Depth;
            public List<List<ScreenView>> Rows;   // for lists and grids: the views of each row
        }

        public sealed class ScreenDialog
        {
            public string Title;
            public string Message;
            public bool Progress;
            public List<string> Buttons;
        }

        public sealed class Screen
        {
            public string Activity;
            public string Title;
            public bool InBackground;
            public bool Exited;
            public string Crash;
            public bool KeepScreenOn;
            public bool KeyboardShown;
            public bool ScannerOpen;
            public List<ScreenView> Views = new List<ScreenView>();
            public List<ScreenDialog> Dialogs = new List<ScreenDialog>();
            public List<string> Menu;
            public List<string> Toasts = new List<string>();
            public List<string> Notifications = new List<string>();
            public List<string> Audio = new List<string>();
        }

        public static Screen ReadScreen()
        {
            CheckUi();
            var s = new Screen
            {
                InBackground = AppProcess.InBackground,
                Exited = Exited,
                Crash = Crash == null ? null : Crash.GetType().FullName + ": " + Crash.Message,
                ScannerOpen = ScannerOpen,
                KeyboardShown = Android.Views.InputMethods.InputMethodManager.KeyboardShown,
                Notifications = NotificationManager.Describe(),
                Audio = MediaPlayer.Players().Select(p => p.Describe()).ToList(),
            };
            lock (Gate)
            {
                long now = System.Environment.TickCount64;
                s.Toasts = ToastLog.Where(t => t.start <= now && now < t.end).Select(t => t.text).ToList();
            }
            var top = CurrentActivity;
            if (top == null) return s;
            s.Activity = top.GetType().Name;
            s.Title = top.Title;
            s.KeepScreenOn = (top.Window.Flags & WindowManagerFlags.KeepScreenOn) != 0;
            foreach (var c in top.Decor.Children) Describe(c, 0, false, s.Views);
            s.Dialogs = top.Dialogs.Where(d => d.IsShowing).Select(d => new ScreenDialog
            {
                Title = d.Title, Message = d.Message, Progress = d is ProgressDialog, Buttons = d.Buttons.Select(b => b.text).ToList(),
            }).ToList();
            s.Menu = top.OpenPopup?.Items.Select(i => i.IdName + ": " + i.Title).ToList();
            return s;
        }

        static void Describe(View v, int depth, bool hidden, List<ScreenView> into)
        {
            hidden |= v.Visibility != ViewStates.Visible;
            var sv = new ScreenView { Id = v.IdName, Type = v.GetType().Name, Hidden = hidden, Disabled = !v.Enabled, Depth = depth };
            switch (v)
            {
                case CheckBox cb: sv.Text = cb.Text; sv.Detail = cb.Checked ? "checked" : "unchecked"; break;
                case TextView tv: sv.Text = tv.Text; break;
                case WebView wv: sv.Text = wv.PageText; sv.Detail = wv.Url; break;
                case ImageView iv: sv.Detail = iv.ImageName; break;
                case ProgressBar pb: sv.Detail = pb.Indeterminate ? "indeterminate" : pb.Progress + "/" + pb.Max; break;
            }
            into.Add(sv);
            if (v is AbsListView list)
            {
                sv.Rows = list.Children.Select(r => { var row = new List<ScreenView>(); Describe(r, 0, hidden, row); return row; }).ToList();
                return;
            }
            if (v is ViewGroup g)
                foreach (var c in g.Children) Describe(c, depth + 1, hidden, into);
        }
    }
}
