// Stand-in for Xamarin.Android's Mono.Android (Android.App: Application, Activity, Service, their attributes): only the members WelriRia calls.
// The lifecycle methods are called by Android.App.AppProcess as Android calls them.
using System;
using System.Collections.Generic;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App;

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

public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }

[Flags]
public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

public class Application : ContextWrapper
{
    static readonly List<IActivityLifecycleCallbacks> Callbacks = new();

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
    internal readonly List<Dialog> Dialogs = new();
    internal readonly Android.Widget.FrameLayout Decor;
    internal readonly Android.OS.Binder Token = new Android.OS.Binder();
    internal Android.Widget.PopupMenu OpenPopup;

    public Activity()
    {
        Decor = new Android.Widget.FrameLayout(this) { Activity = this };
        Window = new Window();
        Title = Android.Content.Res.ResourceTable.ResolveText(LaunchInfo?.Label);
    }

    public Intent Intent { get; set; }
    public Window Window { get; }
    public string Title { get; set; }
    public bool IsFinishing { get; internal set; }
    public bool IsDestroyed => LifeState == State.Destroyed;
    public LayoutInflater LayoutInflater => new LayoutInflater(this);
    public string LocalClassName => Class.Name;
    public View CurrentFocus { get; private set; }
    internal ActivityAttribute LaunchInfo => GetType().GetCustomAttribute<ActivityAttribute>();

    // The base methods tell the Application's lifecycle callbacks, as Android's super.onX() does.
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
        View.CheckUiThread();
        Decor.RemoveAllViews();
        CurrentFocus = null;
        LayoutInflater.Inflate(layoutResID, Decor);
    }

    public View FindViewById(int id) => Decor.FindViewById(id);
    public T FindViewById<T>(int id) where T : View => (T)Decor.FindViewById(id);

    /// <summary>
    /// Always gives true and may be called at any time in this stub, unlike Android, which throws
    /// an AndroidRuntimeException when a window feature is requested after content has been added.
    /// </summary>
    public bool RequestWindowFeature(WindowFeatures featureId)
    {
        Window.Features |= featureId;
        return true;
    }

    // Runs at once on the UI thread, otherwise is queued to it.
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

    public override void StartActivity(Intent intent) => AppProcess.StartActivity(intent);
    public bool ShouldShowRequestPermissionRationale(string permission) => AppProcess.ShouldShowRationale(permission);
    public void RequestPermissions(string[] permissions, int requestCode) => AppProcess.RequestPermissions(this, permissions, requestCode);

    internal void SetFocus(View view)
    {
        if (CurrentFocus == view) return;
        var old = CurrentFocus;
        CurrentFocus = view;
        old?.RaiseFocusChange(false);
        view?.RaiseFocusChange(true);
    }

    /// <summary>
    /// OnCreate always gets a null bundle here, and no state is ever saved for it, unlike Android,
    /// which passes the bundle saved in onSaveInstanceState when it recreates an activity.
    /// </summary>
    internal void PerformCreate() { LifeState = State.Created; OnCreate(null); }
    internal void PerformStart() { LifeState = State.Started; OnStart(); }
    internal void PerformRestart() { OnRestart(); PerformStart(); }
    internal void PerformResume() { LifeState = State.Resumed; OnResume(); AppProcess.RequestLayout(this); }
    internal void PerformPause() { LifeState = State.Paused; OnPause(); }
    internal void PerformStop() { LifeState = State.Stopped; OnStop(); }
    internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
    internal void PerformPermissionResult(int code, string[] perms, Permission[] results) => OnRequestPermissionsResult(code, perms, results);

    // Dialogs go with the window; receivers and service connections the activity left are dropped, as Android does.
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
    public virtual void OnCreate() { }
    public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
    public abstract IBinder OnBind(Intent intent);
    public virtual void OnDestroy() { }

    public void StopSelf() => AppProcess.StopService(GetType());
    public void StartForeground(int id, Notification notification) => NotificationManager.Post(id, notification, true);
    public void StopForeground(bool removeNotification) => NotificationManager.StopForeground(removeNotification);
}
