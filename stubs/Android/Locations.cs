// Stand-in for Xamarin.Android's Mono.Android (Android.Locations): only the members WelriRia calls.
// GPS fixes come from the device's `gps` command; distances use Android's own WGS84 (Vincenty) computation.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Runtime;

namespace Android.Locations
{
    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2,
    }

    public enum Accuracy
    {
        NoRequirement = 0,
        Fine = 1,
        Coarse = 2,
    }

    public enum Power
    {
        NoRequirement = 0,
        Low = 1,
        Medium = 2,
        High = 3,
    }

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

    public class Location : Java.Lang.Object
    {
        double _altitude;
        float _accuracy, _speed, _bearing;

        public Location(string provider) { Provider = provider; }

        internal Location(Location l)
        {
            Provider = l.Provider; Latitude = l.Latitude; Longitude = l.Longitude; Time = l.Time;
            _altitude = l._altitude; _accuracy = l._accuracy; _speed = l._speed; _bearing = l._bearing;
            HasAltitude = l.HasAltitude; HasAccuracy = l.HasAccuracy; HasSpeed = l.HasSpeed; HasBearing = l.HasBearing;
        }

        public string Provider { get; set; }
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
        public float Bearing
        {
            get => _bearing;
            set { float b = value % 360f; _bearing = b < 0 ? b + 360f : b; HasBearing = true; }
        }

        public float DistanceTo(Location dest)
        {
            var r = new float[1];
            DistanceBetween(Latitude, Longitude, dest.Latitude, dest.Longitude, r);
            return r[0];
        }

        public override string ToString() => $"Location[{Provider} {Latitude:F6},{Longitude:F6}" + (HasSpeed ? $" vel={Speed}" : "") + (HasBearing ? $" bear={Bearing}" : "") + "]";

        // android.location.Location.distanceBetween: Vincenty's inverse formula on the WGS84 ellipsoid.
        // results[0] = distance in metres, results[1] = initial bearing, results[2] = final bearing (degrees).
        public static void DistanceBetween(double startLatitude, double startLongitude, double endLatitude, double endLongitude, float[] results)
        {
            if (results == null || results.Length < 1) throw new Java.Lang.IllegalArgumentException("results is null or has length < 1");
            const int MaxIters = 20;
            double lat1 = startLatitude * Math.PI / 180.0, lat2 = endLatitude * Math.PI / 180.0;
            double lon1 = startLongitude * Math.PI / 180.0, lon2 = endLongitude * Math.PI / 180.0;
            const double a = 6378137.0, b = 6356752.3142;
            const double f = (a - b) / a;
            double aSqMinusBSqOverBSq = (a * a - b * b) / (b * b);
            double L = lon2 - lon1;
            double A = 0.0;
            double U1 = Math.Atan((1.0 - f) * Math.Tan(lat1)), U2 = Math.Atan((1.0 - f) * Math.Tan(lat2));
            double cosU1 = Math.Cos(U1), cosU2 = Math.Cos(U2), sinU1 = Math.Sin(U1), sinU2 = Math.Sin(U2);
            double cosU1cosU2 = cosU1 * cosU2, sinU1sinU2 = sinU1 * sinU2;
            double sigma = 0.0, deltaSigma = 0.0, cosSigma = 0.0, sinSigma = 0.0, cosLambda = 0.0, sinLambda = 0.0;
            double lambda = L;
            for (int iter = 0; iter < MaxIters; iter++)
            {
                double lambdaOrig = lambda;
                cosLambda = Math.Cos(lambda);
                sinLambda = Math.Sin(lambda);
                double t1 = cosU2 * sinLambda;
                double t2 = cosU1 * sinU2 - sinU1 * cosU2 * cosLambda;
                double sinSqSigma = t1 * t1 + t2 * t2;
                sinSigma = Math.Sqrt(sinSqSigma);
                cosSigma = sinU1sinU2 + cosU1cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                double sinAlpha = sinSigma == 0 ? 0.0 : cosU1cosU2 * sinLambda / sinSigma;
                double cosSqAlpha = 1.0 - sinAlpha * sinAlpha;
                double cos2SM = cosSqAlpha == 0 ? 0.0 : cosSigma - 2.0 * sinU1sinU2 / cosSqAlpha;
                double uSquared = cosSqAlpha * aSqMinusBSqOverBSq;
                A = 1 + uSquared / 16384.0 * (4096.0 + uSquared * (-768 + uSquared * (320.0 - 175.0 * uSquared)));
                double B = uSquared / 1024.0 * (256.0 + uSquared * (-128.0 + uSquared * (74.0 - 47.0 * uSquared)));
                double C = f / 16.0 * cosSqAlpha * (4.0 + f * (4.0 - 3.0 * cosSqAlpha));
                double cos2SMSq = cos2SM * cos2SM;
                deltaSigma = B * sinSigma * (cos2SM + B / 4.0 * (cosSigma * (-1.0 + 2.0 * cos2SMSq) - B / 6.0 * cos2SM * (-3.0 + 4.0 * sinSigma * sinSigma) * (-3.0 + 4.0 * cos2SMSq)));
                lambda = L + (1.0 - C) * f * sinAlpha * (sigma + C * sinSigma * (cos2SM + C * cosSigma * (-1.0 + 2.0 * cos2SM * cos2SM)));
                double delta = (lambda - lambdaOrig) / lambda;
                if (Math.Abs(delta) < 1.0e-12) break;
            }
            results[0] = (float)(b * A * (sigma - deltaSigma));
            if (results.Length > 1)
                results[1] = (float)(Math.Atan2(cosU2 * sinLambda, cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) * 180.0 / Math.PI);
            if (results.Length > 2)
                results[2] = (float)(Math.Atan2(cosU1 * sinLambda, -sinU1 * cosU2 + cosU1 * sinU2 * cosLambda) * 180.0 / Math.PI);
        }
    }

    // The phone's location service: listeners per provider, the last fix of each provider.
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";
        public const string PassiveProvider = "passive";

        static readonly object Gate = new object();
        static readonly List<(string provider, ILocationListener listener, float minDistance, Looper looper)> Listeners = new List<(string, ILocationListener, float, Looper)>();
        static readonly Dictionary<ILocationListener, Location> Delivered = new Dictionary<ILocationListener, Location>();
        static readonly Dictionary<string, Location> Last = new Dictionary<string, Location>();
        internal static bool GpsEnabled = true;

        static void CheckPermission()
        {
            if (!AppProcess.IsGranted(Manifest.Permission.AccessFineLocation) && !AppProcess.IsGranted("android.permission.ACCESS_COARSE_LOCATION"))
                throw new Java.Lang.SecurityException("\"gps\" location provider requires ACCESS_FINE_LOCATION permission.");
        }

        public bool IsProviderEnabled(string provider) => provider == GpsProvider ? GpsEnabled : provider == PassiveProvider;

        public string GetBestProvider(Criteria criteria, bool enabledOnly) => !enabledOnly || GpsEnabled ? GpsProvider : PassiveProvider;

        public Location GetLastKnownLocation(string provider)
        {
            CheckPermission();
            lock (Gate)
            {
                if (provider == PassiveProvider) return Last.Values.OrderBy(l => l.Time).Select(l => new Location(l)).LastOrDefault();
                return Last.TryGetValue(provider ?? "", out var l) ? new Location(l) : null;
            }
        }

        // Updates are delivered on the calling thread's Looper, which only the UI thread has.
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            if (provider == null) throw new Java.Lang.IllegalArgumentException("invalid provider: null");
            if (listener == null) throw new Java.Lang.IllegalArgumentException("invalid listener: null");
            CheckPermission();
            var looper = Looper.MyLooper() ?? throw new Java.Lang.RuntimeException("Can't create handler inside thread that has not called Looper.prepare()");
            lock (Gate)
            {
                Listeners.RemoveAll(l => l.listener == listener);
                Listeners.Add((provider, listener, minDistance, looper));
            }
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (Gate)
            {
                Listeners.RemoveAll(l => l.listener == listener);
                Delivered.Remove(listener);
            }
        }

        internal static int ListenerCount { get { lock (Gate) return Listeners.Count; } }

        // One GPS sample: kept as the last fix and handed to each listener of gps (and passive) that it moved far enough for.
        internal static void Fix(Location fix)
        {
            List<(string provider, ILocationListener listener, float minDistance, Looper looper)> targets;
            lock (Gate)
            {
                Last[fix.Provider] = fix;
                targets = Listeners.Where(l => (l.provider == fix.Provider || l.provider == PassiveProvider)
                                               && (!Delivered.TryGetValue(l.listener, out var prev) || l.minDistance <= 0 || prev.DistanceTo(fix) >= l.minDistance)).ToList();
                foreach (var t in targets) Delivered[t.listener] = fix;
            }
            foreach (var t in targets)
            {
                var target = t;
                target.looper.Post(() =>
                {
                    bool still;
                    lock (Gate) still = Listeners.Any(l => l.listener == target.listener);
                    if (still) target.listener.OnLocationChanged(new Location(fix));
                });
            }
        }
    }
}

namespace Java.Lang
{
    public class SecurityException : RuntimeException
    {
        public SecurityException(string message) : base(message) { }
    }
}
