/*
 * An info window for one tour location's marker. The base CustomInfoWindow gets the activity and
 * the location, and a tap opens TourLocationDetailsActivity with the ids of the tour and of the
 * location.
 */
namespace WelriRia.Screens.MapScreen
{
    #region

    using MapView.Data.Repository.Models;

    #endregion

    /// <summary>
    /// Tooltip of a tour location's marker: a tap on it opens the tour location's details.
    /// </summary>
    public class TourLocationInfoWindow : CustomInfoWindow
    {
        private readonly JaTourLocation _tourLocation;

        public TourLocationInfoWindow(MapActivity mapActivity, JaTourLocation tourLocation)
            : base(mapActivity, tourLocation)
        {
            this._tourLocation = tourLocation;
        }

        protected override void OnTap()
        {
            // Names and values alternate here: TOUR_ID then the parent tour's id, and
            // TOUR_LOCATION_ID then this location's id, both as text. A location with no
            // ParentTour throws NullReferenceException.
            var parameters = new[]
                             {
                                 "TOUR_ID", this._tourLocation.ParentTour.Id.ToString(),
                                 "TOUR_LOCATION_ID", this._tourLocation.Id.ToString()
                             };
            Navigations.NavigateTo(this._mapActivity, typeof(TourLocationDetailsActivity), "params", parameters);
        }
    }
}
