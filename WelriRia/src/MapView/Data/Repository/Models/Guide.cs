/*
 * Loads a guide's SQLite database into an in-memory object graph and writes edits back to it.
 * GetGuide opens Guide.sqlite, or all.sqlite when that fails, and reads the single Guide row.
 * Prepare then links media, directions, locations, bonus locations and tours to each other and to
 * this guide before the connection is closed. Usage counters, the last-opened time and the user's
 * own tour selection live in a separate GuideData record, which is fetched lazily by Id and saved
 * on request. The trial counter is read and written through GuideUtils, and edits such as adding
 * or deleting locations reopen the database for the guide's Id each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SQLite;
using MapView.Data;
using MapView.Data.Repository;
using MapView.Data.Repository.InternalDataModels;
using MapView.Utils;

namespace MapView.Data.Repository.Models
{
    /// <summary>
    /// Rows of the Guide table map to the properties in the first region; members marked Ignore are
    /// built at load time and are not stored as columns.
    /// </summary>
    public class Guide
    {
        #region Basic Properties

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Comma-separated media ids; Prepare turns them into AudioMedia and PrepareToSave rebuilds
        /// them from it.
        /// </summary>
        public string AudioMediaIds { get; set; }
        public string AppleProductID { get; set; }
        public int GuideSchemaVersion { get; set; }
        /// <summary>
        /// Stored as an integer flag; IsFree treats any value above zero as free.
        /// </summary>
        public int Free { get; set; }
        /// <summary>
        /// Comma-separated direction ids, resolved by GetPreviewDirections against both regular and
        /// bonus locations.
        /// </summary>
        public string PreviewStories { get; set; }

        public int DefaultTour { get; set; }
        public string DefaultTours { get; set; }

        public string Planner { get; set; }
        public string Notice { get; set; }

        #endregion

        [Ignore]
        public bool IsFree => Free > 0;

        [Ignore]
        public List<JaMedia> AudioMedia { get; set; }
        [Ignore]
        public List<JaLocation> Locations { get; set; }
        [Ignore]
        public List<JaLocation> OtherLocations { get; set; }
        [Ignore]
        public List<JaBonusLocation> BonusLocations { get; set; }
        [Ignore]
        public List<JaDirection> PreviewDirections { get; set; }
        [Ignore]
        public List<JaTour> Tours { get; set; }

        /// <summary>
        /// The user's own tour, created in Prepare with JaTour.UserTourId and appended to Tours, so
        /// GetTourById finds it too.
        /// </summary>
        [Ignore]
        public JaTour MyTour { get; set; }

        public delegate void CounterChangedEventHandler(object sender, CounterEventArgs e);

        public event CounterChangedEventHandler CounterChanged;

        /// <summary>
        /// Assigning the current value does nothing; any change is written to GuideData and a save
        /// is requested.
        /// </summary>
        [Ignore]
        public int UsageCounter
        {
            get => GuideData.UsageCounter;
            set
            {
                if (GuideData.UsageCounter == value) return;
                GuideData.UsageCounter = value;
                SaveDataRequest();
            }
        }

        /// <summary>
        /// Unlike UsageCounter, every assignment requests a save, even when the time is unchanged.
        /// </summary>
        [Ignore]
        public DateTime LastOpened
        {
            get => GuideData.LastOpenedDateTime;
            set
            {
                GuideData.LastOpenedDateTime = value;
                SaveDataRequest();
            }
        }

        /// <summary>
        /// Loaded once by Id on first access and then cached, so Id must already hold the stored
        /// value when this is first read; GetGuideOnly touches it only after the row has been read.
        /// </summary>
        [Ignore]
        public GuideData GuideData
        {
            get
            {
                if (_guideData == null) _guideData = GuideData.GetGuideData(Id);
                return _guideData;
            }
        }

        private GuideData _guideData;

        [Ignore]
        public int TrialDirCounter => _trialDirCounter;

        private int _trialDirCounter;

        /// <summary>
        /// Copying the delegate first means a handler removed between the null check and the call
        /// cannot cause a null invocation.
        /// </summary>
        protected virtual void OnCounterChanged(CounterEventArgs e)
        {
            var changed = CounterChanged;
            changed?.Invoke(this, e);
        }

        /// <summary>
        /// Expired once more than 20 directions have been counted; IncrementTrialDirCounter caps
        /// the counter at 25, so values 21 to 25 all count as expired.
        /// </summary>
        [Ignore]
        public bool IsExpired => _trialDirCounter > 20;

        [Ignore]
        public bool NewPlayFlagsColumnExists { get; private set; }

        /// <summary>
        /// Does nothing for an unsaved guide (Id 0 or less), leaving the counter at its current
        /// value.
        /// </summary>
        public void ReadTrialInfo()
        {
            if (Id <= 0) return;
            _trialDirCounter = GuideUtils.ReadTrialCounter(Id);

            AppWideCode.ReadExtendedTrial();
        }

        /// <summary>
        /// Linear search over Tours, which is null until Prepare has run; returns null when no tour
        /// matches.
        /// </summary>
        public JaTour GetTourById(int tourId)
        {
            JaTour jaTour = null;
            foreach (var tour in Tours)
            {
                if (tour.Id != tourId) continue;
                jaTour = tour;
                break;
            }

            return jaTour;
        }

        /// <summary>
        /// Counts up to 25 and then stops, e.g. 24 becomes 25 and 25 stays 25; listeners are
        /// notified and the value is persisted on every call, even when it did not change.
        /// </summary>
        public void IncrementTrialDirCounter()
        {
            if (_trialDirCounter < 25)
            {
                _trialDirCounter++;
            }

            OnCounterChanged(new CounterEventArgs(_trialDirCounter));

            GuideUtils.WriteTrialCounter(Id, _trialDirCounter);
        }

        /// <summary>
        /// Only Locations and AudioMedia get empty lists here; Tours, BonusLocations and the other
        /// lists stay null until Prepare runs.
        /// </summary>
        public Guide()
        {
            Locations = new List<JaLocation>();
            AudioMedia = new List<JaMedia>();
        }

        /// <summary>
        /// Resolves the currently selected guide from StateData; returns null when no guide is
        /// selected (id 0 or less).
        /// </summary>
        public static Guide GetFirst()
        {
            var guideId = StateData.GetCurrentGuideId();
            if (guideId <= 0) return null;
            var guidePath = GuidePath.CreateFullPath(guideId);
            return GetGuide(guidePath);
        }

        public static Guide GetGuide(int  guideId)
        {
            if (guideId <= 0) return null;
            var guidePath = GuidePath.CreateFullPath(guideId);
            return GetGuide(guidePath);
        }

        /// <summary>
        /// Prefers Guide.sqlite in the folder and falls back to all.sqlite; returns null when
        /// neither opens or when the Guide table has no row. The column check and Prepare both run
        /// against the open connection before it is closed.
        /// </summary>
        public static Guide GetGuide(String guidePath)
        {
            var databasePath = Path.Combine(guidePath, "Guide.sqlite");

            var database = GuideRepository.ForDb(databasePath);
            if (database == null)
            {
                databasePath = Path.Combine(guidePath, "all.sqlite");
                database = GuideRepository.ForDb(databasePath);
            }

            if (database == null)
            {
                var logMsg = "guidePath " + guidePath + " database is null " + Logging.GetStack();
                Logger.Log(Lg.Diagnostic, logMsg, false);
                return null;
            }

            var guide = GetGuideOnly(database, guidePath);
            if (guide == null)
                return null;

            // Stored so callers can tell whether the Media table has a NewPlays column without
            // reopening the database.
            guide.NewPlayFlagsColumnExists = SqliteTools.CheckColumnExists(database, "Media", "NewPlays");

            guide.Prepare(database);
            database.Close();
            return guide;
        }

        /// <summary>
        /// Builds the graph in dependency order: media first, then directions that reference media,
        /// then locations that reference directions, then tours, and finally preview directions,
        /// which search the finished location lists.
        /// </summary>
        private void Prepare(GuideDatabase database)
        {
            var media = JaMedia.GetMedia(database, GuideData);
            var allMediaData = MediaData.Init(Id);
            var allRelated = Related.GetRelated(database);

            // Only media whose ids appear in AudioMediaIds belong to the guide itself, but the
            // loop below still prepares every media row.
            AudioMedia = Listable<JaMedia>.Get(AudioMediaIds, media);

            foreach (var guideMedia in AudioMedia)
            {
                guideMedia.ParentGuide = this;
            }

            foreach (var mediaItem in media.Values)
            {
                mediaItem.Prepare(media, allMediaData, allRelated);
            }

            {
                var directions = JaDirection.GetDirections(database, media);

                var allDirectionsData = DirectionData.Init(Id);

                Locations = database.Table<JaLocation>().ToList();

                // A combined all.sqlite database is not read for bonus locations, so
                // BonusLocations stays null in that case and later lookups check for null.
                if (database.DatabasePath.IndexOf("all.sqlite") < 0)
                {
                    BonusLocations = database.Table<JaBonusLocation>().ToList();
                    foreach (var location in BonusLocations)
                    {
                        location.ParentGuide = this;
                        location.Prepare(directions);
                        // Bonus directions are linked to their location and their media are
                        // prepared, but unlike regular directions they are not given
                        // allDirectionsData.
                        foreach (var direction in location.Directions)
                        {
                            direction.Parent = location;
                            foreach (var mediaItem in direction.AudioMedia)
                            {
                                mediaItem.Parent = direction;
                                mediaItem.ParentGuide = direction.Parent.ParentGuide;
                                mediaItem.Prepare(media, allMediaData, allRelated);
                            }
                        }
                    }
                }



                foreach (var location in Locations)
                {
                    location.ParentGuide = this;
                    location.Prepare(directions);
                    foreach (var direction in location.Directions)
                    {
                        direction.Parent = location;
                        direction.Prepare(allDirectionsData);
                        foreach (var mediaItem in direction.AudioMedia)
                        {
                            mediaItem.Parent = direction;
                            mediaItem.ParentGuide = direction.Parent.ParentGuide;
                            mediaItem.Prepare(media, allMediaData, allRelated);
                        }
                    }
                }

                Tours = database.Table<JaTour>().ToList();

                // The user's tour is not a database row; it is added before the Prepare loop so it
                // receives tour locations like the others, and its list is replaced below when
                // GuideData holds a saved selection.
                MyTour = new JaTour
                {
                    Id = JaTour.UserTourId,
                    Title = "My Activities",
                    Description = "Here’s my list of places I need to visit.",
                    SortOrder = 0
                };
                Tours.Add(MyTour);


                var tourLocations = JaTourLocation.GetTourLocations(database);

                foreach (var tour in Tours)
                {
                    tour.Prepare(tourLocations);
                }

                PreviewDirections = GetPreviewDirections();
                // MyTourLocations holds comma-separated tour location ids; e.g. "12,7" collects
                // the entries with Id 12 and then Id 7 from every tour, skipping non-numeric
                // parts, and an id found in several tours is added once per tour.
                if (!string.IsNullOrWhiteSpace(GuideData.MyTourLocations))
                {
                    var myLocationList = GuideData.MyTourLocations.Split(',');
                    var myTourLocations = new List<JaTourLocation>();
                    foreach (var myLocationId in myLocationList)
                    {
                        if (int.TryParse(myLocationId, out int id))
                        {
                            foreach (var tour in Tours)
                            {
                                foreach (var tourLocation in tour.TourLocations)
                                {
                                    if (id == tourLocation.Id)
                                    {
                                        myTourLocations.Add(tourLocation);
                                    }
                                }
                            }
                        }
                    }
                    MyTour.TourLocations = myTourLocations;
                }
            }
        }

        /// <summary>
        /// Each id in PreviewStories is looked up first in regular and then in bonus locations; a
        /// direction found in both lists is added twice, and unknown or non-numeric ids are
        /// skipped.
        /// </summary>
        private List<JaDirection> GetPreviewDirections()
        {
            var previewDirections = new List<JaDirection>();
            if (PreviewStories == null) return previewDirections;
            var previewList = PreviewStories.Split(',');
            foreach (var previewString in previewList)
            {
                if (int.TryParse(previewString, out int direcionId))
                {
                    var jaDirection = GetDirectionById(direcionId);
                    if (jaDirection != null)
                        previewDirections.Add(jaDirection);

                    jaDirection = GetBonusDirectionById(direcionId);
                    if (jaDirection != null)
                        previewDirections.Add(jaDirection);
                }
            }
            return previewDirections;
        }

        /// <summary>
        /// Opens the database for this guide's Id, refreshes AudioMediaIds, then updates the row,
        /// or inserts it when Id is 0 or less.
        /// </summary>
        public void Save(GuideDatabase guideDatabase)
        {
            var database = GetDatabase();
            if (database == null)
            {
                Logging.LogText($"database not found into guide {Id}");
                return;
            }

            PrepareToSave();
            if (Id > 0)
                database.Update(this);
            else
                database.Insert(this);
        }

        public void PrepareToSave()
        {
            // A null or empty AudioMedia leaves the previous AudioMediaIds untouched.
            if (AudioMedia != null && AudioMedia.Count > 0)
                AudioMediaIds = Toys.CatComma(from media in AudioMedia select media.Id);
        }

        /// <summary>
        /// Reads only the Guide row, without Prepare, and returns a fixed message when the row
        /// cannot be read.
        /// </summary>
        public static string GetGuideTitle(string guidePath)
        {
            var guide = GetGuideOnly(guidePath);
            if (guide == null)
                return "Guide Reading EventType";
            return guide.GetGuideTitle();
        }

        /// <summary>
        /// Falls back from Title to Description to a generated name such as "Guide 3" when both are
        /// blank.
        /// </summary>
        public string GetGuideTitle()
        {
            if (!string.IsNullOrWhiteSpace(Title)) return Title;
            if (!string.IsNullOrWhiteSpace(Description)) return Description;
            return $"Guide {Id}";
        }

        /// <summary>
        /// Only the first Guide row is used; setting GuidePath loads the GuideData record for this
        /// row's Id and ties it to the folder.
        /// </summary>
        private static Guide GetGuideOnly(GuideDatabase database, string guidePath)
        {
            var guide = database.Table<Guide>().FirstOrDefault();
            if (guide != null)
                guide.GuideData.GuidePath = guidePath;
            return guide;
        }

        /// <summary>
        /// Reads Guide.sqlite only, with no all.sqlite fallback and no Prepare; any exception is
        /// logged and yields null.
        /// </summary>
        public static Guide GetGuideOnly(string guidePath, [CallerFilePath] string callerFile = null, [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int lineNumber = -1)
        {
            var databasePath = Path.Combine(guidePath, "Guide.sqlite");
            try
            {
                var database = GuideRepository.ForDb(databasePath);
                return database == null ? null : GetGuideOnly(database, guidePath);
            }
            catch
            {
                Logger.Log(Lg.Diagnostic, "guide reading collision " + guidePath, false);
            }

            return null;
        }

        /// <summary>
        /// Returns an empty list rather than null when the database cannot be opened or read.
        /// </summary>
        public static List<JaLocation> GetOtherLocations(string guidePath)
        {
            var otherLocations = new List<JaLocation>();
            var databasePath = Path.Combine(guidePath, "");

            try
            {
                var database = GuideRepository.ForDb(databasePath);
                if (database != null)
                    otherLocations = database.Table<JaLocation>().ToList();
            }
            catch
            {
                Logger.Log(Lg.Diagnostic, "guide reading collision " + guidePath, false);
            }
            return otherLocations;
        }

        /// <summary>
        /// These lookups return null both when nothing matches and when the list has not been
        /// loaded.
        /// </summary>
        public JaLocation GetLocation(int locationId)
        {
            return Locations?.FirstOrDefault(location => location.Id == locationId);
        }

        public JaBonusLocation GetBonusLocation(int locationId)
        {
            return BonusLocations?.FirstOrDefault(location => location.Id == locationId);
        }

        public JaMedia GetMedia(int mediaId)
        {
            return AudioMedia?.FirstOrDefault(media => media.Id == mediaId);
        }

        /// <summary>
        /// Resets counters at every level: the guide's own values, each direction and media item
        /// under regular and other locations, the guide's own media, and the stored media and
        /// direction counters for this guide and for the shared id 0.
        /// </summary>
        public void ClearCounters()
        {
            UsageCounter = 0; // this must go through save request
            LastOpened = DateTime.UtcNow;

            foreach (var location in Locations)
            {
                foreach (var direction in location.Directions)
                {
                    direction.ClearCounter();
                    foreach (var media in direction.AudioMedia)
                    {
                        media.ClearCounter();
                    }
                }
            }

            if (OtherLocations != null)
            {
                foreach (var location in OtherLocations)
                {
                    foreach (var direction in location.Directions)
                    {
                        direction.ClearCounter();
                        foreach (var media in direction.AudioMedia)
                        {
                            media.ClearCounter();
                        }
                    }
                }
            }

            foreach (var media in AudioMedia)
            {
                media.ClearCounter();
            }

            MediaData.ClearCounters(Id);
            MediaData.ClearCounters(0); // also clear AllGuides counters
            DirectionData.ClearCounters(Id);
            DirectionData.ClearCounters(0); // also clear AllGuides counters
        }

        private void SaveDataRequest()
        {
            GuideData.SaveRequest();
        }

        /// <summary>
        /// Removes the location from memory and deletes its row, then saves the guide row.
        /// </summary>
        public void DeleteLocation(JaLocation location)
        {
            var database = GetDatabase();
            if (database == null) return;
            Locations.Remove(location);
            database.Delete(location);
            Save(database);
        }

        public void DeleteMedia(JaMedia media)
        {
            var database = GetDatabase();
            if (database == null) return;
            database.Delete(media);
            AudioMedia.Remove(media);
        }

        public GuideDatabase GetDatabase()
        {
            return GetDatabase(Id);
        }

        /// <summary>
        /// Id 0 maps to all.sqlite and any other id to Guide.sqlite, each in the folder that
        /// GuidePath.CreateFullPath gives for that id.
        /// </summary>
        private static GuideDatabase GetDatabase(int guideId)
        {
            var guidePath = GuidePath.CreateFullPath(guideId);
            var fileName = guideId == 0 ? "all.sqlite" : "Guide.sqlite";
            var databasePath = Path.Combine(guidePath, fileName);
            return GuideRepository.ForDb(databasePath);
        }

        public JaLocation AddLocation(Location center)
        {
            var newLocation = new JaLocation
            {
                Coordinate = center.Coordinate,
                ParentGuide = this,
                Latitude = center.Coordinate.Latitude,
                Longitude = center.Coordinate.Longitude
            };
            return AddLocation(newLocation);
        }

        /// <summary>
        /// Saves twice: the first save inserts the row and assigns the Id, which the title then
        /// uses (e.g. Id 42 gives "New Location 42"), and the second save updates the row with that
        /// title.
        /// </summary>
        private JaLocation AddLocation(JaLocation newLocation)
        {
            var guideDB = GetDatabase();

            newLocation.Save(guideDB); // need id before inserting to this.Location to prevent issues at .save when id is zero

            newLocation.Title = "New Location " + newLocation.Id;
            newLocation.Save(guideDB);

            // The location joins Locations only once it has an Id, and the guide row is saved
            // afterwards.
            Locations.Add(newLocation);
            Save(guideDB);
            return newLocation;
        }

        /// <summary>
        /// Opens the Guide row of each known guide folder in turn until one has the requested Id;
        /// returns null when none does, and each check is a full database open.
        /// </summary>
        public static Guide GetGuideFromId(int guideId)
        {
            var guidesData = BrowseGuide.GetGuidesData();
            Guide guide = null;
            foreach (var guideData in guidesData)
            {
                var thisGuide = GetGuideOnly(guideData.GuideFolder);
                if (thisGuide != null && guideId == thisGuide.Id)
                {
                    guide = thisGuide;
                    break;
                }
            }

            return guide;
        }

        public List<int> GetAllLocationIds()
        {
            var list = new List<int>();
            foreach (var location in Locations)
            {
                list.Add(location.Id);
            }

            return list;
        }

        /// <summary>
        /// The break leaves only the inner loop, so when several locations hold the same direction
        /// id, the match in the last such location is returned.
        /// </summary>
        private JaDirection GetDirectionById(int id)
        {
            JaDirection jaDirection = null;
            foreach (var location in Locations)
            {
                foreach (var direction in location.Directions)
                {
                    if (direction.Id != id) continue;
                    jaDirection = direction;
                    break;
                }
            }
            return jaDirection;
        }

        private JaDirection GetBonusDirectionById(int id)
        {
            JaDirection jaDirection = null;
            if (BonusLocations == null) return jaDirection;
            foreach (var location in BonusLocations)
            {
                foreach (var direction in location.Directions)
                {
                    if (direction.Id != id) continue;
                    jaDirection = direction;
                    break;
                }
            }
            return jaDirection;
        }

        public void SetUsingNow()
        {
            GuideData.SetUsingNow();
        }

        public DateTime GetLastUse()
        {
            return GuideData.LastUse;
        }

        /// <summary>
        /// Returns 0 when the stored GuideSchemaVersion equals currentSchemaVersion, and -1 when it
        /// differs, when the database cannot be opened or when the Guide table has no row.
        /// </summary>
        public static int CheckSchemaVersion(string guidePath, int currentSchemaVersion)
        {
            var columnStat = -1;
            var databasePath = Path.Combine(guidePath, "Guide.sqlite");
            var database = GuideRepository.ForDb(databasePath);
            if (database != null)
            {
                var guide = GetGuideOnly(database, guidePath);
                if (guide != null && currentSchemaVersion == guide.GuideSchemaVersion)
                    columnStat = 0;
            }

            return columnStat;
        }

        /// <summary>
        /// Removes this guide's rows from the internal database; media rows are matched by a
        /// "&lt;guideId&gt;-" prefix, so guide 5 matches MediaId "5-12" but not "51-3".
        /// </summary>
        public static void DeleteCounters(int guideId)
        {
            var database = new GuideDatabase(InternalDataSingleton.GetInternalDbPath());

            var sqlStatement = "DELETE FROM GuideData WHERE GuideId='" + guideId + "'";
            SqliteTools.ExecuteSql(database, sqlStatement);
            sqlStatement = "DELETE FROM MediasData WHERE MediaId LIKE '" + guideId + "-%'";
            SqliteTools.ExecuteSql(database, sqlStatement);
            database.Close();
        }

        /// <summary>
        /// As in GetDirectionById, the break ends only the inner loop, so the last tour holding a
        /// match wins; Tours must already be built by Prepare.
        /// </summary>
        public static JaTourLocation GetTourLocationById(Guide guide, int tourLocationId)
        {
            JaTourLocation tourLocationResult = null;
            foreach (var tour in guide.Tours)
            {
                foreach (var tourLocation in tour.TourLocations)
                {
                    if (tourLocation.Id == tourLocationId)
                    {
                        tourLocationResult = tourLocation;
                        break;
                    }
                }
            }

            return tourLocationResult;
        }
    }



    /// <summary>
    /// Carries the trial counter value to CounterChanged listeners.
    /// </summary>
    public class CounterEventArgs : EventArgs
    {
        public CounterEventArgs(int counter)
        {
            Counter = counter;
        }

        public int Counter { get; set; }
    }
}
