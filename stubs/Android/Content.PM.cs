// Stand-in for Xamarin.Android's Mono.Android (Android.Content.PM): only the members WelriRia calls.
using System;
using Android.Runtime;

namespace Android.Content.PM;

public enum Permission { Denied = -1, Granted = 0 }

public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

[Flags]
public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

[Flags]
public enum PackageInfoFlags { None = 0 }

public sealed class PackageManager : Java.Lang.Object
{
    internal static readonly PackageManager Instance = new PackageManager();

    // The installed app's version, from its manifest (android:versionName, android:versionCode).
    public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) =>
        packageName == AndroidHost.PackageName
            ? new PackageInfo { PackageName = packageName, VersionName = AndroidHost.VersionName, VersionCode = AndroidHost.VersionCode }
            : throw new NameNotFoundException(packageName);

    public class NameNotFoundException(string name) : Android.Util.AndroidException(name);
}

/// <summary>
/// Carries only the package name and version. Android's PackageInfo also has install times,
/// requested permissions and more.
/// </summary>
public class PackageInfo : Java.Lang.Object
{
    public string PackageName { get; internal set; }
    public string VersionName { get; internal set; }
    public int VersionCode { get; internal set; }
}
