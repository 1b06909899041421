using System;
using System.Linq;

#if __ANDROID__
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using WelriRia.Screens.MapScreen;
using Mapbox.MapboxSdk.Geometry;
using Mapbox.MapboxSdk.Overlay;
using Mapbox.MapboxSdk.TileProvider.Tilesource;
using MapView.Data.Repository.Models;
using Android.Media;
#endif


namespace WelriRia.Screens
{
    [Activity(Label = "TourLocationDetailsActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class TourLocationDetailsActivity : Activity
    {

#if __ANDROID__

        private Button _btnMyTour;
        private int _tourId;
        private int _tourLocationId;
        private JaMapView _mapView;
        private bool _locationIsInTour;
        private Guide _currentGuide;
        private JaTourLocation _tourLocation;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.tourlocationdetailslayout1);
            _currentGuide = WelriRiaLocationService.TheGuide;

            // get incoming parameters
            var parameters = Intent.GetStringArrayExtra("params");
            var tour = AndroidSpecificUtils.GetValueForValue("TOUR_ID", parameters);
            var location = AndroidSpecificUtils.GetValueForValue("TOUR_LOCATION_ID", parameters);
            int.TryParse(tour, out _tourId);
            int.TryParse(location, out _tourLocationId);

            var theTour = WelriRiaLocationService.TheGuide.GetTourById(_tourId);

            if (theTour != null)
            {
                _tourLocation = theTour.GetTourLocationById(_tourLocationId);
                if (_tourLocation != null)
                {
                    var textViewTitle = FindViewById<TextView>(Resource.Id.lblTitle);
                    textViewTitle.Text = _tourLocation.Title;
                    var textViewDescription = FindViewById<TextView>(Resource.Id.lblDescription);
                    textViewDescription.Text = _tourLocation.Description;

                    CreateMap(0);

                    var latlng = new LatLng(_tourLocation.Coordinate.Latitude, _tourLocation.Coordinate.Longitude);
                    var marker = new Marker(_mapView, _tourLocation.Title, string.Empty, latlng);

                    var myDrawable = AndroidSpecificUtils.GetDrawableFromResourceId(Resources, Resource.Drawable.default_location);

                    if (!string.IsNullOrEmpty(_tourLocation?.Marker))
                    {
                        myDrawable = AndroidSpecificUtils.GetMarkerFromName(Resources, _tourLocation.Marker);
                    }
                    else if (!string.IsNullOrEmpty(_tourLocation?.ParentTour?.Marker))
                    {
                        myDrawable = AndroidSpecificUtils.GetMarkerFromName(Resources, _tourLocation.ParentTour.Marker);
                    }
                    // If the current default tour is Activities AND the location displayed is one of the guide's Activities,
                    // force it to map marker "my"
                    else if (WelriRiaLocationService.TheGuide.GuideData.SelectedToursList.Any(s => s == JaTour.UserTourId) &&
                        WelriRiaLocationService.TheGuide.MyTour.TourLocations.Any(
                            s => s.Id == _tourLocation?.Id))
                    {
                        myDrawable = AndroidSpecificUtils.GetMarkerFromName(Resources, "my");
                    }

                    marker.SetIcon(new Icon(myDrawable));
                    _mapView.AddMarker(marker);
                    _mapView.SetCenter(latlng);
                }
            }


            _locationIsInTour = JaTour.IsLocationInTour(_currentGuide.MyTour, _tourLocation);

            _btnMyTour = FindViewById<Button>(Resource.Id.btnMyTour);
            _btnMyTour.Click += AddToTour_Click;

            // Set Activities button state
            SetMyTourButtonText();
        }

        private void AddToTour_Click(object sender, EventArgs e)
        {
            // Now update the My Activities in the guide's list.
            if (_locationIsInTour)
            {
                // Remove
                var locations = _currentGuide.GuideData.MyTourLocations.Split(',');
                var newLocations = "";
                for (int i = 0; i < locations.Length; i++)
                {
                    locations[i] = locations[i].Trim();
                    int id;
                    if (int.TryParse(locations[i], out id) && (id != _tourLocation.Id))
                    {
                        newLocations += id + ",";
                    }
                }
                _currentGuide.GuideData.MyTourLocations = newLocations;

                _currentGuide.MyTour.TourLocations.RemoveAll(x => x.Id == _tourLocation.Id);
            }
            else
            {
                // Add
                if (_currentGuide.GuideData.MyTourLocations == null)
                {
                    _currentGuide.GuideData.MyTourLocations = string.Empty;
                }

                if (("," + _currentGuide.GuideData.MyTourLocations).IndexOf("," + _tourLocation.Id + ",") < 0)
                {
                    _currentGuide.GuideData.MyTourLocations += _tourLocation.Id.ToString();
                    _currentGuide.GuideData.MyTourLocations += ",";
                }

                _currentGuide.MyTour.TourLocations.Add(_tourLocation);
            }

            _locationIsInTour = JaTour.IsLocationInTour(_currentGuide.MyTour, _tourLocation);
            SetMyTourButtonText();

            _currentGuide.GuideData.SaveRequest();
        }

        public void CreateMap(double offset)
        {
            _mapView = FindViewById<JaMapView>(Resource.Id.map);
            _mapView.SetAccessToken(GetString(Resource.String.mapbox_access_token));

            _mapView.Visibility = Android.Views.ViewStates.Visible;

            _mapView.SetTileSource(new MapboxTileLayer(GetString(Resource.String.mapbox_source)));
            _mapView.SetZoom(10);
            _mapView.SetDiskCacheEnabled(true);
            MapView.Utils.MiscUtils.LogMemUsage(this);
            _mapView.PostInvalidate();
        }

        private void SetMyTourButtonText()
        {
            var text = _locationIsInTour ? "Remove From My Activities" : "Add To My Activities";
            _btnMyTour.Text = text;
        }


#endif
    }

}
