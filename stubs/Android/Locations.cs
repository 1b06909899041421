// Stand-in for Xamarin.Android's Mono.Android (Android.Locations): only the members WelriRia calls.
// GPS fixes come from the device's `gps` command; distances use Android's own WGS84 (Vincenty) computation.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Runtime;

namespace Android.Locations;

public enum Availability { OutOfService = 0, TemporarilyUnavailable = 1, Available = 2 }

public enum Accuracy { NoRequirement = 0, Fine = 1, Coarse = 2 }

public enum Power { NoRequirement = 0, Low = 1, Medium = 2, High = 3 }

public interface ILocationListener : IJavaObject
{
    void OnLocationChanged(Location location);
    void OnProviderDisabled(string provider);
    void OnProviderEnabled(string provider);
    void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras);
}

public class Criteria : Java.Lang.Object
{
    public Accuracy Accuracy { get; set; }
    public Power PowerRequirement { get; set; }
    public bool BearingRequired { get; set; }
    public Accuracy BearingAccuracy { get; set; }
    public Accuracy HorizontalAccuracy { get; set; }
    public bool SpeedRequired { get; set; }
    public Accuracy SpeedAccuracy { get; set; }
}

public class Location(string provider) : Java.Lang.Object
{
    double _altitude;
    float _accuracy, _speed, _bearing;

    public string Provider { get; set; } = provider;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public long Time { get; set; }
    public bool HasAltitude { get; private set; }
    public bool HasAccuracy { get; private set; }
    public bool HasSpeed { get; private set; }
    public bool HasBearing { get; private set; }
    public double Altitude { get => _altitude; set { _altitude = value; HasAltitude = true; } }
    public float Accuracy { get => _accuracy; set { _accuracy = value; HasAccuracy = true; } }
    public float Speed { get => _speed; set { _speed = value; HasSpeed = true; } }

    // Android keeps a bearing in [0, 360).
    public float Bearing { get => _bearing; set { _bearing = (value % 360 + 360) % 360; HasBearing = true; } }

    internal Location Copy() => (Location)MemberwiseClone();

    public float DistanceTo(Location dest)
    {
        var r = new float[1];
        DistanceBetween(Latitude, Longitude, dest.Latitude, dest.Longitude, r);
        return r[0];
    }

    // android.location.Location.distanceBetween: Vincenty's inverse formula on the WGS84 ellipsoid (ported from AOSP).
    // results[0] = distance in metres, results[1] = initial bearing, results[2] = final bearing (degrees).
    public static void DistanceBetween(double startLatitude, double startLongitude, double endLatitude, double endLongitude, float[] results)
    {
        if (results == null || results.Length < 1) throw new Java.Lang.IllegalArgumentException("results is null or has length < 1");
        const double a = 6378137.0, b = 6356752.3142, f = (a - b) / a, aSqMinusBSqOverBSq = (a * a - b * b) / (b * b), rad = Math.PI / 180.0;
        double L = (endLongitude - startLongitude) * rad, A = 0, lambda = L;
        double U1 = Math.Atan((1.0 - f) * Math.Tan(startLatitude * rad)), U2 = Math.Atan((1.0 - f) * Math.Tan(endLatitude * rad));
        double cosU1 = Math.Cos(U1), cosU2 = Math.Cos(U2), sinU1 = Math.Sin(U1), sinU2 = Math.Sin(U2);
        double cosU1cosU2 = cosU1 * cosU2, sinU1sinU2 = sinU1 * sinU2;
        double sigma = 0, deltaSigma = 0, cosSigma = 0, sinSigma = 0, cosLambda = 0, sinLambda = 0;
        for (int iter = 0; iter < 20; iter++)
        {
            double lambdaOrig = lambda;
            cosLambda = Math.Cos(lambda);
            sinLambda = Math.Sin(lambda);
            double t1 = cosU2 * sinLambda, t2 = cosU1 * sinU2 - sinU1 * cosU2 * cosLambda;
            sinSigma = Math.Sqrt(t1 * t1 + t2 * t2);
            cosSigma = sinU1sinU2 + cosU1cosU2 * cosLambda;
            sigma = Math.Atan2(sinSigma, cosSigma);
            double sinAlpha = sinSigma == 0 ? 0.0 : cosU1cosU2 * sinLambda / sinSigma;
            double cosSqAlpha = 1.0 - sinAlpha * sinAlpha;
            double cos2SM = cosSqAlpha == 0 ? 0.0 : cosSigma - 2.0 * sinU1sinU2 / cosSqAlpha;
            double uSquared = cosSqAlpha * aSqMinusBSqOverBSq;
            A = 1 + uSquared / 16384.0 * (4096.0 + uSquared * (-768 + uSquared * (320.0 - 175.0 * uSquared)));
            double B = uSquared / 1024.0 * (256.0 + uSquared * (-128.0 + uSquared * (74.0 - 47.0 * uSquared)));
            double C = f / 16.0 * cosSqAlpha * (4.0 + f * (4.0 - 3.0 * cosSqAlpha)), cos2SMSq = cos2SM * cos2SM;
            deltaSigma = B * sinSigma * (cos2SM + B / 4.0 * (cosSigma * (-1.0 + 2.0 * cos2SMSq) - B / 6.0 * cos2SM * (-3.0 + 4.0 * sinSigma * sinSigma) * (-3.0 + 4.0 * cos2SMSq)));
            lambda = L + (1.0 - C) * f * sinAlpha * (sigma + C * sinSigma * (cos2SM + C * cosSigma * (-1.0 + 2.0 * cos2SM * cos2SM)));
            if (Math.Abs((lambda - lambdaOrig) / lambda) < 1.0e-12) break;
        }
        results[0] = (float)(b * A * (sigma - deltaSigma));
        if (results.Length > 1) results[1] = (float)(Math.Atan2(cosU2 * sinLambda, cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) / rad);
        if (results.Length > 2) results[2] = (float)(Math.Atan2(cosU1 * sinLambda, -sinU1 * cosU2 + cosU1 * sinU2 * cosLambda) / rad);
    }
}

// The phone's location service: listeners per provider, and the last fix of each provider.
public class LocationManager : Java.Lang.Object
{
    public const string GpsProvider = "gps", NetworkProvider = "network", PassiveProvider = "passive";

    static readonly List<(string provider, ILocationListener listener, float minDistance, Looper looper)> Listeners = new();
    static readonly Dictionary<ILocationListener, Location> Delivered = new();
    static readonly Dictionary<string, Location> Last = new();
    internal static bool GpsEnabled = true;

    static void CheckPermission()
    {
        if (!AppProcess.IsGranted(Manifest.Permission.AccessFineLocation) && !AppProcess.IsGranted("android.permission.ACCESS_COARSE_LOCATION"))
            throw new Java.Lang.SecurityException("\"gps\" location provider requires ACCESS_FINE_LOCATION permission.");
    }

    /// <summary>
    /// The network provider is always reported disabled and passive always enabled, whereas Android
    /// reports each provider from the device's settings.
    /// </summary>
    public bool IsProviderEnabled(string provider) => provider == GpsProvider ? GpsEnabled : provider == PassiveProvider;
    /// <summary>
    /// The criteria are ignored: gps is chosen unless enabledOnly is set while gps is off. Android
    /// matches the criteria against its providers.
    /// </summary>
    public string GetBestProvider(Criteria criteria, bool enabledOnly) => !enabledOnly || GpsEnabled ? GpsProvider : PassiveProvider;

    public Location GetLastKnownLocation(string provider)
    {
        CheckPermission();
        lock (Listeners)
            return provider == PassiveProvider ? Last.Values.OrderBy(l => l.Time).LastOrDefault()?.Copy() : Last.GetValueOrDefault(provider ?? "")?.Copy();
    }

    // Updates come on the calling thread's Looper, which only the UI thread has.
    public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
    {
        // minTime is ignored, so a fix is held back only by minDistance. Android also uses minTime
        // as the interval between updates.
        if (provider == null || listener == null) throw new Java.Lang.IllegalArgumentException("invalid provider or listener: null");
        CheckPermission();
        var looper = Looper.MyLooper() ?? throw new Java.Lang.RuntimeException("Can't create handler inside thread that has not called Looper.prepare()");
        lock (Listeners)
        {
            Listeners.RemoveAll(l => l.listener == listener);
            Listeners.Add((provider, listener, minDistance, looper));
        }
    }

    public void RemoveUpdates(ILocationListener listener)
    {
        lock (Listeners) { Listeners.RemoveAll(l => l.listener == listener); Delivered.Remove(listener); }
    }

    // One GPS sample: the last fix, and OnLocationChanged for each gps (or passive) listener it moved far enough for.
    internal static void Fix(Location fix)
    {
        lock (Listeners)
        {
            Last[fix.Provider] = fix;
            foreach (var t in Listeners.Where(l => (l.provider == fix.Provider || l.provider == PassiveProvider)
                && (l.minDistance <= 0 || !Delivered.TryGetValue(l.listener, out var prev) || prev.DistanceTo(fix) >= l.minDistance)).ToList())
            {
                Delivered[t.listener] = fix;
                t.looper.Post(() =>
                {
                    bool still;
                    lock (Listeners) still = Listeners.Any(l => l.listener == t.listener);
                    if (still) t.listener.OnLocationChanged(fix.Copy());
                });
            }
        }
    }
}
