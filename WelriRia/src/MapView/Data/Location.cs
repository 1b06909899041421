/*
 * Position value pairing a coordinate with optional fix details (altitude, accuracies, course,
 * speed, timestamp), with distances measured through Android's location utilities.
 */
using System;
using Android.Locations;
using Android.OS;

namespace MapView.Data
{
    public class Location
    {
        public Coordinate Coordinate { get; set; }

        public Location(Coordinate coordinate, double altitude, double hAccuracy, double vAccuracy,
            double course, double speed, DateTime timestamp)
        {
            Altitude = altitude;
            Coordinate = coordinate;
            HAccuracy = hAccuracy;
            VAccuracy = vAccuracy;
            Course = course;
            Speed = speed;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Sets only the coordinate and the current local time; every other reading stays at zero.
        /// </summary>
        public Location(double latitude, double longitude)
        {
            Coordinate = new Coordinate(latitude, longitude);
            Timestamp = DateTime.Now;
        }

        private Location(Coordinate coordinate) : this(coordinate.Latitude, coordinate.Longitude) { }

        public DateTime Timestamp { get; set; }
        public double Speed { get; set; }
        public double Course { get; set; }
        public double VAccuracy { get; set; }
        public double HAccuracy { get; set; }
        public double Altitude { get; set; }

        /// <summary>
        /// Copies only latitude and longitude; the timestamp is the conversion time, not the time
        /// of the Android fix.
        /// </summary>
        public static Location FromAndroidCoordinate(Android.Locations.Location location)
        {
            return new Location(location.Latitude, location.Longitude);
        }

        /// <summary>
        /// Android's DistanceBetween writes the distance in metres into results[0], with later
        /// slots holding bearings, so this returns metres.
        /// </summary>
        public double DistanceFrom(Coordinate coordinate)
        {
            var results = new float[3];
            Android.Locations.Location.DistanceBetween(Coordinate.Latitude, Coordinate.Longitude, coordinate.Latitude, coordinate.Longitude, results);
            return results[0];
        }

    }
}
