/*
 * Maps a guide-database row for a direction, an angle range with a geofence and audio attached to
 * a parent location. GetDirections loads the valid rows and resolves their audio ids into media
 * objects, and Prepare then derives runtime fields. Save writes them back through the parent's
 * database after turning the media list and free flag into column strings. Clone, CopyTo and
 * IsEqual support editing on a copy and checking it for changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using MapView.Data.Repository.InternalDataModels;
using MapView.Utils;
using WelriRia.Utils.Android;

namespace MapView.Data.Repository.Models
{
    [Table("Directions")]
    public class JaDirection : Listable<JaDirection>
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        // code should work only with 0 - 360 so need to not use minus  
        public int StartAngle { get; set; }
        public int EndAngle { get; set; }
        public double Geofence { get; set; }
        public string AudioMediaIds { get; set; }
        // in database "free='x' if exists then its true
        public string Free { get; set; }
        public string BonusId { get; set; }

        /// <summary>
        /// Derived from Free in Prepare and written back to Free as "X" before saving.
        /// </summary>
        [Ignore]
        public bool FreeOfCharge { get; set; }
        [Ignore]
        public List<JaMedia> AudioMedia { get; set; }
        [Ignore]
        // parent is the location
        public JaLocation Parent { get; set; }
        [Ignore]
        public bool AlreadyEntered { get; set; }

        [Ignore]
        public DateTime LastTimeAudioPlayed { get; set; }

        [Ignore]
        public DirectionData DirectionData { get; set; }

        /// <summary>
        /// Audio starts as an empty list so CopyTo, PrepareMediaIds and DeleteMedia can use it
        /// without a null check.
        /// </summary>
        public JaDirection()
        {
            AudioMedia = new List<JaMedia>();
            LastTimeAudioPlayed = new DateTime(2000, 01, 01);
        }

        public static IDictionary<int, JaDirection> GetDirections(GuideDatabase database, IDictionary<int, JaMedia> media)
        {
            if (database != null)
            {
                var directions = new Dictionary<int, JaDirection>();
                var list = database.Table<JaDirection>().ToList();
                foreach (var direction in list)
                {
                    // Rows with a non-positive id or either angle outside 0–360 are skipped, so an
                    // angle of 400 or -10 drops the whole direction.
                    if (direction.Id <= 0 || direction.StartAngle < 0 || direction.StartAngle > 360 ||
                        direction.EndAngle < 0 || direction.EndAngle > 360)
                    {
                        continue;
                    }
                    directions[direction.Id] = direction;
                    // The comma-separated AudioMediaIds are resolved against the media dictionary
                    // already loaded.
                    direction.AudioMedia = Listable<JaMedia>.Get(direction.AudioMediaIds, media);
                }

                return directions;
            }
            // A null database gives null, not an empty dictionary.
            return null;
        }

        public void Prepare(Dictionary<string, DirectionData> directionsData)
        {
            DirectionData = DirectionData.Get(this, directionsData);
            // True only when Free is "x" in any case; null or any other text gives false.
            FreeOfCharge = !(Free == null || Free.ToLower() != "x");
            if (Title == null)
            {
                Title = string.Empty;
            }
        }

        public void Save()
        {
            // The database comes from the parent location, so a direction without a Parent is
            // logged and not saved.
            var database = GetDatabase();
            if (database == null)
            {
                MapView.Utils.Logging.LogText("database not found into direction " + Id);
                return;
            }
            PrepareToSave();
            if (Id > 0)
            {
                database.Update(this);
            }
            else
            {
                database.Insert(this);
            }
        }

        private void PrepareToSave()
        {
            AudioMediaIds = PrepareMediaIds(AudioMedia);
            Free = FreeOfCharge ? "X" : null;
        }

        private static string PrepareMediaIds(IReadOnlyCollection<JaMedia> mediaList)
        {
            string mediaIdsTemp = string.Empty;
            if (mediaList != null && mediaList.Count > 0)
            {
                var idList = new List<int>();
                // The filter reads idList while the loop adds to it, so repeated ids are skipped;
                // media with ids 3, 5, 3 give the list [3, 5].
                foreach (var media in mediaList.Where(media => !idList.Contains(media.Id)))
                {
                    idList.Add(media.Id);
                }
                mediaIdsTemp = Toys.CatComma(idList);
            }
            return mediaIdsTemp;

        }

        public void Delete()
        {
            if (Parent == null)
            {
                return;
            }
            Parent.DeleteDirection(this);
        }

        public void DeleteMedia(JaMedia media)
        {
            if (Parent == null)
            {
                return;
            }
            var database = GetDatabase();
            database.Delete(media);
            AudioMedia.Remove(media);
        }

        public GuideDatabase GetDatabase()
        {
            return Parent == null ? null : Parent.GetDatabase();
        }

        public JaDirection Clone()
        {
            var direction = new JaDirection();
            CopyTo(direction);
            return direction;
        }

        public bool IsEqual(JaDirection direction)
        {
            // Both objects' AudioMediaIds are regenerated from their media lists first, so the
            // comparison reflects current media, not stale column text.
            AudioMediaIds = PrepareMediaIds(AudioMedia);
            direction.AudioMediaIds = PrepareMediaIds(direction.AudioMedia);
            return direction.Id == Id &&
                   Toys.EqualStrings(direction.Title, Title) &&
                   Toys.EqualStrings(direction.Description, Description) &&
                   direction.StartAngle == StartAngle && direction.EndAngle == EndAngle &&
                   Math.Abs(direction.Geofence - Geofence) <= double.Epsilon &&
                   direction.AudioMediaIds == AudioMediaIds;
        }

        public void CopyTo(JaDirection target)
        {
            target.Id = Id;
            target.Title = Title;
            target.Description = Description;
            target.StartAngle = StartAngle;
            target.EndAngle = EndAngle;
            target.Geofence = Geofence;
            // Media are merged, not replaced: items already in the target stay, and only missing
            // ones are added.
            foreach (var media in AudioMedia.Where(media => !target.AudioMedia.Contains(media)))
            {
                target.AudioMedia.Add(media);
            }
        }

        public JaLocation GetLocation()
        {
            return Parent;
        }

        public void ClearCounter()
        {
            // Requires Prepare to have run, since DirectionData is assigned there.
            DirectionData.BeenInDirCounter = 0;
        }

    }
}
