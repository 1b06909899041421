// Stand-in for Xamarin.Android's Mono.Android: the app's process as Android runs it (behind Android.App and Android.Content).
// The task's activity stack with Android's launch rules, the running services and the runtime permissions.
// Starting and finishing activities, services and bindings happen on the UI queue, after the calling code returns, as on Android.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace Android.App;

static class AppProcess
{
    internal static readonly List<Activity> Stack = new();
    internal static bool InBackground;
    static readonly HashSet<Activity> LayoutRequests = new();

    internal static Activity Top => Stack.LastOrDefault(a => !a.IsFinishing);

    static Type ResolveType(Intent intent, Type baseType)
    {
        var c = intent.Component;
        var t = c?.Type ?? (c == null ? null : AndroidHost.AppTypes().FirstOrDefault(x => Java.Lang.Class.FromType(x).Name == c.ClassName || x.FullName == c.ClassName));
        return t == null || baseType.IsAssignableFrom(t) ? t : throw new Java.Lang.IllegalArgumentException(t.FullName + " is not a " + baseType.Name);
    }

    // ---- activities ----

    internal static void StartActivity(Intent intent)
    {
        var type = ResolveType(intent, typeof(Activity));
        if (type != null) { Looper.MainLooper.Post(() => Launch(type, intent)); return; }
        if (intent.ResolveActivity(PackageManager.Instance) == null) throw new ActivityNotFoundException("No Activity found to handle " + intent);
        AndroidHost.RecordExternal(intent);
    }

    static Type _main;

    internal static void Launcher(Type main)
    {
        _main = main;
        var intent = new Intent(Application.Context, main) { Action = "android.intent.action.MAIN", Flags = ActivityFlags.NewTask };
        Looper.MainLooper.Post(() => Launch(main, intent));
    }

    // Android's launch rules: CLEAR_TOP, REORDER_TO_FRONT, SINGLE_TOP (flag or launchMode), and noHistory for the one covered.
    static void Launch(Type type, Intent intent)
    {
        InBackground = false; // Android 9 brings the task to the front for a started activity
        bool singleTop = (intent.Flags & ActivityFlags.SingleTop) != 0 || type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTop;
        var top = Top;                                                                 // topmost not finishing
        var shown = Stack.LastOrDefault(a => a.LifeState == Activity.State.Resumed);   // what the user sees (may be finishing)
        var existing = Stack.LastOrDefault(a => !a.IsFinishing && a.GetType() == type);

        if (existing != null && (intent.Flags & ActivityFlags.ClearTop) != 0)
        {
            var above = Stack.Skip(Stack.IndexOf(existing) + 1).ToList();
            foreach (var a in above) a.IsFinishing = true;
            if (shown != existing) PauseIfResumed(shown);
            if (singleTop)
            {
                existing.PerformNewIntent(intent);
                BringBack(existing);
            }
            else
            {
                existing.IsFinishing = true;
                if (Create(type, intent) == null) ResumeTop();
                Destroy(existing);
            }
            foreach (var a in Enumerable.Reverse(above)) Destroy(a);
            return;
        }
        if (existing != null && (intent.Flags & ActivityFlags.ReorderToFront) != 0 && existing != top)
        {
            PauseIfResumed(shown);
            Stack.Remove(existing);
            Stack.Add(existing);
            existing.PerformNewIntent(intent);
            BringBack(existing);
            Cover(top);
            return;
        }
        if (top != null && top.GetType() == type && (singleTop || (intent.Flags & ActivityFlags.ReorderToFront) != 0))
        {
            bool resumed = top.LifeState == Activity.State.Resumed;
            if (resumed) top.PerformPause();
            top.PerformNewIntent(intent);
            BringBack(top);
            return;
        }
        PauseIfResumed(shown);
        var activity = Create(type, intent);
        if (activity == null) ResumeTop();
        else if (top != null) Cover(top);
    }

    // Creates, starts and resumes a new activity on top; null when it finished itself meanwhile.
    static Activity Create(Type type, Intent intent)
    {
        var activity = (Activity)Activator.CreateInstance(type);
        activity.Intent = intent;
        Stack.Add(activity);
        activity.PerformCreate();
        if (!activity.IsFinishing) activity.PerformStart();
        if (activity.IsFinishing) { Destroy(activity); return null; }
        activity.PerformResume();
        return activity;
    }

    // The activity below a new top is stopped, or finished when it keeps no history.
    static void Cover(Activity below)
    {
        if (below.LifeState == Activity.State.Destroyed) return;
        if (below.LaunchInfo?.NoHistory == true) { below.IsFinishing = true; Destroy(below); }
        else StopIfStarted(below);
    }

    static void PauseIfResumed(Activity a)
    {
        if (a != null && a.LifeState == Activity.State.Resumed) a.PerformPause();
    }

    static void StopIfStarted(Activity a)
    {
        PauseIfResumed(a);
        if (a.LifeState == Activity.State.Started || a.LifeState == Activity.State.Paused) a.PerformStop();
    }

    static void BringBack(Activity a)
    {
        if (InBackground) return;
        if (a.LifeState == Activity.State.Stopped) a.PerformRestart();
        if (a.LifeState != Activity.State.Resumed) a.PerformResume();
    }

    static void Destroy(Activity a)
    {
        if (a.LifeState != Activity.State.Destroyed)
        {
            StopIfStarted(a);
            a.PerformDestroy();
        }
        Stack.Remove(a);
    }

    static void ResumeTop()
    {
        if (Top != null) BringBack(Top);
    }

    internal static void CompleteFinish(Activity activity)
    {
        if (activity.LifeState == Activity.State.Destroyed || !Stack.Contains(activity)) return;
        bool shown = activity.LifeState == Activity.State.Resumed;
        PauseIfResumed(activity);
        if (shown) ResumeTop();
        Destroy(activity);
    }

    // Back closes the open dialog (if it may be cancelled) or menu first, then goes to the activity.
    internal static void Back()
    {
        var top = Top;
        var dialog = top?.Dialogs.LastOrDefault(d => d.IsShowing);
        if (dialog != null) { if (dialog.Cancelable) dialog.Cancel(); }
        else if (top?.OpenPopup != null) top.OpenPopup.Dismiss();
        else top?.OnBackPressed();
    }

    internal static void Home()
    {
        if (InBackground || Top == null) return;
        StopIfStarted(Top);
        InBackground = true;
    }

    // The launcher icon: back to the task, or, when back emptied it, the MainLauncher activity again.
    internal static void Resume()
    {
        if (Top == null && _main != null) { Launcher(_main); return; }
        if (!InBackground) return;
        InBackground = false;
        ResumeTop();
    }

    // A layout pass after a resume or a view's change, once per turn of the queue.
    internal static void RequestLayout(Activity a)
    {
        lock (LayoutRequests) if (!LayoutRequests.Add(a)) return;
        Looper.MainLooper.Post(() =>
        {
            lock (LayoutRequests) LayoutRequests.Remove(a);
            if (a.LifeState >= Activity.State.Started && a.LifeState <= Activity.State.Paused) Android.Views.LayoutPass.Run(a);
        });
    }

    // ---- permissions ----

    static readonly HashSet<string> Granted = new();
    static readonly HashSet<string> Denied = new();
    /// <summary>
    /// Only these names count as dangerous here, so any other permission the manifest declares is
    /// granted at once; Android also treats others as dangerous, such as READ_CALENDAR or SEND_SMS,
    /// and asks the user for them.
    /// </summary>
    static readonly string[] Dangerous =
    {
        "ACCESS_FINE_LOCATION", "ACCESS_COARSE_LOCATION", "CAMERA", "READ_EXTERNAL_STORAGE", "WRITE_EXTERNAL_STORAGE",
        "RECORD_AUDIO", "READ_PHONE_STATE", "READ_CONTACTS", "GET_ACCOUNTS",
    };

    static bool Declared(string p) => AndroidHost.ManifestPermissions == null || AndroidHost.ManifestPermissions.Contains(p);

    // A permission the manifest declares: normal ones are granted at install, dangerous ones when the user allows them.
    internal static bool IsGranted(string p) => Declared(p) && (!Dangerous.Contains(p.Substring(p.LastIndexOf('.') + 1)) || Granted.Contains(p));
    internal static bool ShouldShowRationale(string p) => Denied.Contains(p) && !Granted.Contains(p);

    // The phone asks in a system dialog (Deny / Allow) over the paused activity, then calls OnRequestPermissionsResult and resumes it.
    internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => Looper.MainLooper.Post(() =>
    {
        var ask = permissions.Where(p => Declared(p) && !IsGranted(p)).ToList();
        bool resumed = activity.LifeState == Activity.State.Resumed;
        if (ask.Count == 0) { Deliver(activity, permissions, requestCode, false); return; }
        if (resumed) activity.PerformPause();
        // One dialog answers every asked permission at once and is titled by the first of them,
        // unlike Android, which asks in turn for each permission group.
        var dialog = new Dialog(activity) { Title = "Allow " + AndroidHost.AppLabel + " to " + Describe(ask[0]) + "?" };
        Action<bool> answer = allow =>
        {
            foreach (var p in ask) if (allow) Granted.Add(p); else Denied.Add(p);
            Deliver(activity, permissions, requestCode, resumed);
        };
        dialog.AddButton("Deny", DialogButtonType.Negative, (s, e) => answer(false));
        dialog.AddButton("Allow", DialogButtonType.Positive, (s, e) => answer(true));
        dialog.CancelAction = () => answer(false);
        dialog.Show();
    });

    static void Deliver(Activity activity, string[] permissions, int code, bool resume)
    {
        if (activity.LifeState == Activity.State.Destroyed) return;
        activity.PerformPermissionResult(code, permissions, permissions.Select(p => IsGranted(p) ? Permission.Granted : Permission.Denied).ToArray());
        if (resume && !InBackground && Top == activity && activity.LifeState == Activity.State.Paused) activity.PerformResume();
    }

    static string Describe(string p) =>
        p.Contains("LOCATION") ? "access this device's location"
        : p.Contains("CAMERA") ? "take pictures and record video"
        : p.Contains("STORAGE") ? "access photos, media, and files on your device"
        : "use " + p.Substring(p.LastIndexOf('.') + 1);

    // ---- services ----

    sealed class ServiceRecord
    {
        public Service Instance;
        public bool Started, BinderAsked;
        public IBinder Binder;
        public int StartId;
        public readonly List<(IServiceConnection conn, Context owner)> Connections = new List<(IServiceConnection, Context)>();
    }

    static readonly Dictionary<Type, ServiceRecord> Services = new();

    static Type ServiceType(Intent intent) => ResolveType(intent, typeof(Service)) ?? throw new Java.Lang.IllegalArgumentException("Service Intent must be explicit: " + intent);

    static ServiceRecord Ensure(Type t)
    {
        if (Services.TryGetValue(t, out var r)) return r;
        Services[t] = r = new ServiceRecord { Instance = (Service)Activator.CreateInstance(t) };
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
        bool running = Services.TryGetValue(t, out var r) && r.Started;
        StopService(t);
        return running;
    }

    // A stopped service is destroyed once nothing is bound to it.
    internal static void StopService(Type t) => Looper.MainLooper.Post(() =>
    {
        if (!Services.TryGetValue(t, out var r)) return;
        r.Started = false;
        if (r.Connections.Count == 0) { Services.Remove(t); r.Instance.OnDestroy(); }
    });

    internal static bool BindService(Context owner, Intent intent, IServiceConnection conn, Bind flags)
    {
        var t = ServiceType(intent);
        Looper.MainLooper.Post(() =>
        {
            // Without AutoCreate, a binding to a service that is not running is dropped, so
            // starting the service later never connects it; Android keeps such a binding and calls
            // OnServiceConnected once the service is started.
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

    internal static void UnbindAllOf(Context owner)
    {
        foreach (var c in Services.Values.SelectMany(r => r.Connections).Where(c => c.owner == owner).ToList()) UnbindService(c.conn);
    }
}
