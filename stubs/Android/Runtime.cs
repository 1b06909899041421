// Stand-in for Xamarin.Android's Mono.Android (Android.Runtime): only the members WelriRia calls.
using System;

namespace Android.Runtime;

public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

public interface IJavaObject : IDisposable
{
    IntPtr Handle { get; }
}

[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
public sealed class GeneratedEnumAttribute : Attribute { }

public class RaiseThrowableEventArgs : EventArgs
{
    public RaiseThrowableEventArgs(Exception e) { Exception = e; }
    public Exception Exception { get; }
    public bool Handled { get; set; }
}

public static class AndroidEnvironment
{
    // Raised for an exception escaping app code that the phone runs (UI queue, callbacks), as in Xamarin.
    public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

    internal static bool Raise(Exception e)
    {
        var args = new RaiseThrowableEventArgs(e);
        UnhandledExceptionRaiser?.Invoke(null, args);
        return args.Handled;
    }
}

public static class Extensions
{
    public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject =>
        instance == null ? null : instance as TResult ?? throw new InvalidCastException($"Unable to convert instance of type '{instance.GetType().FullName}' to type '{typeof(TResult).FullName}'.");
}
