/*
 * Builds the list of guides shown for browsing. Guides still downloading come first, then
 * downloaded guides found on disk, then two marker entries for the find and manage-purchases
 * buttons. Each entry pairs a folder path (or a marker string) with a last-use time and a guide
 * id, and each group is sorted newest first on that time. GetGuidesData rescans disk and download
 * state on every call, and the lookup by id and the schema check both build on it. The schema
 * check deletes folders only after the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Android.Content;
using WelriRia.Utils.Android;
using MapView.Data.Repository.Models;
using MapView.Data.Repository.InternalDataModels;
using MapView.Utils;

namespace MapView.Data
{
    public class BrowseGuide
    {
        private readonly string _guideFolder;
        /// <summary>
        /// Last-use time that sorts entries within each group; the merge helper below overwrites it
        /// in place.
        /// </summary>
        public DateTime last;
        public int GuideId { get; private set; }

        /// <summary>
        /// Marker values stored in GuideFolder for the two button entries appended after all real
        /// guides; they carry id 0 and DateTime.MinValue rather than a folder and data.
        /// </summary>
        public static string FIND_BUTTON = "FindButton";
        public static string MANAGE_PURCHASES_BUTTON = "ManagePurchasesButton";
        public BrowseGuide(string guideFolder, DateTime dt, int guideId)
        {
            _guideFolder = guideFolder;
            last = dt;
            GuideId = guideId;
        }

        public string GuideFolder => _guideFolder;

        /// <summary>
        /// Scans only the immediate subfolders; a subfolder becomes an entry only when a guide
        /// loads from it and its data reports it downloaded.
        /// </summary>
        private static IEnumerable<BrowseGuide> GetGuidesFromFolder(string guidesFolderPath)
        {
            DirectoryInfo guideFolder = new DirectoryInfo(guidesFolderPath);
            DirectoryInfo[] guideDirs = guideFolder.GetDirectories();
            var folderGuides = new List<BrowseGuide>();
            foreach (DirectoryInfo guidesDir in guideDirs)
            {
                Guide folderGuide = Guide.GetGuideOnly(guidesDir.FullName);
                if (folderGuide != null && GuideData.IsDownloaded(folderGuide))
                    folderGuides.Add(new BrowseGuide(guidesDir.FullName, folderGuide.GuideData.LastUse, folderGuide.Id));
            }
            return folderGuides;
        }
        /// <summary>
        /// Example: with guide 7 downloading and guides 3 and 5 on disk, 5 used more recently, the
        /// result is 7, 5, 3, the find marker, then the manage-purchases marker; a downloading
        /// guide that already has a folder is listed once, in the downloading group.
        /// </summary>
        public static List<BrowseGuide> GetGuidesData()
        {
            var guides = new List<BrowseGuide>();
            var downloading = DownloadAmazonFile.GetProgressDownloads();
            var browsableGuides = GetGuidesData(downloading);
            var availableFolders = GuidePath.GetAllGuideFolders();
            foreach (var folder in availableFolders)
            {
                guides.AddRange(GetGuidesFromFolder(folder));
            }

            var completedGuides = GetCompleted(downloading, guides);
            browsableGuides.AddRange(completedGuides);
            browsableGuides.Add(new BrowseGuide(FIND_BUTTON, DateTime.MinValue, 0));
            browsableGuides.Add(new BrowseGuide(MANAGE_PURCHASES_BUTTON, DateTime.MinValue, 0));

            return browsableGuides;



        }

        private static IEnumerable<BrowseGuide> GetCompleted(Dictionary<int, DownloadAmazonFile> downloadings, IEnumerable<BrowseGuide> folderGuides)
        {


            return folderGuides.Where(folderGuide => !downloadings.Keys.Contains(folderGuide.GuideId))
                .OrderByDescending(e => e.last)
                .ToList();


        }



        /// <summary>
        /// One entry per active download, taking the folder path and last use from the stored guide
        /// data for that id.
        /// </summary>
        private static List<BrowseGuide> GetGuidesData(Dictionary<int, DownloadAmazonFile> downloads)
        {


            List<BrowseGuide> browseGuides = downloads.Values.Select(
                    downloadAmazonFile => new { downloadAmazonFile, guideData = GuideData.GetGuideData(downloadAmazonFile.GuideId) })
                .Select(a => new BrowseGuide(a.guideData.GuidePath, a.guideData.LastUse, a.downloadAmazonFile.GuideId)).ToList();
            return browseGuides.OrderByDescending(e => e.last).ToList();
        }

        /// <summary>
        /// Returns the first entry whose folder loads as a guide with the requested id, matching on
        /// the loaded guide's id rather than the entry's GuideId, or null when none does.
        /// </summary>
        public static BrowseGuide GetBrowseGuideFromId(int id)
        {
            BrowseGuide returnGuide = null;
            var guides = GetGuidesData();
            foreach (var guide in guides)
            {
                var mapGuide = Guide.GetGuideOnly(guide.GuideFolder);
                if (mapGuide != null && mapGuide.Id == id)
                {
                    returnGuide = guide;
                    break;
                }
            }
            return returnGuide;
        }

        /// <summary>
        /// For each download keyed by folder path, an existing entry with the same guide id only
        /// has its last-use time updated in the passed list; otherwise a new entry is created. Only
        /// the new entries are returned.
        /// </summary>
        private static List<BrowseGuide> GetGuidesData(Dictionary<string, GuideInfo> downloads, List<BrowseGuide> guides)
        {
            var newData = new List<BrowseGuide>();
            foreach (var dloadedGuide in downloads.Keys)
            {
                bool newGuide = true;
                var guideData = GuideData.GetGuideData(downloads[dloadedGuide].GuideId);
                BrowseGuide browseGuide;
                foreach (BrowseGuide guide in guides)
                {
                    if (downloads[dloadedGuide].GuideId == guide.GuideId)
                    {
                        guide.last = guideData.LastUse;
                        newGuide = false;
                        break;
                    }
                }
                if (newGuide)
                {
                    browseGuide = new BrowseGuide(dloadedGuide, guideData.LastUse, downloads[dloadedGuide].GuideId);
                    newData.Add(browseGuide);
                }
            }
            return newData;
        }

        /// <summary>
        /// Flags guides whose folder exists, that are not mid-download and whose schema check
        /// returns non-zero, packing each as "id,folder" so the confirmation callback can recover
        /// both.
        /// </summary>
        public static void CheckSchemaAndDeleteGuides(Context context)
        {
            var guides = GetGuidesData();
            var toDelete = new List<string>();
            foreach (BrowseGuide guide in guides)
            {
                    //if schema is higher than APP WIDE SCHEMA VERSION/or lesser than the application remove it.
                
                if (Directory.Exists(guide.GuideFolder) && GuideInfo.IsDownloading(guide.GuideFolder) == false
                    && Guide.CheckSchemaVersion(guide.GuideFolder, AppWideCode.GuideSchemaVersion) != 0)
                {
                    toDelete.Add(guide.GuideId + "," + guide.GuideFolder);
                }
            }
            if (toDelete.Count > 0)
                MessageService.ShowMessage(context, "Guide Update", "You have guides on this phone that need to be updated. The out of date guides will be deleted. Please download them again."
                    , MessageBoxButton.OK, () =>
                    {
                        if (toDelete != null)
                        {
                            foreach (var delete in toDelete)
                            {
                                var parts = delete.Split(',');
                                // Checked again because the folder may be gone by the time the
                                // user confirms; the guide's counters are cleared before its
                                // folder is deleted recursively.
                                if (Directory.Exists(parts[1]))
                                {

                                    Guide.DeleteCounters(int.Parse(parts[0]));

                                    Directory.Delete(parts[1], true);

                                }
                            }
                        }
                    });
        }
    }
}
