/*
 * A Mapbox marker info window bound to one location. Its texts are filled when it opens, and a tap
 * closes it and then hands the location to MapActivity.MarkerTapHandler.
 */
namespace WelriRia.Screens.MapScreen
{
    #region

    using System;

    using Android.Widget;

    using MapView.Data.Repository.Models;

    using Mapbox.MapboxSdk.Overlay;
    using Mapbox.MapboxSdk.Views;

    #endregion

    /// <summary>
    /// Tooltip of a guide, neighbour or bonus location's marker: a tap on it plays the location.
    /// </summary>
    public class CustomInfoWindow : InfoWindow
    {
        protected readonly MapActivity _mapActivity;

        private readonly JaLocation _location;

        public CustomInfoWindow(MapActivity mapActivity, JaLocation location)
            : base(Resource.Layout.infowindow_custom, mapActivity._mapView)
        {
            this._mapActivity = mapActivity;
            this._location = location;

            this.View.Click += this.InfoWindow_Click;
        }

        /// <summary>
        /// The texts are set on every open rather than in the constructor, so they show the
        /// location's Title and Description as they are at that moment.
        /// </summary>
        public override void OnOpen(Marker overlayItem)
        {
            this.View.FindViewById<TextView>(Resource.Id.customTooltip_title).Text = this._location.Title;
            this.View.FindViewById<TextView>(Resource.Id.customTooltip_description).Text = this._location.Description;
        }

        private void InfoWindow_Click(object sender, EventArgs e)
        {
            this.Close();
            this.OnTap();
        }

        /// <summary>
        /// Virtual so that a subclass can change what a tap does. _mapActivity is protected so that
        /// such an override can reach it.
        /// </summary>
        protected virtual void OnTap()
        {
            this._mapActivity.MarkerTapHandler(this._location);
        }
    }
}
