/*
 * Collects diagnostic text and writes each line to the Android debug log at once. In internal mode
 * it also keeps timestamped copies in a shared buffer under a lock, and Flush appends them to one
 * file per app run. Every LogText overload ends in the three-argument form. When the line limit is
 * reached, that form calls Flush from inside its own lock, which works because C# locks can be
 * re-entered by the same thread.
 */
using System;
using System.IO;
using System.Text;
using Android.Util;

namespace MapView.Utils
{
    /// <summary>
    /// Diagnostic text log. Lines go to the Android log and, in internal mode, to Log-[app start time].txt
    /// in the Docs folder. File lines are buffered, Flush writes them.
    /// </summary>
    public static class Logging
    {
        const string TAG = "Logging";
        /// <summary>
        /// After this many buffered lines, LogText flushes on its own, so no more than 100 lines
        /// wait for an explicit Flush.
        /// </summary>
        const int MAX_BUFFERED_LINES = 100;

        /// <summary>
        /// Guards Buffer and _bufferedLines together, because LogText and Flush both read and reset
        /// them.
        /// </summary>
        static readonly object LockObj = new object();
        static readonly StringBuilder Buffer = new StringBuilder();
        static int _bufferedLines;

        public static void LogText(string text)
        {
            LogText(text, true, true);
        }

        public static void LogText(Exception ex)
        {
            LogText(Toys.GetExeption(ex));
        }

        public static void LogText(string text, bool logToConsole, bool logToFile)
        {
            if (logToConsole)
            {
                Log.Debug(TAG, text ?? string.Empty);
            }

            if (logToFile && AppWideCode.InternalMode)
            {
                lock (LockObj)
                {
                    Buffer.Append(DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss.fff")).Append(" ").Append(text).Append(Toys.NewLine);
                    _bufferedLines++;
                    if (_bufferedLines >= MAX_BUFFERED_LINES)
                    {
                        Flush();
                    }
                }
            }
        }

        public static void LogStacktrace(string text)
        {
            LogText(text + Toys.NewLine + GetStack());
        }

        public static string GetStack()
        {
            return System.Environment.StackTrace;
        }

        public static void Flush()
        {
            lock (LockObj)
            {
                if (Buffer.Length == 0)
                {
                    return;
                }

                try
                {
                    // The name uses the app start time, not the current time, so every flush
                    // during one run appends to the same file.
                    var fileName = "Log-" + AppWideCode.AppStartTime.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt";
                    File.AppendAllText(Path.Combine(GuidePath.GetDocsPath(), fileName), Buffer.ToString());
                }
                catch (Exception ex)
                {
                    // A failed write is reported only to the Android log, and the buffer is still
                    // cleared below, so those lines are dropped.
                    Log.Debug(TAG, "Flush failed " + ex.Message);
                }

                Buffer.Clear();
                _bufferedLines = 0;
            }
        }
    }
}
