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
    /// Tooltip of a tour location's marker: a tap on it opens the tour location's details.
    /// </summary>
    public class TourLocationInfoWindow : InfoWindow
    {
        private readonly MapActivity _mapActivity;

        private readonly JaTourLocation _tourLocation;

        public TourLocationInfoWindow(MapActivity mapActivity, JaTourLocation tourLocation)
            : base(Resource.Layout.infowindow_custom, mapActivity._mapView)
        {
            this._mapActivity = mapActivity;
            this._tourLocation = tourLocation;

            this.View.Click += this.InfoWindow_Click;
        }

        public override void OnOpen(Marker overlayItem)
        {
            this.View.FindViewById<TextView>(Resource.Id.customTooltip_title).Text = this._tourLocation.Title;
            this.View.FindViewById<TextView>(Resource.Id.customTooltip_description).Text = this._tourLocation.Description;
        }

        private void InfoWindow_Click(object sender, EventArgs e)
        {
            this.Close();

            var parameters = new[]
                             {
                                 "TOUR_ID", this._tourLocation.ParentTour.Id.ToString(),
                                 "TOUR_LOCATION_ID", this._tourLocation.Id.ToString()
                             };
            Navigations.NavigateTo(this._mapActivity, typeof(TourLocationDetailsActivity), "params", parameters);
        }
    }
}
