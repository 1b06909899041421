/*
 * Loads every tour-location row from a guide database into a dictionary keyed by Id; a null
 * database gives an empty dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace MapView.Data.Repository.Models
{
    [Table("TourLocations")]
    public class JaTourLocation : JaLocation
    {
        // default order
        public int SortOrder { get; set; }
        public string Marker { get; set; }
        [Ignore]
        public JaTour ParentTour { get; set; }

        public static IDictionary<int, JaTourLocation> GetTourLocations(GuideDatabase database)
        {
            var locations = new Dictionary<int, JaTourLocation>();
            if (database != null)
            {
                var list = database.Table<JaTourLocation>().ToList();
                foreach (var location in list)
                {
                    // A later row with the same Id replaces an earlier one.
                    locations[location.Id] = location;
                }
            }

            return locations;
        }

    }
}
