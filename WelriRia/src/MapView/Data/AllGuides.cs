/*
 * Lists the locations of other guides and keeps a local copy of the combined all-guides set up to
 * date; the set is stored as guide id 0. GetNeighbourLocations loads the guide from the guide-0
 * folder and drops the locations that belong to the caller's guide.
 * CheckAllGuideVersionAndDownloadAsync reads the server settings and compares the version number
 * there with the one stored on the device. It starts a download of the set only when the server's
 * number is higher, and then tags that download entry with the server number.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using MapView.Data.Repository.InternalDataModels;
using MapView.Data.Repository.Models;
using MapView.ParseRest;
using MapView.Utils;

namespace MapView.Data
{
    // the set of all guides' locations (guide id 0, all.sqlite), shown as neighbours of the open guide
    public static class AllGuides
    {
        private const string ALL_FOLDER_NAME = "all";
        private const string SETTINGS_ALL_GUIDES_VERSION = "AllGuidesVersion";

        public static string GetAllFolderName()
        {
            return ALL_FOLDER_NAME;
        }

        public static string AllGuideFolder => GuidePath.CreateFullPath(0);

        // where the all-guides set was kept before guides moved to the guides folder
        public static string OldAllGuidesFolder => Path.Combine(GuidePath.GetFolderFromType(FolderType.LibraryCaches), ALL_FOLDER_NAME);

        /// <summary>
        /// Returns an empty list rather than null when the set is not on the device or has no
        /// locations.
        /// </summary>
        public static List<JaLocation> GetNeighbourLocations(int guideId)
        {
            Guide allGuide = Guide.GetGuide(AllGuideFolder);
            if (allGuide == null || allGuide.Locations == null)
            {
                return new List<JaLocation>();
            }

            return allGuide.Locations.Where(location => location.GuideId != guideId).ToList();
        }

        public static async Task CheckAllGuideVersionAndDownloadAsync(Activity activity)
        {
            // Returns early when settings should not be fetched, or when a transfer of the set is
            // already registered, so one check never starts a second download.
            if (!StateData.ShouldGetSettingsFromParse() || DownloadAmazonFile.IsDownloading(0, GuideFileType.AllGuides))
            {
                return;
            }

            var settings = await SettingsFromParseJson.GetSettingsFromParseAsync();
            var versionSetting = settings.FirstOrDefault(setting => setting.key == SETTINGS_ALL_GUIDES_VERSION);

            int internetVersion;
            // A missing setting or a value that is not an integer ends the check without
            // downloading.
            if (versionSetting == null || !int.TryParse(versionSetting.value, out internetVersion))
            {
                return;
            }

            int localVersion;
            // An unreadable or empty local value leaves localVersion at 0. For example, server "5"
            // against an empty local value gives 5 > 0, so the set is downloaded.
            int.TryParse(StateData.ReadAllGuideVersionFromDb(), out localVersion);

            if (AppWideCode.InternalMode)
            {
                Logger.Log(Lg.Downloading, "AllGuides version on server " + internetVersion + " on device " + localVersion);
            }

            if (internetVersion > localVersion)
            {
                DownloadAmazonFile.DownloadFile(0, GuideFileType.AllGuides);
                // DownloadFile registers the entry before it returns, so this lookup finds it,
                // whether it was just started or was already running.
                var download = DownloadAmazonFile.GetDownload(0, GuideFileType.AllGuides);
                if (download != null)
                {
                    // Stores the server number on the transfer entry so it travels with that
                    // download.
                    download.InternetVersionAllGuides = internetVersion;
                }
            }
        }
    }
}
