// Stand-in for Xamarin.Android's Mono.Android (Android.App: Application, Activity, Service, attributes): only the members WelriRia calls.
// Activities, services and permissions behave as Android runs them; the transitions run on the UI queue (Looper.MainLooper).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool Debuggable { get; set; }
        public string Icon { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }

    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    public enum StartCommandResult
    {
        StickyCompatibility = 0,
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    public class Application : ContextWrapper
    {
        internal static readonly List<IActivityLifecycleCallbacks> Callbacks = new List<IActivityLifecycleCallbacks>();

        public Application() { Context = this; }
        public Application(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { Context = this; }

        public static Android.Content.Context Context { get; private set; }

        public override Android.Content.Context ApplicationContext => this;

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }
        public virtual void OnLowMemory() { }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => Callbacks.Add(callback);

        internal static void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            foreach (var c in Callbacks.ToArray()) call(c);
        }

        public interface IActivityLifecycleCallbacks : IJavaObject
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityStarted(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityStopped(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityDestroyed(Activity activity);
        }
    }

    public class Activity : ContextWrapper
    {
        internal enum State { New, Created, Started, Resumed, Paused, Stopped, Destroyed }

        internal State LifeState = State.New;
        internal readonly List<Dialog> Dialogs = new List<Dialog>();
        internal readonly Android.Widget.FrameLayout Decor;
        internal readonly Android.OS.Binder Token = new Android.OS.Binder();
        internal Android.Widget.PopupMenu OpenPopup;
        View _focus;

        public Activity()
        {
            Decor = new Android.Widget.FrameLayout(this) { Activity = this };
            Window = new Window(this);
            var label = GetType().GetCustomAttribute<ActivityAttribute>()?.Label;
            Title = label == null ? null : Android.Content.Res.ResourceTable.ResolveText(label);
        }

        public Activity(IntPtr handle, JniHandleOwnership transfer) : this() { }

        public Intent Intent { get; set; }
        public Window Window { get; }
        public string Title { get; set; }
        public bool IsFinishing { get; internal set; }
        public bool IsDestroyed => LifeState == State.Destroyed;
        public Application Application => (Application)Application.Context;
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public string LocalClassName => Class.Name;
        public View CurrentFocus => _focus;

        internal ActivityAttribute LaunchInfo => GetType().GetCustomAttribute<ActivityAttribute>();

        protected virtual void OnCreate(Bundle savedInstanceState) => Application.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        protected virtual void OnStart() => Application.Dispatch(c => c.OnActivityStarted(this));
        protected virtual void OnRestart() { }
        protected virtual void OnResume() => Application.Dispatch(c => c.OnActivityResumed(this));
        protected virtual void OnPause() => Application.Dispatch(c => c.OnActivityPaused(this));
        protected virtual void OnStop() => Application.Dispatch(c => c.OnActivityStopped(this));
        protected virtual void OnDestroy() => Application.Dispatch(c => c.OnActivityDestroyed(this));
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }

        public virtual void OnBackPressed() => Finish();
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        public void SetContentView(int layoutResID)
        {
            Decor.RemoveAllViews();
            _focus = null;
            LayoutInflater.Inflate(layoutResID, Decor);
            AppProcess.RequestLayout(this);
        }

        public View FindViewById(int id) => Decor.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)Decor.FindViewById(id);

        public bool RequestWindowFeature(WindowFeatures featureId) { Window.Features |= featureId; return true; }

        // As on Android: runs at once on the UI thread, otherwise is queued to it.
        public void RunOnUiThread(Action action)
        {
            if (Looper.MainLooper.IsCurrent) action();
            else Looper.MainLooper.Post(action);
        }

        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            Looper.MainLooper.Post(() => AppProcess.CompleteFinish(this));
        }

        public override void StartActivity(Intent intent) => AppProcess.StartActivity(this, intent);

        public bool ShouldShowRequestPermissionRationale(string permission) => AppProcess.ShouldShowRationale(permission);

        public void RequestPermissions(string[] permissions, int requestCode) => AppProcess.RequestPermissions(this, permissions, requestCode);

        internal void SetFocus(View view)
        {
            if (_focus == view) return;
            var old = _focus;
            _focus = view;
            old?.RaiseFocusChange(false);
            view?.RaiseFocusChange(true);
        }

        internal void PerformCreate() { LifeState = State.Created; OnCreate(null); }
        internal void PerformStart() { LifeState = State.Started; OnStart(); }
        internal void PerformRestart() { OnRestart(); PerformStart(); }
        internal void PerformResume() { LifeState = State.Resumed; OnResume(); AppProcess.RequestLayout(this); }
        internal void PerformPause() { LifeState = State.Paused; OnPause(); }
        internal void PerformStop() { LifeState = State.Stopped; OnStop(); }
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformPermissionResult(int code, string[] perms, Permission[] results) => OnRequestPermissionsResult(code, perms, results);

        internal void PerformDestroy()
        {
            IsFinishing = true;
            LifeState = State.Destroyed;
            OnDestroy();
            Dialogs.Clear();
            OpenPopup = null;
            Broadcasts.RemoveAllOf(this);
            AppProcess.UnbindAllOf(this);
        }
    }

    public abstract class Service : ContextWrapper
    {
        protected Service() { }
        protected Service(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }

        public void StopSelf() => AppProcess.StopService(this);

        public void StartForeground(int id, Notification notification) => NotificationManager.Post(id, notification, true);
        public void StopForeground(bool removeNotification) => NotificationManager.StopForeground(removeNotification);
    }

    // The app's process as the phone runs it: the task's activity stack, the running services and the granted permissions.
    static class AppProcess
    {
        internal static readonly List<Activity> Stack = new List<Activity>();
        internal static bool InBackground;
        static readonly HashSet<Activity> LayoutRequests = new HashSet<Activity>();

        internal static Activity Top => Stack.LastOrDefault(a => !a.IsFinishing);

        static Type ResolveType(Intent intent, Type baseType)
        {
            var t = intent.ComponentType;
            if (t == null && intent.Component != null)
                t = AndroidHost.AppTypes().FirstOrDefault(x => new Java.Lang.Class(x).Name == intent.Component.ClassName || x.FullName == intent.Component.ClassName);
            if (t != null && !baseType.IsAssignableFrom(t)) throw new ArgumentException(t.FullName + " is not a " + baseType.Name);
            return t;
        }

        // ---- activities ----

        internal static void StartActivity(Activity from, Intent intent)
        {
            var type = ResolveType(intent, typeof(Activity));
            if (type == null)
            {
                if (intent.ResolveActivity(PackageManager.Instance) == null)
                    throw new ActivityNotFoundException("No Activity found to handle " + intent);
                AndroidHost.RecordExternal(intent);
                return;
            }
            Looper.MainLooper.Post(() => Launch(type, intent));
        }

        static void Launch(Type type, Intent intent)
        {
            InBackground = false; // Android 9 brings the task to the front for a started activity
            var attr = type.GetCustomAttribute<ActivityAttribute>();
            bool singleTop = (intent.Flags & ActivityFlags.SingleTop) != 0 || attr?.LaunchMode == LaunchMode.SingleTop;
            var top = Top;
            var existing = Stack.LastOrDefault(a => !a.IsFinishing && a.GetType() == type);

            if (existing != null && (intent.Flags & ActivityFlags.ClearTop) != 0)
            {
                var above = Stack.Skip(Stack.IndexOf(existing) + 1).Where(a => !a.IsFinishing).ToList();
                if (singleTop)
                {
                    if (top != existing) PauseIfResumed(top);
                    foreach (var a in above) MarkFinishing(a);
                    existing.PerformNewIntent(intent);
                    BringBack(existing);
                    foreach (var a in Enumerable.Reverse(above)) Destroy(a);
                    return;
                }
                foreach (var a in above) MarkFinishing(a);
                MarkFinishing(existing);
                PauseIfResumed(top);
                var created = Create(type, intent);
                foreach (var a in Enumerable.Reverse(above)) Destroy(a);
                Destroy(existing);
                if (created == null) ResumeTop();
                return;
            }

            if (existing != null && (intent.Flags & ActivityFlags.ReorderToFront) != 0)
            {
                if (existing != top)
                {
                    PauseIfResumed(top);
                    Stack.Remove(existing);
                    Stack.Add(existing);
                    existing.PerformNewIntent(intent);
                    BringBack(existing);
                    Cover(top);
                }
                else NewIntentOnTop(top, intent);
                return;
            }

            if (singleTop && top != null && top.GetType() == type)
            {
                NewIntentOnTop(top, intent);
                return;
            }

            PauseIfResumed(top);
            var activity = Create(type, intent);
            if (activity == null) { ResumeTop(); return; }
            if (top != null && top != activity) Cover(top);
        }

        static void NewIntentOnTop(Activity top, Intent intent)
        {
            bool wasResumed = top.LifeState == Activity.State.Resumed;
            if (wasResumed) top.PerformPause();
            top.PerformNewIntent(intent);
            if (wasResumed || !InBackground) BringBack(top);
        }

        // Creates, starts and resumes a new activity on top; null when it finished itself in OnCreate.
        static Activity Create(Type type, Intent intent)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            Stack.Add(activity);
            activity.PerformCreate();
            if (activity.IsFinishing) { Destroy(activity); return null; }
            activity.PerformStart();
            if (activity.IsFinishing) { Destroy(activity); return null; }
            activity.PerformResume();
            return activity;
        }

        // The activity below a new top: stopped, or finished when it keeps no history.
        static void Cover(Activity below)
        {
            if (below == null || below.LifeState == Activity.State.Destroyed) return;
            if (below.LaunchInfo?.NoHistory == true)
            {
                MarkFinishing(below);
                StopIfStarted(below);
                Destroy(below);
                return;
            }
            StopIfStarted(below);
        }

        static void MarkFinishing(Activity a)
        {
            a.IsFinishing = true;
        }

        static void PauseIfResumed(Activity a)
        {
            if (a != null && a.LifeState == Activity.State.Resumed) a.PerformPause();
        }

        static void StopIfStarted(Activity a)
        {
            if (a == null) return;
            PauseIfResumed(a);
            if (a.LifeState == Activity.State.Started || a.LifeState == Activity.State.Paused) a.PerformStop();
        }

        static void BringBack(Activity a)
        {
            if (InBackground) return;
            if (a.LifeState == Activity.State.Stopped) a.PerformRestart();
            else if (a.LifeState == Activity.State.Created) a.PerformStart();
            if (a.LifeState != Activity.State.Resumed) a.PerformResume();
        }

        static void Destroy(Activity a)
        {
            if (a.LifeState == Activity.State.Destroyed) { Stack.Remove(a); return; }
            StopIfStarted(a);
            a.PerformDestroy();
            Stack.Remove(a);
            LayoutRequests.Remove(a);
        }

        static void ResumeTop()
        {
            var top = Top;
            if (top != null) BringBack(top);
        }

        internal static void CompleteFinish(Activity activity)
        {
            if (activity.LifeState == Activity.State.Destroyed || !Stack.Contains(activity)) return;
            bool wasTop = Stack.Where(a => a.LifeState != Activity.State.Destroyed).LastOrDefault() == activity
                          || activity.LifeState == Activity.State.Resumed;
            PauseIfResumed(activity);
            if (wasTop) ResumeTop();
            Destroy(activity);
        }

        internal static void Back()
        {
            var top = Top;
            if (top == null) return;
            var dialog = top.Dialogs.LastOrDefault(d => d.IsShowing);
            if (dialog != null) { if (dialog.Cancelable) dialog.Cancel(); return; }
            if (top.OpenPopup != null) { top.OpenPopup.Dismiss(); return; }
            top.OnBackPressed();
        }

        internal static void Home()
        {
            if (InBackground) return;
            var top = Top;
            StopIfStarted(top);
            InBackground = true;
        }

        internal static void Resume()
        {
            if (!InBackground) return;
            InBackground = false;
            ResumeTop();
        }

        internal static void Launcher(Type main)
        {
            var intent = new Intent(Application.Context, main) { Action = "android.intent.action.MAIN" };
            intent.AddFlags(ActivityFlags.NewTask);
            Looper.MainLooper.Post(() => Launch(main, intent));
        }

        // ---- layout passes (after resume and after a view asks for one) ----

        internal static void RequestLayout(Activity a)
        {
            if (a == null || !LayoutRequests.Add(a)) return;
            Looper.MainLooper.Post(() =>
            {
                LayoutRequests.Remove(a);
                if (a.LifeState == Activity.State.Resumed || a.LifeState == Activity.State.Started || a.LifeState == Activity.State.Paused)
                    Android.Views.LayoutPass.Run(a);
            });
        }

        // ---- permissions ----

        static readonly HashSet<string> Granted = new HashSet<string>();
        static readonly HashSet<string> Denied = new HashSet<string>();
        static readonly string[] Dangerous =
        {
            "android.permission.ACCESS_FINE_LOCATION", "android.permission.ACCESS_COARSE_LOCATION", "android.permission.CAMERA",
            "android.permission.READ_EXTERNAL_STORAGE", "android.permission.WRITE_EXTERNAL_STORAGE", "android.permission.RECORD_AUDIO",
            "android.permission.READ_PHONE_STATE", "android.permission.READ_CONTACTS", "android.permission.GET_ACCOUNTS",
        };

        static bool Declared(string p) => AndroidHost.ManifestPermissions == null || AndroidHost.ManifestPermissions.Contains(p);

        internal static bool IsGranted(string p) => Declared(p) && (!Dangerous.Contains(p) || Granted.Contains(p));

        internal static bool ShouldShowRationale(string p) => Denied.Contains(p) && !Granted.Contains(p);

        // The phone asks the user in a system dialog (Deny / Allow) over the activity, then reports to OnRequestPermissionsResult.
        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Looper.MainLooper.Post(() =>
            {
                var ask = permissions.Where(p => Declared(p) && !IsGranted(p)).ToList();
                if (ask.Count == 0) { Deliver(activity, permissions, requestCode, false); return; }
                bool wasResumed = activity.LifeState == Activity.State.Resumed;
                if (wasResumed) activity.PerformPause();
                var dialog = new Dialog(activity) { Title = "Allow " + AndroidHost.AppLabel + " to " + Describe(ask[0]) + "?", System = true };
                Action<bool> answer = allow =>
                {
                    foreach (var p in ask) { if (allow) { Granted.Add(p); Denied.Remove(p); } else Denied.Add(p); }
                    Deliver(activity, permissions, requestCode, wasResumed);
                };
                dialog.AddButton("Deny", DialogButtonType.Negative, (s, e) => answer(false));
                dialog.AddButton("Allow", DialogButtonType.Positive, (s, e) => answer(true));
                dialog.CancelAction = () => answer(false);
                dialog.Show();
            });
        }

        static void Deliver(Activity activity, string[] permissions, int code, bool resume)
        {
            if (activity.LifeState == Activity.State.Destroyed) return;
            var results = permissions.Select(p => IsGranted(p) ? Permission.Granted : Permission.Denied).ToArray();
            activity.PerformPermissionResult(code, permissions, results);
            if (resume && !InBackground && Top == activity && activity.LifeState == Activity.State.Paused) activity.PerformResume();
        }

        static string Describe(string p)
        {
            if (p.Contains("LOCATION")) return "access this device's location";
            if (p.Contains("CAMERA")) return "take pictures and record video";
            if (p.Contains("STORAGE")) return "access photos, media, and files on your device";
            if (p.Contains("AUDIO")) return "record audio";
            return "use " + p.Substring(p.LastIndexOf('.') + 1);
        }

        // ---- services ----

        sealed class ServiceRecord
        {
            public Service Instance;
            public bool Started;
            public IBinder Binder;
            public bool BinderAsked;
            public int StartId;
            public readonly List<(IServiceConnection conn, Android.Content.Context owner)> Connections = new List<(IServiceConnection, Android.Content.Context)>();
        }

        static readonly Dictionary<Type, ServiceRecord> Services = new Dictionary<Type, ServiceRecord>();

        static Type ServiceType(Intent intent)
        {
            var t = ResolveType(intent, typeof(Service));
            if (t == null) throw new Java.Lang.IllegalArgumentException("Service Intent must be explicit: " + intent);
            return t;
        }

        static ServiceRecord Ensure(Type t)
        {
            if (Services.TryGetValue(t, out var r)) return r;
            r = new ServiceRecord { Instance = (Service)Activator.CreateInstance(t) };
            Services[t] = r;
            r.Instance.OnCreate();
            return r;
        }

        internal static ComponentName StartService(Intent intent)
        {
            var t = ServiceType(intent);
            Looper.MainLooper.Post(() =>
            {
                var r = Ensure(t);
                r.Started = true;
                r.Instance.OnStartCommand(intent, 0, ++r.StartId);
            });
            return new ComponentName(Application.Context, t);
        }

        internal static bool StopService(Intent intent)
        {
            var t = ServiceType(intent);
            bool running = Services.TryGetValue(t, out var rec) && rec.Started;
            Looper.MainLooper.Post(() => StopRecord(t));
            return running;
        }

        internal static void StopService(Service service) => Looper.MainLooper.Post(() => StopRecord(service.GetType()));

        static void StopRecord(Type t)
        {
            if (!Services.TryGetValue(t, out var r)) return;
            r.Started = false;
            if (r.Connections.Count == 0) { Services.Remove(t); r.Instance.OnDestroy(); }
        }

        internal static bool BindService(Android.Content.Context owner, Intent intent, IServiceConnection conn, Bind flags)
        {
            var t = ServiceType(intent);
            Looper.MainLooper.Post(() =>
            {
                if (!Services.ContainsKey(t) && (flags & Bind.AutoCreate) == 0) return;
                var r = Ensure(t);
                r.Connections.Add((conn, owner));
                if (!r.BinderAsked) { r.BinderAsked = true; r.Binder = r.Instance.OnBind(intent); }
                if (r.Binder != null) conn.OnServiceConnected(new ComponentName(Application.Context, t), r.Binder);
            });
            return true;
        }

        internal static void UnbindService(IServiceConnection conn)
        {
            var r = Services.FirstOrDefault(kv => kv.Value.Connections.Any(c => c.conn == conn));
            if (r.Value == null) throw new Java.Lang.IllegalArgumentException("Service not registered: " + conn);
            r.Value.Connections.RemoveAll(c => c.conn == conn);
            if (r.Value.Connections.Count == 0 && !r.Value.Started) { Services.Remove(r.Key); r.Value.Instance.OnDestroy(); }
        }

        internal static void UnbindAllOf(Android.Content.Context owner)
        {
            foreach (var kv in Services.ToList())
                foreach (var c in kv.Value.Connections.Where(c => c.owner == owner).ToList())
                    UnbindService(c.conn);
        }

        internal static IEnumerable<Service> RunningServices => Services.Values.Select(r => r.Instance);
    }

    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }
}
