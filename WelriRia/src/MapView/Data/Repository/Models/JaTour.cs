/*
 * Maps a guide-database tour row whose TourLocationIds column lists its stops as comma-separated
 * ids. Prepare turns those ids into linked JaTourLocation objects, and the lookup helpers then
 * search that list by id.
 */
using System;
using System.Collections.Generic;
using MapView.Utils;
using SQLite;

namespace MapView.Data.Repository.Models
{
    [Table("Tour")]
    public class JaTour : Listable<JaTour>
    {
        public const int UserTourId = 9999;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string TourLocationIds { get; set; }
        public int SortOrder { get; set; }
        public string Marker { get; set; }
        // not in db
        [Ignore]
        public List<JaTourLocation> TourLocations { get; set; }

        public JaTour()
        {
            TourLocations = new List<JaTourLocation>();
        }

        public void Prepare(IDictionary<int, JaTourLocation> tourLocations)
        {
            if (!string.IsNullOrWhiteSpace(TourLocationIds))
            {
                // Ids are added in listed order; text that doesn't parse or ids missing from the
                // dictionary are skipped, so "4,x,7" with only 4 known adds one location.
                var list = TourLocationIds.Split(',');
                foreach (var s in list)
                {
                    int id;
                    if (int.TryParse(s, out id) && tourLocations.ContainsKey(id))
                    {
                        // Each linked location gets its Coordinate built from its latitude and
                        // longitude and a back-reference to this tour.
                        tourLocations[id].Coordinate = new Coordinate(tourLocations[id].Latitude, tourLocations[id].Longitude);
                        tourLocations[id].ParentTour = this;
                        TourLocations.Add(tourLocations[id]);
                    }
                }
            }
        }

        /// <summary>
        /// Linear search returning the first location with the id, or null.
        /// </summary>
        public JaTourLocation GetTourLocationById(int id)
        {
            JaTourLocation tourLocationOut = null;
            foreach (var tourLocation in TourLocations)
            {
                if (tourLocation.Id == id)
                {
                    tourLocationOut = tourLocation;
                    break;
                }
            }

            return tourLocationOut;
        }

        /// <summary>
        /// A null tour gives false; locations match by Id, not by reference.
        /// </summary>
        public static bool IsLocationInTour(JaTour tour, JaTourLocation tourLocation)
        {
            var locationFound = false;
            if (tour != null)
            {
                foreach (var loc in tour.TourLocations)
                {
                    if (loc.Id == tourLocation.Id)
                    {
                        locationFound = true;
                        break;
                    }
                }
            }

            return locationFound;
        }
    }
}
