/*
 * Holds a latitude and longitude pair as doubles, with a factory that copies them from an Android
 * location fix.
 */
namespace MapView.Data
{
    public class Coordinate
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public Coordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public static Coordinate FromAndroidCoord(Android.Locations.Location location)
        {
            return new Coordinate(location.Latitude, location.Longitude);
        }
    }
}
