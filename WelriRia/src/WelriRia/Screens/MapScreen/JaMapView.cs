/*
 * A Mapbox MapView built through the (Context, IAttributeSet) constructor that layout inflation
 * uses, with a helper to add a list of markers and a setter to hold a MapActivity.
 */
namespace WelriRia.Screens.MapScreen
{
    #region

    using System.Collections.Generic;

    using Android.Content;
    using Android.Util;

    using Mapbox.MapboxSdk.Overlay;

    #endregion

    /// <summary>
    /// The map of the map screen (layout id "map"); TourLocationDetailsActivity shows one too.
    /// </summary>
    public class JaMapView : Mapbox.MapboxSdk.Views.MapView
    {
        private MapActivity _parentView;

        public JaMapView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public void SetParentView(MapActivity parentView)
        {
            this._parentView = parentView;
        }

        /// <summary>
        /// Each marker goes to the base AddMarker in list order, and a null list throws
        /// NullReferenceException at the foreach.
        /// </summary>
        public void AddMarkers(List<Marker> markers)
        {
            foreach (Marker marker in markers)
            {
                this.AddMarker(marker);
            }
        }
    }
}
