/*
 * Converts a map SDK bounding box into a pair of corner coordinates, north-east and south-west,
 * each built from latitude first and then longitude. When no box is given, the whole globe is
 * returned instead.
 */
using MapView.Data;

namespace WelriRia.Screens
{
    public class BoundingBoxCoords
    {
        public MapView.Data.Coordinate NorthEast;
        public MapView.Data.Coordinate SouthWest;

        public BoundingBoxCoords(Coordinate northEast, Coordinate soutWest)
        {
            NorthEast = northEast;
            SouthWest = soutWest;
        }

        /// <summary>
        /// Return coordinates for bounding box
        /// </summary>
        public static BoundingBoxCoords GetBoundingBoxCoordinatesFromBoundingBox(
            Mapbox.MapboxSdk.Geometry.BoundingBox boundingBox)
        {
            // A null box yields the full world extent, from latitude 90 to -90 and longitude 180
            // to -180, so the method never returns null.
            if (boundingBox != null)
            {
                return new BoundingBoxCoords(
                    new Coordinate(boundingBox.LatNorth, boundingBox.LonEast),
                    new Coordinate(boundingBox.LatSouth, boundingBox.LonWest));
            }
            else
            {
                return new BoundingBoxCoords(
                    new Coordinate(90, 180), new Coordinate(-90, -180));
            }
        }
    }
}
