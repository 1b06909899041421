/*
 * Copies the device log to a file and writes timed debug messages. Start launches a logcat process
 * that writes to a timestamped file under the documents path; it does nothing while a process
 * already exists. Close logs the current stack, kills that process, runs logcat -c to clear the
 * buffer, waits for it, and resets the field. LogPoint logs the time since its previous call, and
 * L tags messages with Lg.Logger and the current minutes, seconds and milliseconds.
 */
using System;
using System.IO;
using System.Linq;
using Android.Util;
using Java.IO;
using Java.Lang;
using MapView.Utils;
using String = System.String;
using Exception = System.Exception;
using Thread = Java.Lang.Thread;
using Runtime = Java.Lang.Runtime;

namespace WelriRia.Utils.Android
{
    public static class LogCat
    {
        static Process _process;
        static DateTime _lastTick = DateTime.Now;

        public static void Start()
        {
            // Guards against a second capture process until Close clears the field.
            if (_process != null) return;

            // The file name includes the start time to the second, so each Start writes to its own
            // file.
            var parameters =
                "logcat -f " + Path.Combine(GuidePath.GetDocsPath(), "LogCat" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".log");

            LogPoint("LogCat.Start " + parameters);
            try
            {
                _process = Runtime.GetRuntime().Exec(parameters);
            }
            catch (Java.IO.IOException ex)
            {
                Log.Debug("LogCat.Start", ex, "");
            }
        }

        public static void Close()
        {
            if (_process != null)
            {
                try
                {
                    L(Logging.GetStack());
                    _process.Destroy();

                    // The field is reused for the clearing command and is set to null only after
                    // it finishes.
                    _process = Runtime.GetRuntime().Exec("logcat -c ");
                    _process.WaitFor();

                    _process.Destroy();

                    _process = null;
                }
                catch
                {
                }
            }
        }

        public static void LogPoint(String point)
        {
            var now = DateTime.Now;
            // The gap is shown as minutes, seconds and milliseconds, so 1.5 seconds prints as
            // 00:01.500; the first call measures from when this class was first used.
            Log.Debug("LogPoint", point + " now " + now.ToString("hh:mm:ss.fff") + " from prev " + now.Subtract(_lastTick).ToString("mm\\:ss\\.fff"));
            _lastTick = now;
        }

        public static void L(String message) => Log.Debug(Lg.Logger.ToString(), message + " " + DateTime.Now.ToString("mm\\:ss\\.fff"));
        /// <summary>
        /// Stack trace lines are split on '\n' and joined with Toys.NewLineWithGap, so each frame
        /// prints as its own spaced line after the message.
        /// </summary>
        public static void L(Exception ex) => L(ex.Message + Toys.NewLineWithGap() + String.Join(Toys.NewLineWithGap(), ex.StackTrace.Split('\n')));
    }
}
