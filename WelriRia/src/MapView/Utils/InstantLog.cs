using MapView.Utils;
using System;
using System.IO;

using Android.OS;

namespace MapView.Utils
{
    /// <summary>
    /// A helper class that logs messages into app sandbox folder.
    /// For some reason, log was not being updated all the time, especisally when app crashed.
    /// </summary>
    class InstantLog
    {
        /// <summary>
        /// Files go to the public Downloads folder, resolved once when the class is first used.
        /// </summary>
        static string _folderName = (Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads)).AbsolutePath;
        static object _locObject = new object();
        /// <summary>
        /// Does nothing unless DoInstantLog is set. Each call appends straight to the file, so the
        /// line is on disk when the call returns.
        /// </summary>
        public static void Log(string logFileName, string text, bool flushImmediately = false)
        {
            if (AppWideCode.DoInstantLog)
            {
                // All files of one run share the app start time as a name prefix.
                logFileName = AppWideCode.AppStartTime.ToString("MM-dd-yyyy-HH-mm-ss") + "-" + logFileName;
                string fullName = Path.Combine(_folderName, logFileName);
                string lineText = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-");
                lock (_locObject)
                {
                    File.AppendAllText(fullName, lineText + "->" + text + System.Environment.NewLine);
                }
            }
        }
    }
}
