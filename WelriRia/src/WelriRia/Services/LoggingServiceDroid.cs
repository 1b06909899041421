/*
 * Sends errors and named events, with their string extras, to App Center's Crashes and Analytics
 * services through ILoggingService.
 */
using Android.Util;
using WelriRia.Core.Services;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;

namespace WelriRia.Services
{
    public class LoggingServiceDroid : ILoggingService
    {
        public void TrackError(Exception error, Dictionary<string, string> extras)
        {
            Crashes.TrackError(error, extras);
        }

        public void TrackEvent(string name, Dictionary<string, string> extras)
        {
            Analytics.TrackEvent(name, extras);
        }
    }
}
