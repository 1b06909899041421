// Stand-in for Xamarin.Android's Mono.Android (Android.OS): only the members WelriRia calls.
// The main Looper is the device's command loop: a queue of work run on that one thread (see AndroidHost).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Runtime;

namespace Android.OS;

public interface IParcelable : IJavaObject { }

public interface IBinder : IJavaObject { }

public class Binder : Java.Lang.Object, IBinder { }

public enum BuildVersionCodes { M = 23, O = 26, Oreo = 26, P = 28 }

public enum BatteryStatus { Unknown = 1, Charging = 2, Discharging = 3, NotCharging = 4, Full = 5 }

public static class Build
{
    public static class VERSION
    {
        // The device is an Android 9 (API 28) phone.
        public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
    }
}

public sealed class Bundle : Java.Lang.Object, IParcelable
{
    readonly Dictionary<string, object> _values = new();
    internal void Put(string key, object value) => _values[key] = value;
    internal T Get<T>(string key, T fallback) => _values.TryGetValue(key, out var v) && v is T t ? t : fallback;
}

public static class Environment
{
    public const string DirectoryDownloads = "Download";
    public const string MediaMounted = "mounted";

    public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(AndroidHost.SdcardDir);
    public static string ExternalStorageState => Directory.Exists(AndroidHost.SdcardDir) ? MediaMounted : "removed";
    public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Path.Combine(AndroidHost.SdcardDir, type ?? ""));
}

public sealed class Looper : Java.Lang.Object
{
    static Looper _main;
    readonly Thread _thread;
    readonly object _gate = new object();
    readonly List<(long due, long seq, Action action)> _queue = new List<(long, long, Action)>();
    long _seq;

    Looper(Thread thread) { _thread = thread; }

    public static Looper MainLooper => _main;
    public static Looper MyLooper() => _main != null && _main.IsCurrent ? _main : null;

    internal bool IsCurrent => _thread == Thread.CurrentThread;
    internal long Posted { get { lock (_gate) return _seq; } }
    internal static long Now() => System.Environment.TickCount64;

    // Makes the calling thread the UI thread: its SynchronizationContext posts to this queue.
    internal static Looper PrepareMain()
    {
        _main = new Looper(Thread.CurrentThread);
        SynchronizationContext.SetSynchronizationContext(new UiContext(_main));
        return _main;
    }

    internal void Post(Action action, long delayMillis = 0)
    {
        lock (_gate)
        {
            _queue.Add((Now() + Math.Max(0, delayMillis), _seq++, action));
            Monitor.PulseAll(_gate);
        }
    }

    // Runs the items due now in order (what they post runs on the next call); returns how many ran.
    internal int RunPending()
    {
        int ran = 0;
        long limit;
        lock (_gate) limit = _seq;
        while (true)
        {
            Action next;
            lock (_gate)
            {
                int best = -1;
                long now = Now();
                for (int i = 0; i < _queue.Count; i++)
                    if (_queue[i].due <= now && _queue[i].seq < limit && (best < 0 || _queue[i].due < _queue[best].due || (_queue[i].due == _queue[best].due && _queue[i].seq < _queue[best].seq)))
                        best = i;
                if (best < 0) return ran;
                next = _queue[best].action;
                _queue.RemoveAt(best);
            }
            AndroidHost.RunGuarded(next);
            ran++;
        }
    }

    // Blocks until an item is due or the time is up; true when work is due.
    internal bool WaitForWork(int millis)
    {
        long end = Now() + millis;
        lock (_gate)
            while (true)
            {
                long now = Now(), nextDue = long.MaxValue;
                foreach (var q in _queue) nextDue = Math.Min(nextDue, q.due);
                if (nextDue <= now) return true;
                if (now >= end) return false;
                Monitor.Wait(_gate, (int)Math.Max(1, Math.Min(end, nextDue) - now));
            }
    }

    sealed class UiContext : SynchronizationContext
    {
        readonly Looper _looper;
        public UiContext(Looper looper) { _looper = looper; }
        public override void Post(SendOrPostCallback d, object state) => _looper.Post(() => d(state));
        public override SynchronizationContext CreateCopy() => this;

        public override void Send(SendOrPostCallback d, object state)
        {
            if (_looper.IsCurrent) { d(state); return; }
            using var done = new ManualResetEventSlim();
            _looper.Post(() => { try { d(state); } finally { done.Set(); } });
            done.Wait();
        }
    }
}

public class Handler : Java.Lang.Object
{
    readonly Looper _looper;

    // A new Handler belongs to the calling thread's Looper, and only the UI thread has one.
    public Handler() : this(Looper.MyLooper() ?? throw new Java.Lang.RuntimeException("Can't create handler inside thread that has not called Looper.prepare()")) { }
    public Handler(Looper looper) { _looper = looper ?? throw new ArgumentNullException(nameof(looper)); }

    public bool Post(Action action)
    {
        _looper.Post(action);
        return true;
    }
}
