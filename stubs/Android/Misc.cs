// Stand-in for Xamarin.Android's Mono.Android (Android.Manifest, Android.Resource, Android.Util, Android.Webkit, Android.Provider,
// Android.Database): only the members WelriRia calls.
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
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION", Camera = "android.permission.CAMERA";
        }
    }

    // The framework's own resources (android.R).
    public sealed class Resource
    {
        public sealed class Id { public const int Text1 = 16908308; }
        public sealed class Layout { public const int SimpleListItem1 = 17367043; }
    }
}

namespace Android.Util
{
    public interface IAttributeSet : IJavaObject { }

    public class AndroidException(string message) : Java.Lang.Exception(message);

    // The device's display: a 1080x1920 phone at 480 dpi (density 3).
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        public float Density { get; set; } = 3;
        public float ScaledDensity { get; set; } = 3;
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
    public class WebView(Context context, IAttributeSet attrs) : Android.Views.View(context, attrs)
    {
        internal string Url, Data;

        public void LoadUrl(string url)
        {
            const string asset = "file:///android_asset/";
            // An http or https URL is not fetched: Data stays null and PageText gives back the
            // URL, where Android's WebView loads the page over the network.
            var path = url.StartsWith(asset) ? Path.Combine(AndroidHost.AssetsDir ?? "", Uri.UnescapeDataString(url[asset.Length..]))
                : url.StartsWith("file://") ? Uri.UnescapeDataString(url[7..]) : null;
            (Url, Data) = (url, path == null ? null : File.Exists(path) ? File.ReadAllText(path) : "Webpage not available: " + url);
        }

        public void LoadData(string data, string mimeType, string encoding) => (Url, Data) = ("data:" + mimeType, data);
        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => (Url, Data) = (baseUrl, data);

        // The page as a reader sees it: tags dropped, entities decoded, blanks collapsed.
        internal string PageText
        {
            get
            {
                if (Data == null) return Url;
                var t = Regex.Replace(Data, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                t = Regex.Replace(Regex.Replace(t, @"<br\s*/?>|</p>|</h\d>|</li>|</div>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", " ");
                t = Regex.Replace(System.Net.WebUtility.HtmlDecode(t), @"[ \t\r]+", " ");
                return Regex.Replace(t, @"\s*\n\s*", "\n").Trim();
            }
        }
    }
}

namespace Android.Provider
{
    public enum SecurityLocationMode { Off = 0, SensorsOnly = 1, BatterySaving = 2, HighAccuracy = 3 }

    public static class Settings
    {
        public class SettingNotFoundException(string name) : AndroidException(name);

        // The phone's secure settings: the location mode from the GPS state, and the device's id.
        public static class Secure
        {
            public const string LocationMode = "location_mode", LocationProvidersAllowed = "location_providers_allowed", AndroidId = "android_id";

            public static int GetInt(ContentResolver cr, string name) =>
                name == LocationMode ? (int)(Locations.LocationManager.GpsEnabled ? SecurityLocationMode.HighAccuracy : SecurityLocationMode.Off)
                : int.TryParse(GetString(cr, name), out var v) ? v : throw new SettingNotFoundException(name);

            public static string GetString(ContentResolver cr, string name) => name switch
            {
                LocationProvidersAllowed => Locations.LocationManager.GpsEnabled ? "gps,network" : "",
                AndroidId => AndroidHost.DeviceId,
                _ => null,
            };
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
    sealed class MatrixCursor(params string[] columns) : Java.Lang.Object, ICursor
    {
        readonly List<object[]> _rows = new();
        int _pos = -1;
        bool _closed;

        internal void AddRow(params object[] row) => _rows.Add(row);

        public int Count => _rows.Count;
        public bool IsAfterLast => _rows.Count == 0 || _pos >= _rows.Count;
        public bool MoveToFirst() => (_pos = 0) < _rows.Count;
        public bool MoveToNext() => (_pos = Math.Min(_pos + 1, _rows.Count)) < _rows.Count;
        /// <summary>
        /// Only an exact match counts, so a name with a table prefix such as "t.title" gives -1
        /// here. Android's cursor drops everything up to the last dot before it looks the name up.
        /// </summary>
        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
        public int GetInt(int columnIndex) => (int)GetLong(columnIndex);
        public long GetLong(int columnIndex) => Convert.ToInt64(Value(columnIndex));
        public string GetString(int columnIndex) => Value(columnIndex)?.ToString();
        public void Close() => _closed = true;

        object Value(int column) =>
            _closed ? throw new Java.Lang.IllegalStateException("attempt to re-open an already-closed object")
            : _pos < 0 || _pos >= _rows.Count || column < 0 || column >= columns.Length
                ? throw new Java.Lang.RuntimeException("CursorIndexOutOfBoundsException: Index " + _pos + " requested, with a size of " + _rows.Count)
            : _rows[_pos][column];
    }
}
