// Stand-in for Xamarin.Android's Mono.Android (Android.Net, Android.Net.Wifi): only the members WelriRia calls.
// The phone's network (wifi, mobile or none, and the Wi-Fi SSID) is what the device's `net` command last set.
using System;
using Android.Runtime;

namespace Android.Net;

// android.net.Uri: a parsed URI string; ToString gives back the string it was parsed from.
public abstract class Uri : Java.Lang.Object
{
    /// <summary>
    /// A null string throws ArgumentNullException here, where Android's Uri.parse throws a
    /// NullPointerException.
    /// </summary>
    public static Uri Parse(string uriString) => new StringUri(uriString ?? throw new ArgumentNullException(nameof(uriString)));

    public abstract string Scheme { get; }
    public abstract string EncodedPath { get; }
    public string Path => EncodedPath == null ? null : System.Uri.UnescapeDataString(EncodedPath);
    public abstract string Host { get; }

    sealed class StringUri : Uri
    {
        readonly string _s;
        public StringUri(string s) { _s = s; }

        public override string Scheme { get { int c = _s.IndexOf(':'); int sl = _s.IndexOf('/'); return c > 0 && (sl < 0 || c < sl) ? _s.Substring(0, c) : null; } }

        string AfterScheme => Scheme == null ? _s : _s.Substring(Scheme.Length + 1);

        string Hierarchical
        {
            get
            {
                var s = AfterScheme;
                int cut = s.IndexOfAny(new[] { '?', '#' });
                return cut >= 0 ? s.Substring(0, cut) : s;
            }
        }

        public override string Host
        {
            get
            {
                var h = Hierarchical;
                if (!h.StartsWith("//")) return null;
                var auth = h.Substring(2);
                int slash = auth.IndexOf('/');
                if (slash >= 0) auth = auth.Substring(0, slash);
                int at = auth.LastIndexOf('@');
                if (at >= 0) auth = auth.Substring(at + 1);
                int colon = auth.LastIndexOf(':');
                return colon >= 0 ? auth.Substring(0, colon) : auth;
            }
        }

        public override string EncodedPath
        {
            get
            {
                var h = Hierarchical;
                if (!h.StartsWith("//")) return Scheme == null || h.StartsWith("/") ? h : null;
                int slash = h.IndexOf('/', 2);
                return slash >= 0 ? h.Substring(slash) : "";
            }
        }

        public override string ToString() => _s;
    }
}

public enum ConnectivityType { Mobile = 0, Wifi = 1 }

public sealed class NetworkInfo : Java.Lang.Object
{
    internal NetworkInfo(ConnectivityType type) { Type = type; }
    public ConnectivityType Type { get; }
    public bool IsConnected => true;
    public bool IsConnectedOrConnecting => true;
}

public class ConnectivityManager : Java.Lang.Object
{
    // "wifi", "mobile" or "none".
    internal static volatile string Network = "wifi";

    public NetworkInfo ActiveNetworkInfo
    {
        get
        {
            var n = Network;
            return n == "wifi" ? new NetworkInfo(ConnectivityType.Wifi) : n == "mobile" ? new NetworkInfo(ConnectivityType.Mobile) : null;
        }
    }
}
