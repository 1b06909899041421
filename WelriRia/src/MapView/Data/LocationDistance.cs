/*
 * Process-wide cache mapping each JaLocation to its LocationDistance, with the dictionary created
 * on first use by either accessor.
 */
using System.Collections.Generic;
using MapView.Data.Repository.Models;

namespace MapView.Data
{
    public class LocationDistance
    {

        private static IDictionary<JaLocation, LocationDistance> Distances { get; set; }


        /// <summary>
        /// Returns null when the location has no cached entry.
        /// </summary>
        public static LocationDistance Get(JaLocation location)
        {
            LocationDistance locationDistance = null;
            Check();
            if (Distances.ContainsKey(location))
            {
                locationDistance = Distances[location];
            }
            return locationDistance;
        }

        /// <summary>
        /// A null value is not stored and null is returned; otherwise any earlier entry for the
        /// same location is replaced.
        /// </summary>
        public static LocationDistance Set(JaLocation location, LocationDistance locationDistance)
        {
            if (locationDistance == null) { return null; }
            Check();
            Distances[location] = locationDistance;
            return locationDistance;
        }

        private static void Check()
        {
            if (Distances == null) { Distances = new Dictionary<JaLocation, LocationDistance>(); }
        }
    }
}
