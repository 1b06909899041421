// Stand-in of Microsoft.AppCenter (AppCenter, Analytics, Crashes), with only the members WelriRia
// calls. Nothing is sent anywhere: each call is RECORDED in a public read-only list that the device
// and the tests read (AppCenter.StartedServices, Analytics.TrackedEvents, Crashes.TrackedErrors)
// and written as a line to the log (Android.Util.Log, tag "AppCenter").
// As in the real SDK, an event or error sent before its service was started with AppCenter.Start,
// or without a name / exception, is dropped (and the log line says so).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly object Gate = new object();
        private static readonly List<Type> Started = new List<Type>();

        /// <summary>Starts the given services (typeof(Analytics), typeof(Crashes)).</summary>
        public static void Start(string appSecret, params Type[] services)
        {
            if (string.IsNullOrEmpty(appSecret))
            {
                Log("AppCenter.Start: app secret is missing; nothing started");
                return;
            }
            foreach (var service in services ?? new Type[0])
            {
                if (service == null)
                    continue;
                lock (Gate)
                {
                    if (Started.Contains(service))
                    {
                        Log($"AppCenter.Start: {service.Name} already started");
                        continue;
                    }
                    AppSecret = appSecret;
                    Started.Add(service);
                }
                Log($"AppCenter.Start: {service.Name} started");
            }
        }

        /// <summary>RECORD: the secret of the last start.</summary>
        public static string AppSecret { get; private set; }

        /// <summary>RECORD: the services started so far.</summary>
        public static IReadOnlyList<Type> StartedServices
        {
            get { lock (Gate) return Started.ToArray(); }
        }

        /// <summary>SEAM for tests: forgets the started services and every record.</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                Started.Clear();
                AppSecret = null;
            }
            Analytics.Analytics.ClearRecords();
            Crashes.Crashes.ClearRecords();
        }

        internal static bool IsStarted(Type service)
        {
            lock (Gate) return Started.Contains(service);
        }

        internal static void Log(string line)
        {
            Android.Util.Log.Debug("AppCenter", line);
        }

        internal static IReadOnlyDictionary<string, string> Copy(IDictionary<string, string> properties)
        {
            return properties == null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(properties);
        }

        internal static string Format(IReadOnlyDictionary<string, string> properties)
        {
            return "{" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    /// <summary>RECORD of one Analytics.TrackEvent call.</summary>
    public sealed class TrackedEvent
    {
        internal TrackedEvent(string name, IReadOnlyDictionary<string, string> properties)
        {
            Name = name;
            Properties = properties;
            Time = DateTime.Now;
        }

        public string Name { get; }
        public IReadOnlyDictionary<string, string> Properties { get; }
        public DateTime Time { get; }
    }

    public static class Analytics
    {
        private static readonly object Gate = new object();
        private static readonly List<TrackedEvent> Events = new List<TrackedEvent>();

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (!AppCenter.IsStarted(typeof(Analytics)))
            {
                AppCenter.Log($"Analytics.TrackEvent '{name}' dropped: Analytics is not started");
                return;
            }
            if (string.IsNullOrEmpty(name))
            {
                AppCenter.Log("Analytics.TrackEvent dropped: the event has no name");
                return;
            }
            var tracked = new TrackedEvent(name, AppCenter.Copy(properties));
            lock (Gate) Events.Add(tracked);
            AppCenter.Log($"Analytics.TrackEvent '{name}' {AppCenter.Format(tracked.Properties)}");
        }

        /// <summary>RECORD: the events tracked so far, oldest first.</summary>
        public static IReadOnlyList<TrackedEvent> TrackedEvents
        {
            get { lock (Gate) return Events.ToArray(); }
        }

        internal static void ClearRecords()
        {
            lock (Gate) Events.Clear();
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    /// <summary>RECORD of one Crashes.TrackError call.</summary>
    public sealed class TrackedError
    {
        internal TrackedError(Exception exception, IReadOnlyDictionary<string, string> properties)
        {
            Exception = exception;
            Properties = properties;
            Time = DateTime.Now;
        }

        public Exception Exception { get; }
        public IReadOnlyDictionary<string, string> Properties { get; }
        public DateTime Time { get; }
    }

    public static class Crashes
    {
        private static readonly object Gate = new object();
        private static readonly List<TrackedError> Errors = new List<TrackedError>();

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            if (!AppCenter.IsStarted(typeof(Crashes)))
            {
                AppCenter.Log($"Crashes.TrackError dropped: Crashes is not started ({exception?.GetType().Name}: {exception?.Message})");
                return;
            }
            if (exception == null)
            {
                AppCenter.Log("Crashes.TrackError dropped: no exception");
                return;
            }
            var tracked = new TrackedError(exception, AppCenter.Copy(properties));
            lock (Gate) Errors.Add(tracked);
            AppCenter.Log($"Crashes.TrackError {exception.GetType().FullName}: {exception.Message} {AppCenter.Format(tracked.Properties)}");
        }

        /// <summary>RECORD: the errors tracked so far, oldest first.</summary>
        public static IReadOnlyList<TrackedError> TrackedErrors
        {
            get { lock (Gate) return Errors.ToArray(); }
        }

        internal static void ClearRecords()
        {
            lock (Gate) Errors.Clear();
        }
    }
}
