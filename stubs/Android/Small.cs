// Stand-in for Xamarin.Android's Mono.Android, the smaller namespaces (Java.IO, Android.Graphics.Drawables, Android.Text.Style,
// Android.Net.Wifi, Android.Views.InputMethods, Android.Views.Animations) and those the app only imports: only the members WelriRia calls.
using System;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;

namespace Java.IO
{
    public class IOException(string message) : Java.Lang.Exception(message);

    public class File : Java.Lang.Object
    {
        readonly string _path;
        public File(string path) { _path = path; }
        public string AbsolutePath => System.IO.Path.GetFullPath(_path);
        public override string ToString() => _path;
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object { }

    public class BitmapDrawable : Drawable
    {
        /// <summary>
        /// The Resources argument is ignored here; on Android it sets the drawable's target
        /// density.
        /// </summary>
        public BitmapDrawable(Resources res, Bitmap bitmap) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; }
    }
}

namespace Android.Text.Style
{
    public class ForegroundColorSpan : Java.Lang.Object
    {
        public ForegroundColorSpan(Android.Graphics.Color color) { ForegroundColor = color.ToArgb(); }
        public int ForegroundColor { get; }
    }

    public class AbsoluteSizeSpan : Java.Lang.Object
    {
        public AbsoluteSizeSpan(int size, bool dip) { Size = size; Dip = dip; }
        public int Size { get; }
        public bool Dip { get; }
    }
}

namespace Android.Net.Wifi
{
    public enum SupplicantState { Disconnected = 0, Scanning = 5, Completed = 9 }

    // Android reports a connected network's SSID in double quotes, "<unknown ssid>" otherwise.
    public sealed class WifiInfo : Java.Lang.Object
    {
        internal WifiInfo(string ssid, SupplicantState state) { SSID = ssid; SupplicantState = state; }
        public string SSID { get; }
        public SupplicantState SupplicantState { get; }
    }

    public class WifiManager : Java.Lang.Object
    {
        internal static volatile string Ssid;

        /// <summary>
        /// The SSID and network type come from static fields, not from the device, and only
        /// Completed or Disconnected is ever reported.
        /// </summary>
        public WifiInfo ConnectionInfo =>
            Android.Net.ConnectivityManager.Network == "wifi" && Ssid != null
                ? new WifiInfo("\"" + Ssid + "\"", SupplicantState.Completed)
                : new WifiInfo("<unknown ssid>", SupplicantState.Disconnected);
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6 }

    [Flags]
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

    public sealed class InputMethodManager : Java.Lang.Object
    {
        internal static bool KeyboardShown;

        /// <summary>
        /// The flags are ignored here; on Android ImplicitOnly leaves open a keyboard that was
        /// shown explicitly.
        /// </summary>
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            bool was = KeyboardShown;
            if (windowToken != null) KeyboardShown = false;
            return was;
        }
    }
}

namespace Android.Views.Animations
{
    public abstract class Animation : Java.Lang.Object { }
}

// Namespaces the app imports without using anything from them.
namespace Android.Database.Sqlite { internal static class NamespaceMarker { } }
namespace Android.Graphics.Drawables.Shapes { internal static class NamespaceMarker { } }
namespace Android.Media.Session { internal static class NamespaceMarker { } }
namespace Android.Speech { internal static class NamespaceMarker { } }
namespace Android.Speech.Tts { internal static class NamespaceMarker { } }
namespace Android.Support.V4.Content { internal static class NamespaceMarker { } }
namespace Android.Support.V4.Widget { internal static class NamespaceMarker { } }
namespace Android.Text.Method { internal static class NamespaceMarker { } }
namespace Java.Util { internal static class NamespaceMarker { } }
namespace Java.Util.Zip { internal static class NamespaceMarker { } }
namespace Org.XmlPull.Parser { internal static class NamespaceMarker { } }
