using System;
using System.Collections.Generic;

namespace WelriRia.Core.Services
{
    /// <summary>
    /// Both calls take a dictionary of extra key–value details sent along with the report.
    /// </summary>
    public interface ILoggingService
    {
        /// <summary>
        /// Generates an error/crash report.
        /// </summary>
        void TrackError(Exception error, Dictionary<string, string> extras);

        /// <summary>
        /// Sends an event to the logging service.
        /// </summary>
        void TrackEvent(string name, Dictionary<string, string> extras);
    }
}
