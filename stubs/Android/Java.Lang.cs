// Stand-in for Xamarin.Android's Mono.Android (Java.Lang): only the members WelriRia calls.
// Java objects are plain .NET objects; the boxing of .NET values the app relies on (View.Tag = 0; (int)view.Tag) is Xamarin's.
using System;
using System.Globalization;
using System.Threading;
using Android.Runtime;

namespace Java.Lang;

public interface ICharSequence
{
    int Length();
    string ToString();
}

public interface IRunnable : IJavaObject
{
    void Run();
}

public class Object : IJavaObject
{
    /// <summary>
    /// Handle stays IntPtr.Zero here. In Xamarin, a new Java.Lang.Object gets a handle to a Java
    /// peer.
    /// </summary>
    public Object() { }
    public Object(IntPtr handle, JniHandleOwnership transfer) { Handle = handle; }

    public IntPtr Handle { get; }
    public Class Class => new Class(GetType());

    // Java's Object.wait: the caller must hold the object's monitor.
    public void Wait(long millis)
    {
        // With millis 0 this returns at once, unlike Java, where wait(0) waits until notified. The
        // IllegalMonitorStateException comes as a RuntimeException that carries that name in its
        // message.
        if (!Monitor.IsEntered(this)) throw new RuntimeException("IllegalMonitorStateException: object not locked by thread before wait()");
        Monitor.Wait(this, TimeSpan.FromMilliseconds(millis));
    }

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }

    public static implicit operator Object(int value) => new Integer(value);
    /// <summary>
    /// Xamarin converts long, bool, double and string to Java.Lang.Long, Boolean, Double and
    /// String. Here they become a private Boxed, so only int gives a Number (Integer).
    /// </summary>
    public static implicit operator Object(long value) => new Boxed(value);
    public static implicit operator Object(bool value) => new Boxed(value);
    public static implicit operator Object(double value) => new Boxed(value);
    public static implicit operator Object(string value) => value == null ? null : new Boxed(value);

    public static explicit operator int(Object value) => value is Integer i ? i.IntValue() : (int)Unbox<long>(value);
    public static explicit operator long(Object value) => value is Integer i ? i.IntValue() : Unbox<long>(value);
    public static explicit operator bool(Object value) => Unbox<bool>(value);
    public static explicit operator double(Object value) => Unbox<double>(value);
    public static explicit operator string(Object value) => value?.ToString();

    static T Unbox<T>(Object value) => value is Boxed b && b.Value is T t ? t
        : throw new InvalidCastException($"Unable to convert instance of type '{value?.GetType().FullName ?? "null"}' to type '{typeof(T).Name}'.");

    sealed class Boxed : Object
    {
        public readonly object Value;
        public Boxed(object value) { Value = value; }
        public override string ToString() => Value is bool v ? (v ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
        public override bool Equals(object obj) => obj is Boxed b && Equals(b.Value, Value);
        public override int GetHashCode() => Value.GetHashCode();
    }
}

public sealed class Class : Object
{
    internal Class(Type type) { Type = type; }
    internal Type Type { get; }

    // The Java name Xamarin gives a managed type: lower-cased namespace + type name.
    public string Name => (Type.Namespace ?? "").ToLowerInvariant() + "." + Type.Name;
    public static Class FromType(Type type) => new Class(type);
}

public abstract class Number : Object
{
    public abstract int IntValue();
}

public sealed class Integer : Number
{
    readonly int _value;
    public Integer(int value) { _value = value; }
    public override int IntValue() => _value;
    public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    public override bool Equals(object obj) => obj is Integer i && i._value == _value;
    public override int GetHashCode() => _value;
}

public class Runnable : Object, IRunnable
{
    readonly Action _action;
    public Runnable(Action handler) { _action = handler; }
    public virtual void Run() => _action?.Invoke();
}

public class Throwable : System.Exception, IJavaObject
{
    public Throwable() { }
    public Throwable(string message, System.Exception inner = null) : base(message, inner) { }
    public IntPtr Handle => IntPtr.Zero;
    public void Dispose() { }
}

public class Exception : Throwable
{
    public Exception() { }
    public Exception(string message) : base(message) { }
}

public class RuntimeException(string message) : Exception(message);

public class IllegalArgumentException(string message) : RuntimeException(message);

public class IllegalStateException(string message) : RuntimeException(message);

public class SecurityException(string message) : RuntimeException(message);

public class Thread : Object
{
    public interface IUncaughtExceptionHandler : IJavaObject
    {
        void UncaughtException(Thread t, Throwable e);
    }

    public static IUncaughtExceptionHandler DefaultUncaughtExceptionHandler { get; set; }

    readonly System.Threading.Thread _thread;
    Thread(System.Threading.Thread thread) { _thread = thread; }
    public string Name => _thread.Name ?? "Thread-" + _thread.ManagedThreadId;
    public static Thread CurrentThread() => new Thread(System.Threading.Thread.CurrentThread);
}

public static class JavaSystem
{
    public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // The app's process ends (AndroidHost.Exited); the call does not return on the UI thread.
    public static void Exit(int status) => AndroidHost.ExitApp(status);
}

public class Runtime : Object
{
    static readonly Runtime Instance = new Runtime();
    public static Runtime GetRuntime() => Instance;

    // Starts the program as Java's exec does (command split at blanks); IOException when it cannot run.
    public Process Exec(string command)
    {
        // Java splits at any whitespace and throws IllegalArgumentException for an empty command.
        // Here only spaces split, and an empty command fails at parts[0].
        var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var info = new System.Diagnostics.ProcessStartInfo(parts[0]) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        for (int i = 1; i < parts.Length; i++) info.ArgumentList.Add(parts[i]);
        try { return new Process(System.Diagnostics.Process.Start(info)); }
        catch (System.ComponentModel.Win32Exception e) { throw new Java.IO.IOException($"Cannot run program \"{parts[0]}\": error=2, {e.Message}"); }
    }
}

public class Process : Object
{
    readonly System.Diagnostics.Process _process;
    internal Process(System.Diagnostics.Process process) { _process = process; }

    public void Destroy()
    {
        // On Unix, Process.Kill sends SIGKILL, whereas Java's destroy sends SIGTERM.
        try { if (!_process.HasExited) _process.Kill(); } catch (InvalidOperationException) { }
    }

    // Java's waitFor: blocks until the program ends, returns its exit code.
    public int WaitFor()
    {
        _process.WaitForExit();
        return _process.ExitCode;
    }
}
