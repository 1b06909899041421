/*
 * Decides whether a guide's offline map file is usable. It must exist, must not be mid-download
 * and must be non-empty. The guideId overload resolves the guide folder through GuidePath.
 */
using System.IO;
using MapView.Data;
using MapView.Utils;

namespace WelriRia.Utils
{
    static class MapboxToolsAndroid
    {
        public static bool IsMapMbtilesReal(int guideId)
        {
            return IsMapMbtilesReal(GuidePath.CreateFullPath(guideId), guideId);
        }
        public static bool IsMapMbtilesReal(string guidePath, int guideId)
        {
            if (guidePath == null)
            {
                return false;
            }
            var filePath = Path.Combine(guidePath, "map.mbtiles");
            // A file still being downloaded as the Map type is rejected even though it exists.
            if (!File.Exists(filePath) || DownloadAmazonFile.IsDownloading(guideId, MapView.Data.Repository.InternalDataModels.GuideFileType.Map))
            {
                return false;
            }
            var info = new FileInfo(filePath);
            // An existing but zero-length file is not counted as a real map.
            return info.Length > 0;
        }
    }
}
