// Stand-in of the Xamarin binding of the legacy Mapbox Android SDK 0.7.x (Mapbox.MapboxSdk.*), with
// only the types and members WelriRia calls (and the bases its own JaMapView, CustomInfoWindow and
// TourLocationInfoWindow derive from). Nothing is drawn and no tile is fetched: MapView is a real
// Android view group that keeps its markers, centre, zoom, tile source, access token, disk-cache and
// user-location flags and the open info window (a child view while open).
// Geometry is Web Mercator with 256-pixel tiles: BoundingBox is the area the view shows around its
// centre at its zoom, inside the tile source's extent (the whole extent before the view has a size).
// An MBTilesLayer reads its extent and zoom range from the file's metadata table.
// SEAMS for the device (the app never calls them): MapView.TapOnMarker(marker) and
// MapView.TapOnMap(position) do what a finger does (select the marker and open its info window /
// close the open one) and raise TapMarker / TapMap; MapView.Markers, CurrentToolTip, TileSource,
// AccessToken, DiskCacheEnabled, UserLocationEnabled, UserLocationTrackingMode read the state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Mapbox.MapboxSdk.Api;
using Mapbox.MapboxSdk.Geometry;
using Mapbox.MapboxSdk.Overlay;
using Mapbox.MapboxSdk.TileProvider.Tilesource;

namespace Mapbox.MapboxSdk.Api
{
    /// <summary>A geographic point.</summary>
    public interface ILatLng
    {
        double Latitude { get; }
        double Longitude { get; }
    }
}

namespace Mapbox.MapboxSdk.Geometry
{
    public class LatLng : Java.Lang.Object, ILatLng
    {
        public LatLng(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public LatLng(Android.Locations.Location location)
            : this(location.Latitude, location.Longitude)
        {
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public override string ToString()
        {
            return FormattableString.Invariant($"{Latitude:0.######},{Longitude:0.######}");
        }
    }

    public class BoundingBox : Java.Lang.Object
    {
        public BoundingBox(double north, double east, double south, double west)
        {
            LatNorth = north;
            LonEast = east;
            LatSouth = south;
            LonWest = west;
        }

        public double LatNorth { get; }
        public double LonEast { get; }
        public double LatSouth { get; }
        public double LonWest { get; }

        internal static BoundingBox World => new BoundingBox(WebMercator.MaxLatitude, 180, -WebMercator.MaxLatitude, -180);

        /// <summary>The part of this box inside <paramref name="other"/>; null when they do not meet.</summary>
        internal BoundingBox Intersect(BoundingBox other)
        {
            var north = Math.Min(LatNorth, other.LatNorth);
            var south = Math.Max(LatSouth, other.LatSouth);
            var east = Math.Min(LonEast, other.LonEast);
            var west = Math.Max(LonWest, other.LonWest);
            return north < south || east < west ? null : new BoundingBox(north, east, south, west);
        }

        public override string ToString()
        {
            return FormattableString.Invariant($"N {LatNorth:0.######} E {LonEast:0.######} S {LatSouth:0.######} W {LonWest:0.######}");
        }
    }

    /// <summary>Web Mercator with 256-pixel tiles, as the SDK's projection.</summary>
    internal static class WebMercator
    {
        internal const double MaxLatitude = 85.05112878;
        private const double TileSize = 256;

        internal static double WorldSize(float zoom) => TileSize * Math.Pow(2, zoom);

        internal static double X(double longitude, double world) => (longitude + 180) / 360 * world;

        internal static double Y(double latitude, double world)
        {
            var sin = Math.Sin(Math.Clamp(latitude, -MaxLatitude, MaxLatitude) * Math.PI / 180);
            return (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * world;
        }

        internal static double Longitude(double x, double world) => Math.Clamp(x, 0, world) / world * 360 - 180;

        internal static double Latitude(double y, double world)
        {
            var n = Math.PI - 2 * Math.PI * Math.Clamp(y, 0, world) / world;
            return 180 / Math.PI * Math.Atan(Math.Sinh(n));
        }
    }
}

namespace Mapbox.MapboxSdk.TileProvider.Tilesource
{
    /// <summary>A source of map tiles.</summary>
    public interface ITileLayer
    {
        string CacheKey { get; }
        float MinimumZoomLevel { get; }
        float MaximumZoomLevel { get; }
        BoundingBox BoundingBox { get; }
    }

    public abstract class TileLayer : Java.Lang.Object, ITileLayer
    {
        protected TileLayer(string cacheKey)
        {
            CacheKey = cacheKey;
        }

        public string CacheKey { get; }
        public float MinimumZoomLevel { get; protected set; } = 0;
        public float MaximumZoomLevel { get; protected set; } = 22;
        public BoundingBox BoundingBox { get; protected set; } = BoundingBox.World;

        public TileLayer SetMaximumZoomLevel(float zoom)
        {
            MaximumZoomLevel = zoom;
            return this;
        }

        public override string ToString()
        {
            return GetType().Name + " " + CacheKey;
        }
    }

    /// <summary>
    /// A map hosted by Mapbox. The real layer loads the map's TileJSON (extent, zooms) from
    /// Mapbox's servers; none is reached here, so it keeps the whole world and zooms 0-22.
    /// </summary>
    public class MapboxTileLayer : TileLayer
    {
        public MapboxTileLayer(string mapId) : base(mapId)
        {
        }
    }

    /// <summary>An offline map in an MBTiles (SQLite) file.</summary>
    public class MBTilesLayer : TileLayer
    {
        private sealed class MetadataRow
        {
            public string name { get; set; }
            public string value { get; set; }
        }

        public MBTilesLayer(string path) : base(Path.GetFileName(path))
        {
            FilePath = path;
            ReadMetadata(path);
        }

        /// <summary>The MBTiles file.</summary>
        public string FilePath { get; }

        private void ReadMetadata(string path)
        {
            if (!File.Exists(path))
            {
                Log.Debug("Mapbox", "MBTilesLayer: no file " + path);
                return;
            }
            try
            {
                using (var db = new SQLite.SQLiteConnection(path, SQLite.SQLiteOpenFlags.ReadOnly))
                {
                    var rows = db.Query<MetadataRow>("SELECT name, value FROM metadata")
                        .Where(r => r.name != null)
                        .GroupBy(r => r.name)
                        .ToDictionary(g => g.Key, g => g.First().value);
                    if (rows.TryGetValue("minzoom", out var min) && TryNumber(min, out var minZoom))
                        MinimumZoomLevel = (float)minZoom;
                    if (rows.TryGetValue("maxzoom", out var max) && TryNumber(max, out var maxZoom))
                        MaximumZoomLevel = (float)maxZoom;
                    // "bounds" is "west,south,east,north".
                    if (rows.TryGetValue("bounds", out var bounds))
                    {
                        var parts = bounds.Split(',');
                        if (parts.Length == 4 && TryNumber(parts[0], out var west) && TryNumber(parts[1], out var south)
                            && TryNumber(parts[2], out var east) && TryNumber(parts[3], out var north))
                            BoundingBox = new BoundingBox(north, east, south, west);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug("Mapbox", "MBTilesLayer: " + path + " is not a readable MBTiles file: " + e.Message);
            }
        }

        private static bool TryNumber(string text, out double value)
        {
            return double.TryParse(text?.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }
}

namespace Mapbox.MapboxSdk.Overlay
{
    /// <summary>A marker's image.</summary>
    public class Icon : Java.Lang.Object
    {
        public Icon(Drawable drawable)
        {
            Drawable = drawable;
        }

        public Drawable Drawable { get; }
    }

    public class Marker : Java.Lang.Object
    {
        public Marker(Views.MapView mapView, string title, string description, LatLng point)
        {
            MapView = mapView;
            Title = title;
            Description = description;
            Point = point;
        }

        public string Title { get; }
        public string Description { get; }
        public LatLng Point { get; }
        public Icon Icon { get; private set; }

        /// <summary>The info window the marker opens when tapped.</summary>
        public Views.InfoWindow ToolTip { get; private set; }

        /// <summary>Any object the app ties to the marker.</summary>
        public Java.Lang.Object RelatedObject { get; set; }

        /// <summary>The map the marker was made for or added to.</summary>
        public Views.MapView MapView { get; internal set; }

        public Marker SetIcon(Icon icon)
        {
            Icon = icon;
            return this;
        }

        public void SetToolTip(Views.InfoWindow toolTip)
        {
            ToolTip?.Close();
            ToolTip = toolTip;
        }

        public void CloseToolTip()
        {
            ToolTip?.Close();
        }

        public override string ToString()
        {
            return $"Marker '{Title}' at {Point}";
        }
    }

    public class UserLocationOverlay
    {
        public enum TrackingMode
        {
            None,
            Follow,
            FollowBearing
        }
    }
}

namespace Mapbox.MapboxSdk.Views
{
    public class TapMapEventArgs : EventArgs
    {
        public TapMapEventArgs(MapView p0, ILatLng p1)
        {
            P0 = p0;
            P1 = p1;
        }

        public MapView P0 { get; }
        public ILatLng P1 { get; }
    }

    public class TapMarkerEventArgs : EventArgs
    {
        public TapMarkerEventArgs(MapView p0, Marker p1)
        {
            P0 = p0;
            P1 = p1;
        }

        public MapView P0 { get; }
        public Marker P1 { get; }
    }

    /// <summary>
    /// The window a marker opens (base of the app's info windows). Open adds its view to the map
    /// and calls OnOpen; Close removes it and calls OnClose. The SDK's default OnOpen fills the
    /// SDK's own tooltip layout, which has no stand-in: subclasses fill their own views.
    /// </summary>
    public class InfoWindow : Java.Lang.Object
    {
        public InfoWindow(int layoutResId, MapView mapView)
            : this(LayoutInflater.FromContext(mapView.Context).Inflate(layoutResId, (ViewGroup)null), mapView)
        {
        }

        public InfoWindow(View view, MapView mapView)
        {
            View = view;
            MapView = mapView;
        }

        public View View { get; }
        public MapView MapView { get; }

        /// <summary>The marker the window is open for, or null.</summary>
        public Marker BoundMarker { get; private set; }

        public bool IsOpen { get; private set; }

        public virtual InfoWindow Open(Marker marker, LatLng position, int offsetX, int offsetY)
        {
            Close();
            OnOpen(marker);
            BoundMarker = marker;
            MapView.AddView(View);
            IsOpen = true;
            MapView.ToolTipOpened(this);
            return this;
        }

        public virtual void Close()
        {
            if (!IsOpen)
                return;
            IsOpen = false;
            MapView.ToolTipClosed(this);
            BoundMarker = null;
            OnClose();
        }

        public virtual void OnOpen(Marker overlayItem)
        {
        }

        public virtual void OnClose()
        {
        }
    }

    public class MapView : ViewGroup
    {
        private readonly List<Marker> _markers = new List<Marker>();
        private double _latitude;
        private double _longitude;
        private float _zoom;

        public event EventHandler<TapMapEventArgs> TapMap;
        public event EventHandler<TapMarkerEventArgs> TapMarker;

        public MapView(Context context) : base(context)
        {
        }

        public MapView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected MapView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        // ---- state (read by the device) ----

        public IReadOnlyList<Marker> Markers => _markers.ToArray();
        public ITileLayer TileSource { get; private set; }
        public string AccessToken { get; private set; }
        public bool DiskCacheEnabled { get; private set; }
        public bool UserLocationEnabled { get; private set; }
        public UserLocationOverlay.TrackingMode UserLocationTrackingMode { get; private set; }

        /// <summary>The info window open on the map, or null.</summary>
        public InfoWindow CurrentToolTip { get; private set; }

        public LatLng Center => new LatLng(_latitude, _longitude);
        public float ZoomLevel => _zoom;

        private float MinZoom => TileSource?.MinimumZoomLevel ?? 0;
        private float MaxZoom => TileSource?.MaximumZoomLevel ?? 22;

        /// <summary>The area shown around the centre at the zoom, inside the tile source's extent.</summary>
        public BoundingBox BoundingBox
        {
            get
            {
                var extent = TileSource?.BoundingBox ?? BoundingBox.World;
                if (Width <= 0 || Height <= 0)
                    return extent;
                var world = WebMercator.WorldSize(_zoom);
                var x = WebMercator.X(_longitude, world);
                var y = WebMercator.Y(_latitude, world);
                var shown = new BoundingBox(
                    WebMercator.Latitude(y - Height / 2.0, world), WebMercator.Longitude(x + Width / 2.0, world),
                    WebMercator.Latitude(y + Height / 2.0, world), WebMercator.Longitude(x - Width / 2.0, world));
                return shown.Intersect(extent) ?? extent;
            }
        }

        // ---- setup ----

        public void SetAccessToken(string accessToken)
        {
            AccessToken = accessToken;
        }

        /// <summary>Shows <paramref name="source"/>: its extent bounds the centre, its zooms bound the zoom.</summary>
        public void SetTileSource(ITileLayer source)
        {
            TileSource = source;
            SetZoom(_zoom);
            SetCenter(Center);
        }

        public void SetDiskCacheEnabled(bool enabled)
        {
            DiskCacheEnabled = enabled;
        }

        public void SetUserLocationEnabled(bool enabled)
        {
            UserLocationEnabled = enabled;
        }

        public void SetUserLocationTrackingMode(UserLocationOverlay.TrackingMode mode)
        {
            UserLocationTrackingMode = mode;
        }

        // ---- view state ----

        public void SetZoom(float zoom)
        {
            _zoom = Math.Clamp(zoom, MinZoom, Math.Max(MinZoom, MaxZoom));
        }

        public void SetCenter(ILatLng center)
        {
            SetCenter(center, false);
        }

        /// <summary>Centres the map on <paramref name="center"/>, kept inside the tile source's extent.</summary>
        public void SetCenter(ILatLng center, bool userAction)
        {
            if (center == null)
                return;
            var extent = TileSource?.BoundingBox ?? BoundingBox.World;
            _latitude = Math.Clamp(center.Latitude, extent.LatSouth, extent.LatNorth);
            _longitude = Math.Clamp(center.Longitude, extent.LonWest, extent.LonEast);
        }

        // ---- markers ----

        public Marker AddMarker(Marker marker)
        {
            if (marker != null && !_markers.Contains(marker))
            {
                marker.MapView = this;
                _markers.Add(marker);
            }
            return marker;
        }

        /// <summary>Removes every marker (closing the open info window).</summary>
        public void Clear()
        {
            CurrentToolTip?.Close();
            _markers.Clear();
        }

        // ---- SEAMS: the device's finger ----

        /// <summary>A tap on <paramref name="marker"/>: opens its info window and raises TapMarker.</summary>
        public void TapOnMarker(Marker marker)
        {
            if (marker == null || !_markers.Contains(marker))
                throw new ArgumentException("the marker is not on this map", nameof(marker));
            CurrentToolTip?.Close();
            marker.ToolTip?.Open(marker, marker.Point, 0, 0);
            TapMarker?.Invoke(this, new TapMarkerEventArgs(this, marker));
        }

        /// <summary>A tap on the map away from markers: closes the open info window and raises TapMap.</summary>
        public void TapOnMap(ILatLng position)
        {
            CurrentToolTip?.Close();
            TapMap?.Invoke(this, new TapMapEventArgs(this, position));
        }

        internal void ToolTipOpened(InfoWindow window)
        {
            CurrentToolTip = window;
        }

        internal void ToolTipClosed(InfoWindow window)
        {
            if (CurrentToolTip == window)
                CurrentToolTip = null;
            Detach(window.View);
        }

        /// <summary>Takes <paramref name="child"/> off the map (ViewGroup.RemoveView, from the calls the app makes).</summary>
        private void Detach(View child)
        {
            var others = new List<View>();
            for (var i = 0; i < ChildCount; i++)
            {
                var view = GetChildAt(i);
                if (view != child)
                    others.Add(view);
            }
            if (others.Count == ChildCount)
                return;
            RemoveAllViews();
            foreach (var view in others)
                AddView(view);
        }
    }
}
