/*
 * Maps rows of the Locations table and links each one to its directions, coordinate and parent
 * guide. After the SQLite layer fills the stored columns, Prepare turns the comma-separated
 * DirectionIds and the Stopped marker into Directions and StoppedLocation. PrepareToSave converts
 * them back before each insert or update. Database access goes through the parent guide, so a
 * location without ParentGuide can only be saved with an explicit database. The comparers sort
 * locations by distance or by title, and sort tours or tour locations by SortOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using MapView.Data;
using MapView.Data.Repository.InternalDataModels;
using MapView.Utils;

namespace MapView.Data.Repository.Models
{
    [Table("Locations")]
    public class JaLocation
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// Stored as "X" for a stopped location and as empty otherwise; StoppedLocation is the flag
        /// the rest of the code works with.
        /// </summary>
        public string Stopped { get; set; }

        public string DirectionIds { get; set; }    // , Separated

        public int GuideId { get; set; }

        [Ignore]
        public Coordinate Coordinate { get; set; }

        [Ignore]
        public List<JaDirection> Directions { get; set; }

        /// <summary>
        /// Whole-number distance set by CalcDistances and used by LocationsDistanceComparer.
        /// </summary>
        [Ignore]
        public int DistanceToCurrentLoc { get; set; }

        [Ignore]
        public bool StoppedLocation { get; set; }

        [Ignore]
        public Guide ParentGuide { get; set; }

        public JaLocation()
        {
            Directions = new List<JaDirection>();
        }

        /// <summary>
        /// Recomputes distances over the inclusive index range, e.g. 0 to 2 updates three entries;
        /// a range past the end or a reversed range throws before anything changes, while negative
        /// indices are not checked here and fail in the list indexer.
        /// </summary>
        public static void CalcDistances(List<JaLocation> allLocations, int fromIndex, int toIndex, Location newLocation)
        {
            if ((fromIndex > allLocations.Count - 1) || (toIndex > allLocations.Count - 1) || (fromIndex > toIndex))
                throw new ArgumentOutOfRangeException(nameof(allLocations));

            for (var i = fromIndex; i <= toIndex; i++)
            {
                allLocations[i].DistanceToCurrentLoc = Convert.ToInt32(newLocation.DistanceFrom(allLocations[i].Coordinate));
            }
        }

        /// <summary>
        /// Same calculation and range rules as the overload above, applied to bonus locations.
        /// </summary>
        public static void CalcDistances(List<JaBonusLocation> allLocations, int fromIndex, int toIndex, Location newLocation)
        {
            if ((fromIndex > allLocations.Count - 1) || (toIndex > allLocations.Count - 1) || (fromIndex > toIndex))
                throw new ArgumentOutOfRangeException(nameof(allLocations));

            for (var i = fromIndex; i <= toIndex; i++)
            {
                allLocations[i].DistanceToCurrentLoc = Convert.ToInt32(newLocation.DistanceFrom(allLocations[i].Coordinate));
            }
        }

        /// <summary>
        /// The directions dictionary must already be built; a Stopped value of "x" or "X" marks the
        /// location as stopped, and a null Title becomes empty so later string handling does not
        /// hit null.
        /// </summary>
        public void Prepare(IDictionary<int, JaDirection> directions)
        {
            Directions = Listable<JaDirection>.Get(DirectionIds, directions);
            Coordinate = new Coordinate(Latitude, Longitude);
            StoppedLocation = !string.IsNullOrWhiteSpace(Stopped) && Stopped.ToUpper() == "X";
            if (Title == null) Title = string.Empty;
        }

        /// <summary>
        /// Uses the given database or, when that is null, the parent guide's; inserts when Id is 0
        /// or less so the database assigns one.
        /// </summary>
        public void Save(GuideDatabase database)
        {
            database = database ?? GetDatabase();
            if (database == null)
            {
                Logging.LogText($"database not found into location {Id}");
                return;
            }
            PrepareToSave();
            if (Id > 0)
                database.Update(this);
            else
                database.Insert(this);
        }

        public GuideDatabase GetDatabase()
        {
            return ParentGuide?.GetDatabase();
        }

        private void PrepareToSave()
        {
            DirectionIds = PrepareDirectionIds(Directions);
            Stopped = StoppedLocation ? "X" : "";
        }

        /// <summary>
        /// Removes duplicates while keeping first-seen order, e.g. directions 3, 5, 3 give the ids
        /// 3 and 5; a null or empty list yields an empty string.
        /// </summary>
        private static string PrepareDirectionIds(IReadOnlyCollection<JaDirection> directionList)
        {
            if (directionList == null || directionList.Count <= 0) return string.Empty;
            var idList = new List<int>();
            foreach (var direction in from direction in directionList where !idList.Contains(direction.Id) select direction)
            {
                idList.Add(direction.Id);
            }
            return Toys.CatComma(idList);
        }

        /// <summary>
        /// Saving afterwards rewrites DirectionIds without the removed direction.
        /// </summary>
        public void DeleteDirection(JaDirection direction)
        {
            if (ParentGuide == null) return;
            var database = ParentGuide.GetDatabase();
            Directions.Remove(direction);
            database.Delete(direction);
            Save(database);
        }

        public void Delete()
        {
            ParentGuide?.DeleteLocation(this);
        }

        public JaLocation Clone()
        {
            var location = new JaLocation();
            CopyTo(location);
            return location;
        }

        /// <summary>
        /// Rebuilds DirectionIds on both objects first, so the call changes both; coordinates
        /// differing by more than double.Epsilon count as different, which makes that comparison
        /// effectively exact.
        /// </summary>
        public bool IsEqual(JaLocation location)
        {
            DirectionIds = PrepareDirectionIds(Directions);
            location.DirectionIds = PrepareDirectionIds(location.Directions);
            return location.Id == Id &&
                   Toys.EqualStrings(location.Title, Title) &&
                   Toys.EqualStrings(location.Description, Description) &&
                   Math.Abs(location.Latitude - Latitude) <= double.Epsilon &&
                   Math.Abs(location.Longitude - Longitude) <= double.Epsilon &&
                   location.StoppedLocation == StoppedLocation &&
                   location.DirectionIds == DirectionIds;
        }

        /// <summary>
        /// Stopped, DirectionIds, Coordinate and ParentGuide are not copied; directions are merged
        /// into the target's list, skipping any that Contains already finds there.
        /// </summary>
        public void CopyTo(JaLocation target)
        {
            target.Id = Id;
            target.Title = Title;
            target.Description = Description;
            target.Latitude = Latitude;
            target.Longitude = Longitude;
            target.StoppedLocation = StoppedLocation;
            foreach (var direction in Directions)
            {
                if (!target.Directions.Contains(direction))
                    target.Directions.Add(direction);
            }
        }

        public Guide GetParentGuide()
        {
            return ParentGuide;
        }

        public JaDirection GetDirectionById(int dirId)
        {
            JaDirection jaDirection = null;
            if (Directions != null)
            {
                foreach (var direction in Directions)
                {
                    if (direction.Id != dirId) continue;
                    jaDirection = direction;
                    break;
                }
            }

            return jaDirection;
        }
    }

    /// <summary>
    /// Sorts nearest first by DistanceToCurrentLoc.
    /// </summary>
    public class LocationsDistanceComparer : IComparer<JaLocation>
    {
        public int Compare(JaLocation loc1, JaLocation loc2)
        {
            if (loc1.DistanceToCurrentLoc > loc2.DistanceToCurrentLoc)
                return 1;
            if (loc1.DistanceToCurrentLoc < loc2.DistanceToCurrentLoc)
                return -1;
            return 0;
        }
    }

    /// <summary>
    /// The ordinal comparison makes uppercase letters sort before lowercase ones.
    /// </summary>
    public class LocationsAtoZComparer : IComparer<JaLocation>
    {
        public int Compare(JaLocation loc1, JaLocation loc2)
        {
            return string.CompareOrdinal(loc1.Title, loc2.Title);
        }
    }

    /// <summary>
    /// Sorts by ascending SortOrder; equal values compare as 0, as in the tour location comparer
    /// below.
    /// </summary>
    public class Locations1To10TourComparer : IComparer<JaTour>
    {
        public int Compare(JaTour tour1, JaTour tour2)
        {
            var retVal = 0;

            if (tour1.SortOrder > tour2.SortOrder)
                retVal = 1;
            else if (tour1.SortOrder < tour2.SortOrder)
                retVal = -1;

            return retVal;
        }
    }

    public class Locations1To10TourLocationComparer : IComparer<JaTourLocation>
    {
        public int Compare(JaTourLocation tourLocation1, JaTourLocation tourLocation2)
        {
            var retVal = 0;

            if (tourLocation1.SortOrder > tourLocation2.SortOrder)
                retVal = 1;
            else if (tourLocation1.SortOrder < tourLocation2.SortOrder)
                retVal = -1;

            return retVal;
        }
    }
}
