// Stand-in for Xamarin.Android's Mono.Android (Android.Util, Android.Webkit, Android.Provider, Android.Database, Android.Manifest,
// Android.Resource, and namespaces the app only imports): only the members WelriRia calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Camera = "android.permission.CAMERA";
        }
    }

    // The framework's own resources (android.R).
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Text1 = 16908308;
        }

        public sealed class Layout
        {
            public const int SimpleListItem1 = 17367043;
        }
    }
}

namespace Android.Util
{
    public interface IAttributeSet : IJavaObject { }

    public class AndroidException : Java.Lang.Exception
    {
        public AndroidException(string message) : base(message) { }
    }

    // The device's display: a 1080x1920 phone at 480 dpi (density 3).
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        public float Density { get; set; } = 3f;
        public float ScaledDensity { get; set; } = 3f;
    }

    public static class Log
    {
        public static int Debug(string tag, string msg) => AndroidHost.Logcat("D", tag, msg);
        public static int Debug(string tag, Java.Lang.Throwable tr, string msg) => AndroidHost.Logcat("D", tag, msg + "\n" + tr);
    }
}

namespace Android.Webkit
{
    // Keeps the page it is given; file:///android_asset/ is the app's Assets folder.
    public class WebView : Android.Views.View
    {
        public WebView(Context context) : base(context) { }
        public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        internal string Url;
        internal string Data;

        public void LoadUrl(string url)
        {
            Url = url;
            Data = null;
            const string asset = "file:///android_asset/";
            string path = url.StartsWith(asset) ? Path.Combine(AndroidHost.AssetsDir ?? "", Uri.UnescapeDataString(url.Substring(asset.Length)))
                : url.StartsWith("file://") ? Uri.UnescapeDataString(url.Substring(7)) : null;
            if (path != null) Data = File.Exists(path) ? File.ReadAllText(path) : "Webpage not available: " + url;
        }

        public void LoadData(string data, string mimeType, string encoding)
        {
            Url = "data:" + (mimeType ?? "text/html");
            Data = data;
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            Url = baseUrl;
            Data = data;
        }

        // The page as a reader sees it: tags dropped, entities decoded, blanks collapsed.
        internal string PageText
        {
            get
            {
                if (Data == null) return Url;
                var t = Regex.Replace(Data, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                t = Regex.Replace(t, @"<br\s*/?>|</p>|</h\d>|</li>|</div>", "\n", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "<[^>]+>", " ");
                t = System.Net.WebUtility.HtmlDecode(t);
                t = Regex.Replace(t, @"[ \t\r]+", " ");
                return Regex.Replace(t, @"\s*\n\s*", "\n").Trim();
            }
        }
    }
}

namespace Android.Provider
{
    public enum SecurityLocationMode
    {
        Off = 0,
        SensorsOnly = 1,
        BatterySaving = 2,
        HighAccuracy = 3,
    }

    public static class Settings
    {
        public class SettingNotFoundException : Android.Util.AndroidException
        {
            public SettingNotFoundException(string name) : base(name) { }
        }

        // The phone's secure settings: location from the GPS state, and the device's id.
        public static class Secure
        {
            public const string LocationMode = "location_mode";
            public const string LocationProvidersAllowed = "location_providers_allowed";
            public const string AndroidId = "android_id";

            public static int GetInt(ContentResolver cr, string name)
            {
                if (name == LocationMode) return Android.Locations.LocationManager.GpsEnabled ? (int)SecurityLocationMode.HighAccuracy : (int)SecurityLocationMode.Off;
                if (int.TryParse(GetString(cr, name), out var v)) return v;
                throw new SettingNotFoundException(name);
            }

            public static string GetString(ContentResolver cr, string name)
            {
                switch (name)
                {
                    case LocationProvidersAllowed: return Android.Locations.LocationManager.GpsEnabled ? "gps,network" : "";
                    case AndroidId: return AndroidHost.DeviceId;
                    default: return null;
                }
            }
        }
    }
}

namespace Android.Database
{
    public interface ICursor : IJavaObject
    {
        int Count { get; }
        bool IsAfterLast { get; }
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        int GetInt(int columnIndex);
        long GetLong(int columnIndex);
        string GetString(int columnIndex);
        void Close();
    }

    // Rows of values under column names, as Android's MatrixCursor.
    sealed class MatrixCursor : Java.Lang.Object, ICursor
    {
        readonly string[] _columns;
        readonly List<object[]> _rows = new List<object[]>();
        int _pos = -1;
        bool _closed;

        internal MatrixCursor(string[] columns) { _columns = columns; }
        internal void AddRow(params object[] row) => _rows.Add(row);

        public int Count => _rows.Count;
        public bool IsAfterLast => _pos >= _rows.Count || _rows.Count == 0;
        public bool MoveToFirst() { _pos = 0; return _rows.Count > 0; }
        public bool MoveToNext() { if (_pos < _rows.Count) _pos++; return _pos < _rows.Count; }
        public int GetColumnIndex(string columnName) => Array.IndexOf(_columns, columnName);
        public int GetInt(int columnIndex) => Convert.ToInt32(Value(columnIndex));
        public long GetLong(int columnIndex) => Convert.ToInt64(Value(columnIndex));
        public string GetString(int columnIndex) => Value(columnIndex)?.ToString();
        public void Close() => _closed = true;

        object Value(int column)
        {
            if (_closed) throw new Java.Lang.IllegalStateException("attempt to re-open an already-closed object");
            if (_pos < 0 || _pos >= _rows.Count) throw new Java.Lang.RuntimeException("CursorIndexOutOfBoundsException: Index " + _pos + " requested, with a size of " + _rows.Count);
            if (column < 0 || column >= _columns.Length) throw new Java.Lang.RuntimeException("CursorIndexOutOfBoundsException: column " + column);
            return _rows[_pos][column];
        }
    }
}

// Namespaces the app imports without using anything from them.
namespace Android.Database.Sqlite { internal static class NamespaceMarker { } }
namespace Android.Speech { internal static class NamespaceMarker { } }
namespace Android.Speech.Tts { internal static class NamespaceMarker { } }
namespace Android.Media.Session { internal static class NamespaceMarker { } }
namespace Android.Support.V4.Content { internal static class NamespaceMarker { } }
namespace Android.Support.V4.Widget { internal static class NamespaceMarker { } }
namespace Org.XmlPull.Parser { internal static class NamespaceMarker { } }
