using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using WelriRia.Utils.Android;

namespace MapView.Utils
{
    public class GuidePath
    {
        /// <summary>
        /// Key and guide file and folder names. Changing any of these orphans files written by
        /// earlier runs.
        /// </summary>
        public const string WELRIRIA_FOLDER = "WelriRia";
        public const string EXTENDED_KEY_FOLDER = "or";
        public const string EXTENDED_KEY_FILE = "or";
        public const string RESTORED_FILE = "rst";
        public const string KEY_SOURCE_FILE = "src";
        public const string UNIQUE_ID_FILE = "id";

        protected static string DocsPath { get; set; }

        /// <summary>
        /// Creates full path and file name for the spacific guide, defined by guideId. 
        /// This is a path to a file that stores guides. The file that is read/downloaded 
        /// from the server or created here.
        /// </summary>
        /// <param name="guideId"></param>
        public static string CreateFullPath(int guideId)
        {
            string fileName = "";

            // A nonzero id maps to "g" plus the id, e.g. 42 gives "g42" inside the guides folder.
            // Zero selects the all-guides name instead.
            if (guideId != 0)
            {
                fileName = Path.Combine(GetGuidesFolder(), "g" + guideId.ToString());
            }
            else
            {
                fileName = Path.Combine(GetGuidesFolder(), MapView.Data.AllGuides.GetAllFolderName() );
            }
            return fileName;
        }

        /// <summary>
        /// Get Documents folder. This folder is a valid location where data files can be stored.
        /// </summary>
        /// <returns></returns>
        public static string GetDocsPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Get parent folder of the Documents folder.
        /// </summary>
        /// <returns></returns>
        private static string GetApplicationRoot()
        {
            // Library, Caches and tmp below are all built relative to this parent of the Personal
            // folder.
            return Directory.GetParent(GetDocsPath()).FullName;
        }

        /// <summary>
        /// Get path to a folder of specific type, e.g. Documents or Caches.
        /// </summary>
        /// <param name="folderType"></param>
        /// <returns></returns>
        public static string GetFolderFromType(FolderType folderType)
        {
            string folder;
            // Every case except GuidesFolder and default creates its folder when missing, so
            // callers get a directory that exists. The default case returns the Documents path
            // without creating anything.
            switch (folderType)
            {
                case FolderType.Library:
                    folder = Path.Combine(GetApplicationRoot(), "Library");
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    return folder;
                case FolderType.LibraryCaches:
                    folder = Path.Combine(GetApplicationRoot(), "Library", "Caches");
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    return folder;
                case FolderType.AppSupport:
                    folder = Path.Combine(GetApplicationRoot(), "Library", "Application Support");
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    return folder;
                case FolderType.Tmp:
                    folder = Path.Combine(GetApplicationRoot(), "tmp");
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    return folder;
                case FolderType.GuidesFolder:
                    return GetGuidesFolder();
                case FolderType.AndroidExternalStorage:
                    folder = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, WELRIRIA_FOLDER);
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    return folder;
                default:
                    return GetDocsPath();
            }
        }

        /// <summary>
        /// Get folder that holds guide files.
        /// </summary>
        /// <returns></returns>
        public static string GetGuidesFolder()
        {
            // In internal mode guides live in the WelriRia folder on Android external storage.
            // Otherwise they live in Documents.
            if (AppWideCode.InternalMode)
            {
                return GuidePath.GetFolderFromType(FolderType.AndroidExternalStorage);
            }
            return GetDocsPath();
        }

        /// <summary>
        /// Write extended trial key to a file on user's device.
        /// </summary>
        public static void WriteExtendedTrialKey(string extendedKey)
        {
            // All key, flag and id files share this ApplicationData subfolder, separate from the
            // guides folder.
            string timeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), EXTENDED_KEY_FOLDER);
            if (!Directory.Exists(timeFolder))
            {
                Directory.CreateDirectory(timeFolder);
            }
            // AppendAllText adds no line break. Each key must carry its own newline to come back
            // as a separate line from ReadExtendedKeys.
            File.AppendAllText(Path.Combine(timeFolder, EXTENDED_KEY_FILE), extendedKey);
        }

        /// <summary>
        /// Read lines from a file on user's device.
        /// </summary>
        public static List<string> ReadExtendedKeys()
        {
            string timeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), EXTENDED_KEY_FOLDER);
            string activationKeyFile = Path.Combine(timeFolder, EXTENDED_KEY_FILE);
            if (Directory.Exists(timeFolder) && File.Exists(activationKeyFile))
            {
                return new List<string>(File.ReadAllLines(activationKeyFile));
            }
            return new List<string>();
        }

        /// <summary>
        /// Write HasRestored flag to a file on user's device.
        /// </summary>
        public static void WriteHasRestored()
        {
            string keySourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), EXTENDED_KEY_FOLDER);
            if (!Directory.Exists(keySourceFolder))
            {
                Directory.CreateDirectory(keySourceFolder);
            }
            string keyFile = Path.Combine(keySourceFolder, RESTORED_FILE);
            // The marker text is written at most once, so repeated calls do not grow the file.
            if (File.Exists(keyFile))
            {
                string keyFileContent = File.ReadAllText(keyFile);
                if (!keyFileContent.Contains("HasRestored"))
                {
                    File.AppendAllText(keyFile, "HasRestored");
                }
            }
            else
            {
                File.AppendAllText(keyFile, "HasRestored");
            }
        }

        /// <summary>
        /// Read HasRestored flag from a file on user's device.
        /// </summary>
        public static string ReadHasRestored()
        {
            string hasRestored = "";
            string keySourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), EXTENDED_KEY_FOLDER);
            string keyFile = Path.Combine(keySourceFolder, RESTORED_FILE);
            if (Directory.Exists(keySourceFolder) && File.Exists(keyFile))
            {
                // Returns an empty string, not null, when the flag was never written.
                hasRestored = File.ReadAllText(keyFile);
            }
            return hasRestored;
        }

        /// <summary>
        /// Write key source to a file on user's device.
        /// </summary>
        public static void WriteKeySource(string keySource)
        {
            string keySourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), EXTENDED_KEY_FOLDER);
            if (!Directory.Exists(keySourceFolder))
            {
                Directory.CreateDirectory(keySourceFolder);
            }
            // Unlike the other key files, this one is overwritten on each call, so only the latest
            // source is kept.
            File.WriteAllText(Path.Combine(keySourceFolder, KEY_SOURCE_FILE), keySource);
        }

        /// <summary>
        /// Read key source (first line) from a file on user's device.
        /// </summary>
        public static string ReadKeySource()
        {
            string keySource = null;
            string keySourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), EXTENDED_KEY_FOLDER);
            string ketFile = Path.Combine(keySourceFolder, KEY_SOURCE_FILE);
            if (Directory.Exists(keySourceFolder) && File.Exists(ketFile))
            {
                // Only the first line is returned. The result is null when the folder or file is
                // absent.
                keySource = File.ReadAllLines(ketFile)[0];
            }
            return keySource;
        }

        /// <summary>
        /// Write id to a file on user's device.
        /// </summary>
        public static void WriteUniqueID(string keySource)
        {
            string keySourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), EXTENDED_KEY_FOLDER);
            string uniqueIdFile = Path.Combine(keySourceFolder, UNIQUE_ID_FILE);
            if (!Directory.Exists(keySourceFolder))
            {
                Directory.CreateDirectory(keySourceFolder);
            }
            // Only the first id is ever stored. Later calls leave the existing file untouched,
            // whatever value they pass.
            if (!File.Exists(uniqueIdFile))
            {
                File.AppendAllText(Path.Combine(keySourceFolder, UNIQUE_ID_FILE), keySource);
            }
        }

        /// <summary>
        /// Read id from a file on user's device.
        /// </summary>
        public static string ReadUniqueID()
        {
            string uniqueID = null;
            string keySourceFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), EXTENDED_KEY_FOLDER);
            string uniqueIdFile = Path.Combine(keySourceFolder, UNIQUE_ID_FILE);
            if (Directory.Exists(keySourceFolder) && File.Exists(uniqueIdFile))
            {
                // Returns the whole file text, or null when nothing was written yet.
                uniqueID = File.ReadAllText(uniqueIdFile);
            }
            return uniqueID;
        }

        /// <summary>
        /// Return a list of folders that hold guides.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetAllGuideFolders()
        {
            // There is always exactly one entry, the current guides folder.
            List<string> allGuidesFolder = new List<string>();
            allGuidesFolder.Add(GetGuidesFolder());
            return allGuidesFolder;
        }
    }
}
