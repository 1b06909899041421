/*
 * Two static diagnostics helpers. After Init, FreezingLogger runs a one-second repeating timer and
 * treats a gap of two seconds or more between ticks as a freeze. It logs each freeze with the last
 * message passed to SaveMessage and the number of normal ticks since that message. RemoteLogger
 * hooks unhandled exceptions to log them and flush SaveDelayed. Its LogEvent, SetLocation and
 * LogError methods write to the Android debug log only in internal mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Locations;
using Android.Util;

namespace MapView.Utils
{
    public class FreezingLogger
    {
        public static DateTime LastTme { get; private set; }
        public static string LastMessage { get; private set; }
        private static AppTimer Timer { get; set; }

        public static int TickCount { get; set; }

        public static void SaveMessage(string message)
        {
            LastMessage = message;
            TickCount = 0;
        }

        public static void Init()
        {
            // The null check makes repeated Init calls start only one timer.
            if (Timer == null)
            {
                Timer = new AppTimer();
                Timer.StartRepeatingScheduledTimer(TimeSpan.FromSeconds(1), CheckIfFreezed);
            }
        }

        private static void CheckIfFreezed()
        {
            var now = DateTime.Now;
            // The first tick has no previous time and counts as no delay. Ticks at 10.0 s and 13.5
            // s give 3500 ms, which is logged.
            var diffMs = LastTme == default(DateTime) ? 0 : (int)now.Subtract(LastTme).TotalMilliseconds;
            if (diffMs >= 2000)
            {
                var message = string.Empty;
                if (!string.IsNullOrEmpty(LastMessage))
                {
                    message += "last message " + LastTme.ToLocalTime() + " " + LastMessage + "\n";
                }
                message += now.ToLocalTime() + " Freezing detected Delay " + diffMs + " milliseconds ticks " +
                           TickCount;
                Logger.Log(Lg.Freezing, message, false);
                // Cleared so a saved message is reported with one freeze only. TickCount is not
                // reset here; only SaveMessage resets it.
                LastMessage = string.Empty;
            }
            else
            {
                TickCount++;
            }
            LastTme = now;
        }
    }

    public class RemoteLogger
    {
        internal static void Init(Dictionary<string, string> appDetails)
        {
            // Flushing here writes pending SaveDelayed objects before the process ends on the
            // unhandled exception.
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e)
            {
                Logger.LogExceptions(Lg.Common, (Exception)e.ExceptionObject, false);
                SaveDelayed.Flush();
            };
        }

        public static void LogEvent(string message, Dictionary<string, string> appDetails)
        {
            if (!AppWideCode.InternalMode) return;
            // Each appDetails entry is appended on its own line as key, then value.
            Log.Debug("logger",
                message + appDetails.Aggregate(string.Empty,
                    (current, appDetail) => current + "\n" + appDetail.Key + " " + appDetail.Value));
        }

        public static void LogEvent(string message)
        {
            if (!AppWideCode.InternalMode) return;
            Log.Debug("logger", message);
        }

        public static void SetLocation(double latitude, double longitude, float hAccuracy, float vAccuracy)
        {
            if (!AppWideCode.InternalMode) return;
            Log.Debug("logger",
                "latitude " + latitude.ToString() +
                "longitude " + longitude.ToString() +
                "hAccuracy " + hAccuracy.ToString() +
                "vAccuracy " + vAccuracy.ToString());
        }

        public static void LogError(string exception, string message)
        {
            if (!AppWideCode.InternalMode) return;
            Log.Debug("logger", "message " + message + "\nexception " + exception);
        }
    }
}
