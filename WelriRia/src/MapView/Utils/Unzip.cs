/*
 * Extracts guide zip archives into guide folders with ZipHandler. UnzipGuides processes every .zip
 * in a folder, each into a freshly emptied subfolder named after the archive. UnzipGuide processes
 * one download, records its file count, stops on cancellation and cleans up afterwards. Both send
 * every entry through GetEntryPath, which skips entries that would land outside the target folder.
 * Both delete the zip only after all entries are extracted, while errors are logged and leave the
 * zip in place.
 */
using System;
using System.IO;
using System.Linq;
using MapView.Data;
using MapView.Data.Repository.Models;
using ZipTest;

namespace MapView.Utils
{
    public class Unzip
    {
        public static void UnzipGuides(string sourceFolder, string targetFolder)
        {
            var d = new DirectoryInfo(sourceFolder);
            foreach (FileInfo fi in d.GetFiles("*.zip"))
            {
                string folder = Path.Combine(targetFolder, Path.GetFileNameWithoutExtension(fi.Name));
                // Earlier extractions are removed first, so files no longer in the archive do not
                // linger beside the new ones.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }

                Directory.CreateDirectory(folder);

                ZipHandler zp = null;
                try
                {
                    zp = ZipHandler.Open(fi.FullName, FileAccess.ReadWrite);

                    var dir = zp.ReadCentralDir();

                    foreach (ZipHandler.ZipFileEntry entry in dir)
                    {
                        string entryPath = GetEntryPath(folder, entry.FilenameInZip);
                        if (entryPath == null)
                        {
                            Logging.LogText("zip entry outside of target folder skipped " + entry.FilenameInZip);
                            continue;
                        }
                        zp.ExtractFile(entry, entryPath);
                    }

                    // The archive is closed before it is deleted, so it is no longer held open. On
                    // an exception the zip stays and the loop moves on to the next archive.
                    zp.Close();
                    
                    fi.Delete();
                }
                catch (Exception ex)
                {
                    zp?.Close();
                    Logging.LogText(ex);
                }
            }
        }

        /// <summary>
        /// Returns the combined path when its full form lies inside folder, and null otherwise. The
        /// added trailing separator stops a sibling with the same prefix from passing: for folder
        /// /d/g, the entry "../g2/x" resolves to /d/g2/x, which does not start with /d/g/.
        /// </summary>
        private static string GetEntryPath(string folder, string entryName)
        {
            string basePath = Path.GetFullPath(folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string combined = Path.Combine(folder, entryName);
            string fullPath = Path.GetFullPath(combined);
            return fullPath.StartsWith(basePath, StringComparison.Ordinal) ? combined : null;
        }

        public static void UnzipGuidesToDocsFolder()
        {
            // Source and target are the same folder, so each guide folder is created beside its
            // zip.
            string dir = GuidePath.GetDocsPath();

            UnzipGuides(dir, dir);
        }

        public static void UnzipGuide(DownloadAmazonFile download)
        {
            string zipPath = Path.Combine(download.TempDownloadPath, download.GetFilename());
            string folder = download.GuideFullPath;
            if (!File.Exists(zipPath))
            {
                Logging.LogText("zip file doesn't exists " + zipPath);
                return;
            }

            // Unlike UnzipGuides, an existing folder is kept and files are extracted over it.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            ZipHandler zp = null;
            try
            {
                zp = ZipHandler.Open(zipPath, FileAccess.ReadWrite);

                System.Collections.Generic.List<ZipHandler.ZipFileEntry> dir = zp.ReadCentralDir();

                //get file count
                var fileCount = dir.Count(entry => !entry.FilenameInZip.Contains("/"));
                // Only entries without '/' are counted, meaning those at the archive's top level.
                // For a.mp3, img/b.png and c.json the count is 2.
                MapView.Data.Repository.InternalDataModels.GuideData.SetFileCount(download, fileCount);

                foreach (ZipHandler.ZipFileEntry entry in dir)
                {
                    // Cancellation is checked before each entry, so it takes effect after the
                    // entry being extracted finishes.
                    if (download.Cancelling)
                    {
                        break;
                    }

                    string entryPath = GetEntryPath(folder, entry.FilenameInZip);
                    if (entryPath == null)
                    {
                        Logging.LogText("zip entry outside of target folder skipped " + entry.FilenameInZip);
                        continue;
                    }

                    zp.ExtractFile(entry, entryPath);
                }

                zp.Close();
                
                // cancelled: the guide is incomplete, so its zip is not deleted here and no success is logged
                if (download.Cancelling)
                {
                    return;
                }

                File.Delete(zipPath);

                // After a full extraction, a map download also removes its temporary folder. An
                // all-guides download resets that guide's counters and removes the old all-guides
                // folder.
                if (download.GuideFileType == MapView.Data.Repository.InternalDataModels.GuideFileType.Map)
                {
                    DownloadAmazonFile.DeleteTempPath(download.GuideId);
                }
                if (download.GuideFileType == MapView.Data.Repository.InternalDataModels.GuideFileType.AllGuides)
                {
                    Guide guide = Guide.GetGuide(AllGuides.AllGuideFolder);
                    guide.ClearCounters();
                    
                    if (Directory.Exists(AllGuides.OldAllGuidesFolder))
                    {
                        Directory.Delete(AllGuides.OldAllGuidesFolder, true);
                    }
                }

                Logger.Log(Lg.Downloading, "file unzipped successful " + zipPath, false);
            }
            catch (Exception ex)
            {
                zp?.Close();
                Logging.LogText(ex);
            }
        }
    }
}
