using System;
using MapView.Data.Repository.InternalDataModels;

namespace MapView.Utils
{
    /// <summary>
    /// Logs a line of a log category to the Android log and, in internal mode, to the LogData table.
    /// LogData rows are saved by SaveDelayed, FlushAll writes them now.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// A null message goes to the Android log as an empty string. flushImmediately only matters
        /// in internal mode, where it also saves all pending LogData rows.
        /// </summary>
        public static void Log(Lg logPart, string message, bool flushImmediately = false)
        {
            Android.Util.Log.Debug(logPart.ToString(), message ?? string.Empty);

            if (AppWideCode.InternalMode)
            {
                LogData.Log(logPart, message);
                if (flushImmediately)
                {
                    FlushAll();
                }
            }
        }

        public static void LogExceptions(Lg logPart, Exception ex, bool flushImmediately = false)
        {
            Log(logPart, Toys.GetExeption(ex), flushImmediately);
        }

        public static void FlushAll()
        {
            SaveDelayed.Flush();
        }
    }
}
