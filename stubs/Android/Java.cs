// Stand-in for Xamarin.Android's Mono.Android (Java.Lang, Java.IO, Java.Util, Java.Util.Zip): only the members WelriRia calls.
// Java objects are plain .NET objects here; the Java-side conversions the app relies on (View.Tag boxing) behave as in Xamarin.
using System;
using System.Threading;
using Android.Runtime;

namespace Java.Lang
{
    public interface ICharSequence
    {
        int Length();
        string ToString();
    }

    public interface IRunnable : IJavaObject
    {
        void Run();
    }

    public class Object : IJavaObject, IDisposable
    {
        public Object() { }

        public Object(IntPtr handle, JniHandleOwnership transfer) { Handle = handle; }

        public IntPtr Handle { get; private set; }

        public Class Class => new Class(GetType());

        // Java's Object.wait: the caller must hold the object's monitor.
        public void Wait(long millis)
        {
            if (!Monitor.IsEntered(this))
                throw new RuntimeException("IllegalMonitorStateException: object not locked by thread before wait()");
            Monitor.Wait(this, TimeSpan.FromMilliseconds(millis));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }

        // Xamarin's boxing of .NET values into Java objects (View.Tag = 0; (int)view.Tag; (string)img.Tag).
        public static implicit operator Object(int value) => new Integer(value);
        public static implicit operator Object(long value) => new Boxed(value);
        public static implicit operator Object(bool value) => new Boxed(value);
        public static implicit operator Object(double value) => new Boxed(value);
        public static implicit operator Object(string value) => value == null ? null : new Boxed(value);

        public static explicit operator int(Object value) => value is Integer i ? i.IntValue() : Convert.ToInt32(Unbox(value, typeof(int)));
        public static explicit operator long(Object value) => value is Integer i ? i.IntValue() : Convert.ToInt64(Unbox(value, typeof(long)));
        public static explicit operator bool(Object value) => (bool)Unbox(value, typeof(bool));
        public static explicit operator double(Object value) => Convert.ToDouble(Unbox(value, typeof(double)));
        public static explicit operator string(Object value) => value?.ToString();

        static object Unbox(Object value, Type wanted)
        {
            if (value is Boxed b && (b.Value.GetType() == wanted || (wanted != typeof(bool) && !(b.Value is bool) && !(b.Value is string))))
                return b.Value;
            throw new InvalidCastException($"Unable to convert instance of type '{value?.GetType().FullName ?? "null"}' to type '{wanted.Name}'.");
        }

        sealed class Boxed : Object
        {
            public readonly object Value;
            public Boxed(object value) { Value = value; }
            public override string ToString() => Value is bool v ? (v ? "true" : "false") : Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
            public override bool Equals(object obj) => obj is Boxed b && Equals(b.Value, Value);
            public override int GetHashCode() => Value.GetHashCode();
        }
    }

    public sealed class Class : Object
    {
        readonly Type _type;
        internal Class(Type type) { _type = type; }
        internal Type Type => _type;

        // The Java name Xamarin gives a managed type: lower-cased namespace + type name.
        public string Name => (_type.Namespace ?? "").ToLowerInvariant() + "." + _type.Name;

        public static Class FromType(Type type) => new Class(type);
        public override string ToString() => "class " + Name;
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
        public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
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
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception inner) : base(message, inner) { }
        public IntPtr Handle => IntPtr.Zero;
        public void Dispose() { }
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
        public Exception(string message, System.Exception inner) : base(message, inner) { }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
    }

    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message) { }
    }

    public class Thread : Object
    {
        public interface IUncaughtExceptionHandler : IJavaObject
        {
            void UncaughtException(Thread t, Throwable e);
        }

        public static IUncaughtExceptionHandler DefaultUncaughtExceptionHandler { get; set; }

        readonly System.Threading.Thread _thread;
        internal Thread(System.Threading.Thread thread) { _thread = thread; }
        public string Name => _thread?.Name ?? ("Thread-" + _thread?.ManagedThreadId);
        public static Thread CurrentThread() => new Thread(System.Threading.Thread.CurrentThread);
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // The app's process ends: the device is told and decides what the phone shows.
        public static void Exit(int status) => Android.Runtime.AndroidHost.ExitApp(status);
    }

    public class Runtime : Object
    {
        static readonly Runtime _runtime = new Runtime();
        public static Runtime GetRuntime() => _runtime;

        // Runs a program as Java's Runtime.exec does: the command line split at blanks; IOException when it cannot start.
        public Process Exec(string command)
        {
            var parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) throw new ArgumentException("Empty command");
            var info = new System.Diagnostics.ProcessStartInfo(parts[0]) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            for (int i = 1; i < parts.Length; i++) info.ArgumentList.Add(parts[i]);
            try
            {
                return new Process(System.Diagnostics.Process.Start(info));
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                throw new Java.IO.IOException($"Cannot run program \"{parts[0]}\": error=2, {e.Message}");
            }
        }
    }

    public class Process : Object
    {
        readonly System.Diagnostics.Process _process;
        internal Process(System.Diagnostics.Process process) { _process = process; }

        public void Destroy()
        {
            try { if (!_process.HasExited) _process.Kill(); } catch (InvalidOperationException) { }
        }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
    }

    public class File : Java.Lang.Object
    {
        readonly string _path;
        public File(string path) { _path = path; }
        public File(File parent, string child) { _path = System.IO.Path.Combine(parent.AbsolutePath, child.TrimStart('/')); }
        public string AbsolutePath => System.IO.Path.GetFullPath(_path);
        public string Path => _path;
        public override string ToString() => _path;
    }
}

namespace Java.Util
{
    // Imported by the app (JaBilling.cs), nothing of it used.
    internal static class NamespaceMarker { }
}

namespace Java.Util.Zip
{
    // Imported by the app (WelriRiaLocationService.cs), nothing of it used.
    internal static class NamespaceMarker { }
}
