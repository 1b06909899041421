/*
 * Keeps one persisted record per guide in the internal SQLite database, holding usage time,
 * downloaded-file counts, offline-map state and selected tours, with a static cache keyed by guide
 * id. GetGuideData fills the cache from the table on first use and creates and queues a new record
 * for any guide not yet known. The static helpers (Save, SetFileCount, IsDownloaded,
 * DownloadMapIfExists) all fetch the record through GetGuideData or the guide, change fields and
 * persist through SaveRequest. IsDownloaded rebuilds the counts from the files on disk, and both
 * map helpers set IsOfflineMap from remote checks of the guide's map.zip.
 */
using WelriRia;
using WelriRia.Utils;
using WelriRia.Utils.Android;
using MapView.Data.Repository.Models;
using MapView.Utils;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;


namespace MapView.Data.Repository.InternalDataModels
{
    // each time user selects a guide, load it from here

    // guide id and date time last opened with internal data
    [Table("GuideData")]
    public class GuideData : ISavable
    {
        // holds the guides
        private static readonly ConcurrentDictionary<int, GuideData> Data = new ConcurrentDictionary<int, GuideData>();

        /// <summary>
        /// Shared backing list for the JSON column SelectedTourIds and the in-memory
        /// SelectedToursList, so both always show the same tour ids; it may be null until
        /// SelectedToursList is first read.
        /// </summary>
        private List<int> _selectedTourIdList;

        [PrimaryKey, AutoIncrement, Column("ID")]
        public int ID { get; set; }

        /// <summary>
        /// Unique keeps one row per guide; the static cache is keyed by this value, not by the
        /// auto-increment ID.
        /// </summary>
        [Unique, Column("GuideId")]
        public int GuideId { get; set; }

        [Column("UsageCounter")]
        public int UsageCounter { get; set; }

        [Column("LastUse")]
        public DateTime LastUse { get; set; }

        /// <summary>
        /// Stored as a Unix-time long; LastOpenedDateTime converts it both ways through
        /// FromUnixTime and ToUnixTime.
        /// </summary>
        [Column("LastOpened")]
        public long LastOpened { get; set; }

        [Ignore]
        public DateTime LastOpenedDateTime
        {
            get => LastOpened.FromUnixTime();
            set => LastOpened = value.ToUnixTime();
        }

        /// <summary>
        /// Not persisted, so rows read from the table have no path until GetGuideData creates the
        /// record or Save(GuideInfo) assigns one.
        /// </summary>
        [Ignore]
        public string GuidePath { get; set; }

        [Column("GuideZipCount")]
        public int GuideZipCount { get; set; }

        [Column("AudioZipCount")]
        public int AudioZipCount { get; set; }

        [Column("MapZipCount")]
        public int MapZipCount { get; set; }

        [Column("IsOfflineMap")]
        public IsOfflineMap IsOfflineMap { get; set; }

        [Column("MyTourLocations")]
        public string MyTourLocations { get; set; }

        [Column("CurrentTourId")]
        public int CurrentTourId { get; set; }

        [Column("SelectedTours")]
        public string SelectedTourIds
        {
            // If the list was never set, Json.NET writes "null"; reading that back gives a null
            // list, which the SelectedToursList getter then replaces with an empty one.
            get => JsonConvert.SerializeObject(_selectedTourIdList);

            set
            {
                var json = value;
                // An empty or malformed JSON value gives an empty list instead of an exception, so
                // a bad column value doesn't stop the row from loading.
                if (!string.IsNullOrEmpty(json))
                {
                    try
                    {
                        SelectedToursList = JsonConvert.DeserializeObject<List<int>>(json);
                    }
                    catch
                    {
                        SelectedToursList = new List<int>();
                    }
                }
                else
                {
                    SelectedToursList = new List<int>();
                }
            }
        }

        [Ignore]
        public List<int> SelectedToursList
        {
            get => _selectedTourIdList ?? (_selectedTourIdList = new List<int>());
            set => _selectedTourIdList = value;
        }

        public void Save()
        {
            // sqlite-net sets the AutoIncrement ID on Insert, so after the first save later calls
            // take the Update branch.
            if (ID > 0)
            {
                InternalDataSingleton.InternalDataBase.Update(this);
            }
            else
            {
                InternalDataSingleton.InternalDataBase.Insert(this);
            }
        }

        public static GuideData GetGuideData(int id)
        {
            // The whole table is read only while the cache is empty; after that, records enter the
            // cache only through the creation branch below.
            if (Data.Count == 0)
            {
                var list = InternalDataSingleton.InternalDataBase.Table<GuideData>();
                foreach (var data in list)
                {
                    Data[data.GuideId] = data;
                }
            }

            // An unknown guide gets a new record with ID 0, LastUse set to now and a computed
            // path; it is queued for saving and cached, so this call does not return null for it.
            if (!Data.ContainsKey(id))
            {
                var data = new GuideData
                {
                    GuideId = id,
                    LastUse = DateTime.Now,
                    GuidePath = Utils.GuidePath.CreateFullPath(id)
                };
                // ReSharper disable once RedundantLogicalConditionalExpressionOperand
                if (AppWideCode.InternalMode)
                {
                    LogCat.L("create GuideData GuideId " + data.GuideId + " LastUse " + data.LastUse);
                }

                data.SaveRequest();
                Data[id] = data;
            }

            return Data.ContainsKey(id) ? Data[id] : null;
        }

        public void SetUsingNow()
        {
            LastUse = DateTime.Now;
            SaveRequest();
            // ReSharper disable once RedundantLogicalConditionalExpressionOperand
            if (AppWideCode.InternalMode)
            {
                LogCat.L("GuideData.SetUsingNow GuideId " + GuideId + " LastUse " + LastUse);
            }
        }

        public static void Save(GuideInfo guideInfo)
        {
            if (guideInfo == null)
            {
                return;
            }

            // Creates the record if needed, replaces the computed path with the one from
            // guideInfo, then stamps LastUse and persists it.
            var guideData = GetGuideData(guideInfo.GuideId);
            guideData.GuidePath = guideInfo.GuideFullPath;
            guideData.SetUsingNow();
        }

        public static void SetFileCount(DownloadAmazonFile download, int zipCount)
        {
            var guideData = GetGuideData(download.GuideId);
            guideData.SetCount(download.GuideFileType, zipCount);
        }

        /// <summary>
        /// A file type not listed in the switch changes no count but still triggers a save.
        /// </summary>
        private void SetCount(GuideFileType fileType, int zipCount)
        {
            switch (fileType)
            {
                case GuideFileType.Audio:
                    AudioZipCount = zipCount;
                    break;
                case GuideFileType.Guide:
                    GuideZipCount = zipCount;
                    break;
                case GuideFileType.Map:
                    MapZipCount = zipCount;
                    break;
            }
            SaveRequest();
        }

        public static bool IsDownloaded(int guideId)
        {
            var guideFolder = Utils.GuidePath.CreateFullPath(guideId);
            var guide = Models.Guide.GetGuideOnly(guideFolder);
            return guide != null && IsDownloaded(guide);
        }

        public static bool IsDownloaded(Models.Guide guide)
        {
            // Assumes guide.GuideData is already set; the counts below are written to that object.
            var guideData = guide.GuideData;
            var existingGuidePath = Utils.GuidePath.CreateFullPath(guide.Id);

            if (!Directory.Exists(existingGuidePath))
            {
                return false;
            }

            // Counts are rebuilt from disk on every call and overwrite stored values; for example
            // one .mp3 plus guide_main.png gives AudioZipCount 2.
            guideData.AudioZipCount = Directory.GetFiles(existingGuidePath, "*.aac").Length
                + Directory.GetFiles(existingGuidePath, "*.mp3").Length
                + Directory.GetFiles(existingGuidePath, "guide_main.png").Length;
            // Each pattern names a single file, so this reaches 2 only when both Guide.sqlite and
            // cover.jpg exist.
            guideData.GuideZipCount = Directory.GetFiles(existingGuidePath, "Guide.sqlite").Length
                + Directory.GetFiles(existingGuidePath, "cover.jpg").Length;

            // Either count below 2 means not downloaded, but the recounted values are still saved.
            if (guideData.AudioZipCount < 2 || guideData.GuideZipCount < 2)
            {
                guideData.SaveRequest();
                return false;
            }

            // The offline map counts as present only when map.mbtiles exists and is non-empty.
            if (IsMapMbtilesReal(existingGuidePath))
            {
                guideData.MapZipCount = 1;
                guideData.IsOfflineMap = IsOfflineMap.Downloaded;
                LogCat.L("GuideData.IsDownloaded IsOfflineMap=" + guideData.IsOfflineMap + " guideId " + guide.Id);
            }
            else
            {
                guideData.MapZipCount = 0;
                // Only an Unknown state starts a server check; on success the state becomes
                // NotDownloaded, and with no failure callback it stays Unknown on error. The check
                // is asynchronous, so this method returns true before it completes.
                if (guideData.IsOfflineMap == IsOfflineMap.Unknown)
                {
                    JaApp.AppInstance.DataService.CheckUrlAsync(JaApp.AppInstance.DataService.GetDownloadHost(guideData.GuideId) + "map.zip",
                        () =>
                        {
                            guideData.IsOfflineMap = IsOfflineMap.NotDownloaded;
                            guideData.SaveRequest();
                        }, null);
                }
            }
            guideData.SaveRequest();
            return true;
        }

        public static bool IsMapMbtilesReal()
        {
            return IsMapMbtilesReal(StateData.GetGuidePath());
        }

        /// <summary>
        /// A null path, a missing file or a zero-byte file all return false.
        /// </summary>
        private static bool IsMapMbtilesReal(string guidePath)
        {
            if (guidePath == null)
            {
                return false;
            }

            var path = Path.Combine(guidePath, "map.mbtiles");
            if (!File.Exists(path))
            {
                return false;
            }

            var mapInfo = new FileInfo(path);
            return mapInfo.Length > 0;
        }

        /// <summary>
        /// Every save from this class goes through InternalDataSingleton.Save rather than calling
        /// the instance Save directly.
        /// </summary>
        public void SaveRequest()
        {
            InternalDataSingleton.Save(this);
        }

        public static void DownloadMapIfExists(GuideInfo guideInfo)
        {
            var path = $"{JaApp.AppInstance.DataService.GetDownloadHost(guideInfo.GuideId)}map.zip";
            JaApp.AppInstance.DataService.CheckUrlAsync(path,
                () =>
                {
                    // If map.zip exists, the map download starts and the state is NotDownloaded
                    // until IsDownloaded later finds a real map.mbtiles.
                    DownloadAmazonFile.DownloadFile(guideInfo.GuideId, GuideFileType.Map);
                    var guideData = GetGuideData(guideInfo.GuideId);
                    guideData.IsOfflineMap = IsOfflineMap.NotDownloaded;
                    guideData.SaveRequest();
                    LogCat.L("GuideData.DownloadMapIfExists IsOfflineMap " + guideData.IsOfflineMap + " guideId " + guideInfo.GuideId);
                },
                  error =>
                  {
                      // If map.zip cannot be reached, the guide is marked NotExists and its
                      // temporary download path is removed.
                      var guideData = GetGuideData(guideInfo.GuideId);
                      guideData.IsOfflineMap = IsOfflineMap.NotExists;
                      guideData.SaveRequest();
                      // ReSharper disable once RedundantLogicalConditionalExpressionOperand
                      if (AppWideCode.InternalMode)
                      {
                          LogCat.L("GuideData.DownloadMapIfExists IsOfflineMap " + guideData.IsOfflineMap + " guideId " + guideInfo.GuideId + " map file not found ");

                      }

                      DownloadAmazonFile.DeleteTempPath(guideInfo.GuideId);
                  });
        }
    }
}
