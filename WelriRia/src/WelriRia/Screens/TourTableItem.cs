#if __ANDROID__
using MapView.Data.Repository.Models;
#endif

namespace WelriRia.Screens
{
    // One row of TourLocationsActivity's table: a tour location of a tour of a guide
    // (the "Add an Activity" placeholder row has neither guide nor tour).
    public class TourTableItem
    {
        private readonly Guide _guide;

        public TourTableItem(Guide guide, JaTour tour, JaTourLocation tourLocation)
        {
            _guide = guide;
            Tour = tour;
            TourLocation = tourLocation;
        }

        public JaTour Tour { get; private set; }
        public JaTourLocation TourLocation { get; private set; }
    }
}
