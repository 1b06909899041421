/*
 * Replays a recorded track from the guide database as a sequence of simulated locations.
 * StartSimulation reads the TestTrack rows, samples them into Locations and plays the first node.
 * Each timer tick then runs UpdatePosition, which raises LocationChanged for the current point and
 * schedules the next one. All state is static, so only one simulation exists at a time, and a new
 * start replaces the previous track. The delay between ticks is either a fixed interval or the
 * timestamp gap between neighbouring points, as chosen by GetInterval.
 */
using MapView.Data;
using MapView.Data.Repository;
using MapView.Data.Repository.InternalDataModels;
using MapView.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MapView.Simulation
{

    class MovementSimulator
    {
        public delegate void LocationChangedEventHandler(Data.Location location, bool manualGps);
        /// <summary>
        /// Raised once for each played point; this class always passes false as the second
        /// argument.
        /// </summary>
        public static event LocationChangedEventHandler LocationChanged;

        private static IMapViewController Controller { get; set; }

        private static List<Location> Locations { get; set; }

        /// <summary>
        /// Index into Locations of the point that the next UpdatePosition call reports.
        /// </summary>
        private static int CurrentTracePointIndex { get; set; }

        private static AppTimer Timer { get; set; }

        private static bool IntervalFromTrack { get; set; }

        private static int SimulatorInterval { get; set; }

        /// <param name="pointsToSkip">Number of track points skipped between two displayed points.</param>
        /// <param name="refreshInterval">In milliseconds. Only used if fromTestTrack is false.</param>
        /// <param name="fromTestTrack">If true, the refresh interval is calculated from the timestamps of two nodes of the test track.</param>
        public static void StartSimulation([Optional] IMapViewController controller, int pointsToSkip, double refreshInterval, bool showRoute,
            [Optional]string trackPath, [Optional]string trackCSV, bool fromTestTrack)
        {
            // These settings are stored before the table checks. An early return therefore still
            // changes them, while leaving any earlier Locations in place.
            IntervalFromTrack = fromTestTrack;
            SimulatorInterval = Convert.ToInt32(refreshInterval);
            Controller = controller;
            string guidePath = System.IO.Path.Combine(StateData.GetGuidePath(), "Guide.sqlite");

            GuideDatabase guide = GuideRepository.ForDb(guidePath);

            if (!SqliteTools.CheckTableExists(guide, "TestTrack"))
            {
                return;
            }

            var result = guide.Table<Data.Repository.Models.TestTrack>().ToList();

            if (result.Count <= 0)
                return;

            List<Coordinate> coordinates = new List<Coordinate>();
            List<Location> locations = new List<Location>();

            // Sampling steps over pointsToSkip rows: with pointsToSkip 2 the rows used are 0, 3, 6
            // and so on, and 0 keeps every row.
            for (int i = 0; i < result.Count; i += (pointsToSkip + 1))
            {
                double bearing;
                if (i == 0)
                {
                    bearing = -1;
                }
                else
                {
                    // Bearing is taken between this row and the raw preceding row, which is not
                    // the previous sampled row when points are skipped. The first point gets -1
                    // instead.
                    bearing = Geoutils.CalcBearing(result[i].Latitude, result[i].Longitude,
                        result[i - 1].Latitude, result[i - 1].Longitude);
                }
                var location = new Location(new Data.Coordinate(result[i].Latitude, result[i].Longitude), result[i].Altitude,
                    result[i].HorizontalAcc, result[i].VerticalAcc, bearing, result[i].Speed, result[i].Time);
                locations.Add(location);
                coordinates.Add(new Coordinate(result[i].Latitude, result[i].Longitude));
            }
            Locations = locations;

            PlayFirstNode();
        }

        public static void UpdatePosition()
        {
            if (Locations == null)
                return;

            // The current point is reported before the index advances, so the first tick after
            // PlayFirstNode reports index 0.
            if (LocationChanged != null)
                LocationChanged.Invoke(Locations[CurrentTracePointIndex], false);

            // The timer restarts only while a further point exists. After the last point the index
            // stays there and playback ends.
            if (Locations.Count > CurrentTracePointIndex + 1)
            {
                CurrentTracePointIndex++;
                StartTimer(GetInterval());
            }
        }

        private static void PlayFirstNode()
        {
            CurrentTracePointIndex = 0;
            StartTimer(GetInterval());
        }

        private static void StartTimer(TimeSpan interval)
        {
            if (Timer == null)
            {
                Timer = new AppTimer();
            }
            else
            {
                // An existing timer is stopped before it is started again with the new interval
                // and the UpdatePosition callback.
                Timer.Stop();
            }
            Timer.Start(interval.TotalMilliseconds, UpdatePosition);

        }

        private static void Timer_StatusChanged(object sender, EventArgs e)
        {
            Timer.TimerStatusChanged -= Timer_StatusChanged;
            UpdatePosition();
        }

        public static void StopSimulation()
        {
            if (Timer != null)
                Timer.Stop();
        }

        public static void PauseSimulation()
        {
            StopSimulation();
        }

        /// <summary>
        /// Resumes from the stored index without resetting it, so the next point reported is the
        /// one that was pending when paused.
        /// </summary>
        public static void ContinueSimulation()
        {
            if (Locations != null && Locations.Count > CurrentTracePointIndex)
            {
                StartTimer(GetInterval());
            }
        }

        private static TimeSpan GetInterval()

        {
            // Example with timestamps 0 s, 2 s and 5 s: index 0 uses the gap to the next point, 2
            // s, and index 2 uses the gap to the previous point, 3 s. Both sides pass through
            // NSDateToDateTime, which shifts them equally, so only their difference matters.
            if (IntervalFromTrack && Locations.Count > 1)
            {
                return CurrentTracePointIndex == 0
                    ? NSDateToDateTime(Locations[CurrentTracePointIndex + 1].Timestamp)
                        .Subtract(NSDateToDateTime(Locations[CurrentTracePointIndex].Timestamp))
                    : NSDateToDateTime(Locations[CurrentTracePointIndex].Timestamp)
                        .Subtract(NSDateToDateTime(Locations[CurrentTracePointIndex - 1].Timestamp));
            }
            // Fixed interval in milliseconds, taken from the refreshInterval that StartSimulation
            // rounded with Convert.ToInt32.
            return new TimeSpan(0, 0, 0, 0, SimulatorInterval);
        }

        /// <summary>
        /// Adds the elapsed time held in date.Ticks to the fixed reference DateTime. For example, a
        /// date 90 seconds after DateTime.MinValue comes out 90 seconds after the reference.
        /// </summary>
        public static DateTime NSDateToDateTime(DateTime date)
        {
            var nsDate = new TimeSpan(date.Ticks);
            return new DateTime(2001, 1, 1, 0, 0, 0).AddSeconds(nsDate.TotalSeconds);
        }

        /// <summary>
        /// Works the other way: returns the time from the same reference to date, which is negative
        /// for dates before it.
        /// </summary>
        public static TimeSpan DateTimeToNSDate(DateTime date)
        {
            DateTime nsDateRef = new DateTime(2001, 1, 1, 0, 0, 0);
            long nsTicks = date.Ticks - nsDateRef.Ticks;
            return new TimeSpan(nsTicks);
        }

        public static Location GetCurrentLocations()
        {
            // Returns null when no track has been loaded.
            if (Locations != null && Locations.Count > CurrentTracePointIndex)
            {
                return Locations[CurrentTracePointIndex];
            }

            return null;
        }
    }
}
