/*
 * Geographic and timing helpers, plus the GPS logic that decides when guide audio plays. Geoutils
 * provides bearings, angle-sector tests and bounding-box math. Toys.GpsUpdated uses them on each
 * location fix: it keeps locations sorted by distance on a shared countdown, and it marks
 * directions as entered so each one plays once per visit. Playback goes through JaMedia, with a
 * PlayerLogger per play that reports to RemoteLogger. AppTimer wraps System.Timers.Timer and posts
 * its callback to the Android main looper, and Toys also holds string helpers for logs and
 * headings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;
using Android.App;
using Android.OS;
using MapView.Data;
using MapView.Data.Repository.InternalDataModels;
using MapView.Data.Repository.Models;

namespace MapView.Utils
{
    public class Geoutils
    {
        /// <summary>
        /// Compared with Location.Speed, which the logs report in m/s. A stopped location may play
        /// only while the speed is below this value.
        /// </summary>
        public const int SpeedRegardedAsStopped = 1;

        /// <summary>
        ///     calculate compass direction between two lat/lon pairs
        ///     Formula:
        ///     θ = atan2( sin(Δlong).cos(lat2), cos(lat1).sin(lat2) − sin(lat1).cos(lat2).cos(Δlong) )
        ///     This needs to be normalised from -180 to +180
        /// </summary>
        /// <param name="latitude2">Destintion Latitude</param>
        /// <param name="longitude2">Destintion Longitude</param>
        /// <param name="latitude1">Current Latitude</param>
        /// <param name="longitude1">Current Longitude</param>
        /// <returns>The bearing between the two points in decimal degrees</returns>
        public static double CalcBearing(double latitude2, double longitude2, double latitude1, double longitude1)
        {
            double lat1 = latitude1 * Math.PI / 180; //Convert to radians
            double lat2 = latitude2 * Math.PI / 180;
            double deltaLng = (longitude2 - longitude1) * Math.PI / 180;

            double y = Math.Sin(deltaLng) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(deltaLng);

            // Example: with both points on the equator and the destination 90 degrees further
            // east, y = 1 and x = 0, so atan2 gives 90 (due east). After the shift below, the
            // result lies from 0 up to but not including 360.
            double deg = Math.Atan2(y, x);

            deg = deg * 180 / Math.PI; //Convert to degrees

            if (deg < 0)
            {
                deg += 360; //Normalise
            }

            return deg;
        }

        /// <summary>
        ///     Returns true if bearing is within the range from/to including ranges spanning 359-0
        /// </summary>
        /// <param name="bearing"></param>
        /// <param name="fromAngle"></param>
        /// <param name="toAngle"></param>
        /// <returns></returns>
        public static bool IsWithinAngle(double bearing, double fromAngle, double toAngle)
        {
            // Both ends of the range are inclusive. For 345 to 15, bearings 350 and 10 match and
            // 180 does not.
            bool withinRange = false;
            // GpsUpdated passes -1 when the course is unknown, so such a bearing never matches.
            if (bearing < 0) //Bearing not value, return false
            {
                return withinRange;
            }
            if (fromAngle <= toAngle) //Normal range, no span over North
            {
                if (bearing >= fromAngle && bearing <= toAngle)
                {
                    withinRange = true;
                }
            }
            else if ((bearing >= fromAngle && bearing <= 360) || (bearing >= 0 && bearing <= toAngle))
            {
                //Range with span over north i.e. 345-15, state by checking outside range angles
                withinRange = true;
            }
            return withinRange;
        }
        /// <summary>
        /// Splits decimal degrees into whole degrees, minutes and seconds, truncating at each step:
        /// 12.75 gives "12 45 0". The sign stays on the degree part, so for -0.5 that part is 0, a
        /// "-" is added explicitly, and the result is "-0 30 0".
        /// </summary>
        public static string GetDegMinSecString(double coord)
        {
            var deg = (int)coord;
            var sign = coord < 0 && deg == 0 ? "-" : "";
            // Taking the absolute value keeps minutes and seconds positive for negative
            // coordinates.
            coord = Math.Abs((coord - deg));
            var minute = (int)(coord * 60);
            coord = coord - minute / 60.0;
            double sec = (int)(coord * 3600);
            return sign + deg.ToString() + " " + minute.ToString() + " " + sec.ToString();
        }

        // normalizes longitude to the range of -180 and +180
        static public double NormalizeLongitude(double lon)
        {
            // Applies a single shift of 360: 190 becomes -170 and -200 becomes 160.
            if (lon > 180.0)
                lon -= 360.0;
            else if (lon < -180.0)
                lon += 360.0;

            return lon;
        }

        /// <summary>
        /// Is the location inside limits
        /// </summary>
        /// <param name="southWestLimit"></param>
        /// <param name="northEastLimit"></param>
        /// <param name="location"></param>
        /// <returns></returns>
        public static bool IsWithinLimits(Coordinate southWestLimit, Coordinate northEastLimit, Coordinate location)
        {
            // All four bounds are inclusive, so a point lying exactly on an edge counts as inside.
            if (location.Latitude <= northEastLimit.Latitude
                && location.Latitude >= southWestLimit.Latitude
                && location.Longitude <= northEastLimit.Longitude
                && location.Longitude >= southWestLimit.Longitude)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Expands or Contracts the edges of a Rectangle
        /// </summary>
        /// <param name="offset">Offset in meters, positive is Expands</param>
        /// <param name="oldSwLat">The current rectangle,the SW lat</param>
        /// <param name="oldSwLon">The current rectangle, the SW lon</param>
        /// <param name="oldNeLat">The current rectangle, the NE lat</param>
        /// <param name="oldNeLon">The current rectangle, the NE lon</param>
        /// <param name="newSwLat">The change rectangle, the sw lat</param>
        /// <param name="newSwLon">The change rectangle, the sw lon</param>
        /// <param name="newNeLat">The change rectangle, the NE lat</param>
        /// <param name="newNeLon">The change rectangle, the NE lon</param>
        private static void RectOffset(double offset, double oldSwLat, double oldSwLon, double oldNeLat, double oldNeLon,
                                            out double newSwLat, out double newSwLon, out double newNeLat, out double newNeLon)
        {
            // offset multiplied by this constant gives the latitude shift. For example, an offset
            // of 1000 moves each latitude edge by about 0.009.
            double LatConstant = 9.000009413284715E-06;

            newSwLat = oldSwLat - offset * LatConstant;
            // The longitude shift is the latitude shift divided by the cosine of that corner's
            // latitude, so at 60 degrees (cos 0.5) it is doubled. Each corner uses its own
            // latitude, and a negative offset moves the edges inward.
            newSwLon = oldSwLon - (offset * LatConstant) / Math.Cos(oldSwLat * Math.PI / 180);

            newNeLat = oldNeLat + offset * LatConstant;
            newNeLon = oldNeLon + (offset * LatConstant) / Math.Cos(oldNeLat * Math.PI / 180);
        }

        /// <summary>
        /// Coordinate form of the private overload. newSW and newNE are new Coordinate objects
        /// built from its four results.
        /// </summary>
        public static void RectOffset(double offset,
            MapView.Data.Coordinate oldSW, MapView.Data.Coordinate oldNE,
            out MapView.Data.Coordinate newSW, out MapView.Data.Coordinate newNE)
        {
            double newSwLat;
            double newSwLon;
            double newNeLat;
            double newNeLon;

            RectOffset(offset, oldSW.Latitude, oldSW.Longitude, oldNE.Latitude, oldNE.Longitude, out newSwLat, out newSwLon, out newNeLat, out newNeLon);

            newSW = new Coordinate(newSwLat, newSwLon);
            newNE = new Coordinate(newNeLat, newNeLon);
        }
    }

    /// <summary>
    /// Holds at most one System.Timers.Timer. Each start method disposes any previous timer before
    /// creating a new one, and IsRunning only reports whether a timer currently exists.
    /// </summary>
    public class AppTimer : IAppTimer
    {
        Timer _timer;

        /// <summary>
        /// DoAction reads this when the posted callback runs, not when the timer fires, so an
        /// action set by a later start in between is the one executed.
        /// </summary>
        private PerformAction Action { get; set; }

        public event EventHandler TimerStatusChanged;

        public void Start(double interval, PerformAction action)
        {
            // Stop detaches and disposes any earlier timer before the new one subscribes.
            // AutoReset false makes this timer fire only once.
            Action = action;
            Stop();
            _timer = new Timer(interval);
            _timer.AutoReset = false;
            _timer.Elapsed += _timerElapsed;
            _timer.Start();
        }

        /// <summary>
        /// Raised on a thread-pool thread. TimerStatusChanged is raised on that thread, while the
        /// action is posted to the main looper so it runs on the UI thread.
        /// </summary>
        void _timerElapsed(object sender, ElapsedEventArgs e)
        {
            // a one-shot timer has run: it is no longer running
            if (sender == _timer && !((Timer)sender).AutoReset)
            {
                // Stopping here first means listeners of TimerStatusChanged already see IsRunning
                // as false. The sender check keeps an event from an already replaced timer from
                // stopping the current one.
                Stop();
            }

            if (TimerStatusChanged != null)
            {
                TimerStatusChanged(this, EventArgs.Empty);

            }

            // A new Handler on the main looper is created for each tick. DoAction is queued behind
            // the main thread's pending work.
            var handler = new Handler(Application.Context.MainLooper);
            handler.Post(DoAction);
        }

        void DoAction()
        {
            if (Action != null)
            {
                Action();
            }
        }

        /// <summary>
        /// Does nothing when there is no timer. Otherwise it unsubscribes, stops and disposes the
        /// timer, then clears the field so IsRunning turns false.
        /// </summary>
        public void Stop()
        {
            if (_timer == null)
            {
                return;
            }
            _timer.Elapsed -= _timerElapsed;
            _timer.Stop();
            _timer.Dispose();
            _timer = null;
        }

        /// <summary>
        ///     Determines if this ApptimerWrapper is running
        /// </summary>
        /// <returns>true if the timer is running; false otherwise</returns>
        public bool IsRunning()
        {
            return _timer != null;
        }

        /// <summary>
        ///     This will run every X seconds as long as app is running
        /// </summary>
        public void StartRepeatingScheduledTimer(TimeSpan interval, PerformAction action)
        {
            // Same as Start, except AutoReset keeps its default of true. The timer fires every
            // interval until Stop, and _timerElapsed does not stop it.
            Action = action;
            Stop();
            _timer = new Timer(interval.TotalMilliseconds);
            _timer.Elapsed += _timerElapsed;
            _timer.Start();
        }
    }

    /// <summary>
    /// Static helpers. _updateLocCounter and _locationsToLoopThrough carry GpsUpdated state from
    /// one call to the next.
    /// </summary>
    public static class Toys
    {
        public static readonly string NewLine = System.Environment.NewLine;
        /// <summary>
        /// Seven spaces that NewLineWithGap appends after a line break to indent continuation
        /// lines.
        /// </summary>
        private const string GAP = "       ";
        /// <summary>
        /// Counts down the GpsUpdated calls left before the next full distance calculation and
        /// sort. It starts at 0, so the first call sorts.
        /// </summary>
        static int _updateLocCounter = 0;
        private static int index = 0;
        private static NumberFormatInfo Nfi { get; set; }
        private static int IosVer { get; set; }

        public static string NewLineWithGap()
        {
            return NewLine + GAP;
        }
        /// <summary>
        ///     This will return a cloned Nfi DecimalSeperator set to ".". So calls to dblvar.ToString() will return a string with
        ///     dot as the decimal seperator.
        ///     This is typically to satisfy country settings that may return a , or a . for the Seperator. When we seperate args into
        ///     sql or similar they can only use the dot method. Likewise when we read that 1.1 is a float it would be regarded as
        ///     invalid due to country settings.
        /// </summary>
        /// <returns></returns>
        public static NumberFormatInfo GetFloatformat()
        {
            // The clone is made once and cached. Every later call returns the same instance, so a
            // change to it affects all callers.
            if (Nfi != null)
            {
                return Nfi;
            }

            // Only NumberDecimalSeparator is changed. Other settings, such as the group separator,
            // still come from the installed UI culture.
            CultureInfo ci = CultureInfo.InstalledUICulture;
            Nfi = (NumberFormatInfo)ci.NumberFormat.Clone();
            Nfi.NumberDecimalSeparator = ".";
            return Nfi;
        }

        /// <summary>
        /// How many of the sorted locations the current GpsUpdated call examines.
        /// </summary>
        static private int _locationsToLoopThrough = 0;

        /// <summary>
        /// Called when gps location updates
        /// </summary>
        /// <param name="newLocation"></param>
        /// <param name="checkForRelated"></param>
        /// <param name="guide">Guide currently being played, used for sound directions created in a guide and when the play came from routes</param>
        /// <param name="allLocations">All locations read from the All Guides folder</param>
        public static void GpsUpdated(Location newLocation,
                                      out string screenTitle,
                                      bool checkForRelated,
                                      Guide guide,
                                      List<JaLocation> allLocations,
                                      bool manualGps,
                                      bool calcDistancesEveryTime,
                                      out List<JaDirection> directionsFired,
                                      out List<JaMedia> mediaFired,
                                      out bool audioPlayed,
                                      out JaLocation closestLocation)
        {
            // Every out value is set before any work, so the early return on an empty list still
            // leaves them all defined.
            screenTitle = "";
            directionsFired = new List<JaDirection>();
            mediaFired = new List<JaMedia>();
            audioPlayed = false;
            closestLocation = null;

            string logStr;

            double reciprocalBearing;
            // The reciprocal of the course points back along the path travelled: course 270 gives
            // 450, which is reduced to 90. An unknown (negative) course becomes -1, which makes
            // every IsWithinAngle test on it false.
            if (newLocation.Course >= 0)
            {
                reciprocalBearing = newLocation.Course + 180;
                if (reciprocalBearing >= 360)
                {
                    reciprocalBearing = reciprocalBearing - 360;
                }
            }
            else
            {
                reciprocalBearing = -1;
                logStr = "Course=-1";
                Logging.LogText(logStr);
            }

            logStr = "Updating from Simulator";
            Logging.LogText(logStr);

            if (allLocations.Count == 0)
            {
                return;
            }

            string speed = newLocation.Speed.ToString();
            logStr = "--------------> Speed=" + speed;
            Logging.LogText(logStr);
            // A full recalculation runs when the countdown has run out or the caller asks for one.
            // Because the countdown is reset to 30 and decremented at the end of each call, calls
            // 1, 31, 61 and so on recalculate, and the calls in between keep the last order.
            if (_updateLocCounter <= 0
                || calcDistancesEveryTime)
            {
                DateTime startCalcTime = System.DateTime.Now;
                logStr = "Calculate and sort all";
                Logging.LogText(logStr);
                _updateLocCounter = 30;

                // Computes DistanceToCurrentLoc for every location, then sorts by it so the
                // nearest come first.
                JaLocation.CalcDistances(allLocations, 0, allLocations.Count - 1, newLocation);
                allLocations.Sort(new LocationsDistanceComparer());

                logStr = @"It took " + (System.DateTime.Now - startCalcTime).TotalMilliseconds
                    + @" miliseconds to calculate distances to "
                    + allLocations.Count + " locations";
                Logging.LogText(logStr);
            }

            // This is the head of the list as last sorted, which between full recalculations may
            // no longer be the nearest location.
            closestLocation = allLocations[0];

            // Only the first 20 locations in sorted order are examined, or fewer if the list is
            // shorter. Manual GPS below widens this to the whole list.
            _locationsToLoopThrough = Math.Min(20, allLocations.Count);
            Logging.LogText("Locations to loop through=" + _locationsToLoopThrough.ToString());
            logStr = "";
            for (int i = 0; i < _locationsToLoopThrough; i++)
            {
                logStr = logStr + allLocations[i].Id.ToString() + ",";
            }
            Logging.LogText("Closest locations are " + logStr);

            if (manualGps)
            {
                _locationsToLoopThrough = allLocations.Count;
            }

            for (int i = 0; i < _locationsToLoopThrough; i++)
            {
                DateTime nowTime = System.DateTime.Now;

                nowTime = nowTime.ToLocalTime();
                Logging.LogText(nowTime + "  Start loop");

                string loc;
                // A counter of 30 means this call has just recalculated every distance. On other
                // calls, only the examined locations have their distance refreshed here.
                if (_updateLocCounter != 30)
                {
                    //we just calculating distance to the closest   
                    allLocations[i].DistanceToCurrentLoc = (int)newLocation.DistanceFrom(allLocations[i].Coordinate);
                }

                logStr = "----------->We are here=" + newLocation.Coordinate.Latitude + "/" + newLocation.Coordinate.Longitude;
                Logging.LogText(logStr);
                logStr = "----------->Location   =" + allLocations[i].Id + " " + allLocations[i].Coordinate.Latitude + "/" + allLocations[i].Coordinate.Longitude;
                Logging.LogText(logStr);
                loc = "Loc ";
                if (allLocations[i].ParentGuide.Id != guide.Id)
                {
                    loc = "All Loc ";
                }
                logStr = loc + allLocations[i].Id + " (" + allLocations[i].Description + ") Distance to it=" + allLocations[i].DistanceToCurrentLoc;
                Logging.LogText(logStr);

                logStr = "-------------> Course=" + newLocation.Course + " flipped=" + reciprocalBearing;
                Logging.LogText(logStr);

                // In edit mode the title is overwritten on every pass. It ends up showing the last
                // examined location's id and title, or its description when the title is blank.
                if (AppWideCode.EditMode)
                {
                    screenTitle = allLocations[i].Id + " " + (!string.IsNullOrWhiteSpace(allLocations[i].Title) ? allLocations[i].Title : allLocations[i].Description);
                }
                
                if (allLocations[i].Directions != null)
                {
                    foreach (var direction in allLocations[i].Directions)
                    {
                        if (direction.AudioMedia == null
                            || direction.AudioMedia.Count == 0)
                        {
                            //no audio to play anyway
                            continue;
                        }

                        // This only logs; the stopped-location rule that decides playback comes
                        // further down.
                        if (allLocations[i].StoppedLocation
                                        && newLocation.Speed >= Geoutils.SpeedRegardedAsStopped)
                        {
                            Logging.LogText("stop location, speed " + newLocation.Speed + " more then SpeedRegardedAsStopped " + Geoutils.SpeedRegardedAsStopped);
                        }


                        var playLog = new System.Text.StringBuilder();
                        // The device is passed as the destination and the location as the origin,
                        // so this is the bearing from the location to the device.
                        double locationBearing = Geoutils.CalcBearing(newLocation.Coordinate.Latitude, newLocation.Coordinate.Longitude,
                                                    allLocations[i].Coordinate.Latitude, allLocations[i].Coordinate.Longitude);

                        // True when the device lies within the direction's angular sector as seen
                        // from the location.
                        bool inBearing = Geoutils.IsWithinAngle(locationBearing, direction.StartAngle, direction.EndAngle);

                        // Compares the last calculated or refreshed distance with the direction's
                        // geofence, inclusive.
                        bool inGeofence = allLocations[i].DistanceToCurrentLoc
                                          <= direction.Geofence;
                        // True when the reciprocal of the course lies in the same sector, meaning
                        // the device is moving toward the location from that side. For example,
                        // standing at bearing 90 and heading west (course 270) gives a reciprocal
                        // of 90.
                        bool inDirBearing = Geoutils.IsWithinAngle(reciprocalBearing, direction.StartAngle,
                                                                   direction.EndAngle);

                        logStr = "Route=" + allLocations[i].Id + ":Direction=" + direction.Id + ":InGeofence=" + inGeofence +
                            ":InBearing=" + inBearing + ":InDirBearing(course)=" + inDirBearing;
                        Logging.LogText(logStr);

                        //we just entered this direction, must decide whether to play or not
                        if (!inGeofence)
                        {
                            //the geofence has ended, reset the flag
                            direction.AlreadyEntered = false;
                        }
                        else
                        {
                            // With manual GPS both angle tests are forced true, so only the
                            // geofence and speed rules decide.
                            if (manualGps)
                            {
                                inDirBearing = true;
                            }
                            if (manualGps)
                            {
                                inBearing = true;
                            }
                            //didn't have the chance to reset the flag?
                            if (!inBearing
                                || !inDirBearing)
                            {
                                Logging.LogText("In Geofence but not in angles!");
                            }
                            // Leaving the sector while still inside the geofence re-arms the
                            // direction, just as leaving the geofence does. Being in the sector
                            // with the wrong heading leaves AlreadyEntered unchanged.
                            if (!inBearing)
                            {
                                direction.AlreadyEntered = false;
                            }
                            else if (inDirBearing)
                            {
                                logStr = "In geofence and in bearing for direction Id=" + direction.Id;
                                Logging.LogText(logStr);

                                // A stopped location plays only when speed is below
                                // SpeedRegardedAsStopped. Any other location plays only when speed
                                // is strictly above AppWideCode.MinSpeedRegardedAsMoving, and
                                // otherwise it only logs.
                                if (allLocations[i].StoppedLocation)
                                {
                                    if (newLocation.Speed < Geoutils.SpeedRegardedAsStopped)
                                    {
                                        Logging.LogText(CatSpace("Stop location directionId=", direction.Id,
                                                        "speed=", newLocation.Speed, "less then SpeedRegardedAsStopped", Geoutils.SpeedRegardedAsStopped, " m/s",
                                                        "AlreadyEntered=", direction.AlreadyEntered));

                                        // AlreadyEntered is set before playing, so the direction
                                        // fires once per stay and cannot fire again until one of
                                        // the resets above clears it.
                                        if (!direction.AlreadyEntered)
                                        {
                                            direction.AlreadyEntered = true;
                                            JaMedia.LogMedia(direction);

                                            if (StateData.IsPathMode())
                                            {
                                                // In path mode the play log starts with quoted,
                                                // comma-separated fields: time, screen title and a
                                                // stop note. Otherwise it stays empty.
                                                playLog = new System.Text.StringBuilder("\"" + DateTime.Now.ToLocalTime() + "\",\"" + screenTitle + "\",\"stopped location, speed "
                                                     + newLocation.Speed.ToString() + " directionId " + direction.Id + "\",\"\",");
                                            }
                                            var playerLogger = new PlayerLogger(allLocations[i], direction, false, guide);

                                            //am I going to play this location&direction?
                                            audioPlayed = true;
                                            // The media this call reports are appended to
                                            // mediaFired, which collects across every direction
                                            // handled in this GpsUpdated call.
                                            JaMedia.PlayAudioFiles(checkForRelated, allLocations[i], direction, allLocations[i].ParentGuide,
                                                                    direction.AudioMedia, playLog, playerLogger, false,
                                                                    allLocations[i].Title, PlayMethod.Gps, out var stoppedMediaFired); //play stop location
                                            mediaFired.AddRange(stoppedMediaFired);

                                            InstantLog.Log("AudioLog.txt", "PlayAudioFiles for moving location=" + allLocations[i].Title +
                                                                            ";directionIds=" + direction.Id.ToString() +
                                                                            ";play result=" + playLog);

                                            directionsFired.Add(direction);
                                            var media = "";
                                            // The logged list is built from all of mediaFired, so
                                            // it also includes media fired by earlier directions
                                            // in this call.
                                            if (mediaFired != null)
                                            {
                                                foreach (var m in mediaFired)
                                                {
                                                    if (m != null
                                                        && m.Title != null)
                                                    {
                                                        media = media + ";" + m.Id.ToString() + "->" + m.Title;
                                                    }
                                                }
                                            }
                                            InstantLog.Log("AudioLog.txt", "Media dired=" + media, true);
                                        }
                                    }
                                }
                                else if (newLocation.Speed > AppWideCode.MinSpeedRegardedAsMoving)
                                {
                                    // Mirrors the stopped branch, except that the play log passed
                                    // on stays empty.
                                    Logging.LogText(CatSpace("Moving location, directionId=", direction.Id,
                                        "speed=", newLocation.Speed, " m/s",
                                        "AlreadyEntered=", direction.AlreadyEntered));

                                    if (!direction.AlreadyEntered)
                                    {
                                        direction.AlreadyEntered = true;

                                        JaMedia.LogMedia(direction);

                                        var playerLogger = new PlayerLogger(allLocations[i], direction, false, guide);

                                        audioPlayed = true;
                                        JaMedia.PlayAudioFiles(checkForRelated, allLocations[i], direction, allLocations[i].ParentGuide,
                                                                direction.AudioMedia, playLog, playerLogger, false,
                                                                allLocations[i].Title, PlayMethod.Gps, out var movingMediaFired);
                                        mediaFired.AddRange(movingMediaFired);

                                        InstantLog.Log("AudioLog.txt", "PlayAudioFiles for moving location=" + allLocations[i].Title +
                                                                        ";directionIds=" + direction.Id.ToString() +
                                                                        ";play result=" + playLog);

                                        directionsFired.Add(direction);
                                        var media = "";
                                        if (mediaFired != null)
                                        {
                                            foreach (var m in mediaFired)
                                            {
                                                if (m != null && m.Title != null)
                                                {
                                                    media = media + ";" + m.Id.ToString() + "->" + m.Title;
                                                }
                                            }
                                        }
                                        InstantLog.Log("AudioLog.txt", "Media dired=" + media, true);
                                    }
                                }
                                else
                                {
                                    Logging.LogText(CatSpace("Not going to play, it is not Stopped, it is Moving but under minimum speed"
                                                    + "required ",
                                                    "directionId=", direction.Id,
                                                    "speed=", newLocation.Speed, " m/s",
                                                    "AlreadyEntered=", direction.AlreadyEntered));
                                }
                            }
                        }
                    }
                }
                nowTime = System.DateTime.Now;
                nowTime = nowTime.ToLocalTime();
                logStr = nowTime + "  End loop";
                Logging.LogText(logStr);
                logStr = "=================================================================";
                Logging.LogText(logStr);
            }

            // Runs once for every call that gets past the empty-list return, counting down toward
            // the next full sort.
            _updateLocCounter--;
        }

        /// <summary>
        /// Drops nulls and empty strings, trims each piece and joins them with single spaces, then
        /// collapses any inner whitespace runs. For example ("a ", null, "b  c", 3) gives "a b c
        /// 3".
        /// </summary>
        public static string CatSpace(params object[] list)
        {
            string s = list.Where(t => t != null).Select(t => t.ToString()).Where(el => !string.IsNullOrEmpty(el)).Aggregate(string.Empty, (current, el) => current + " " + el.Trim());

            return Regex.Replace(s.Trim(), @"\s{2,}", " ");
        }

        public static string CatComma(IEnumerable<int> enumerable)
        {
            // Puts a comma only between items: 1, 2, 3 gives "1,2,3", and an empty sequence gives
            // an empty string.
            return enumerable.Aggregate(string.Empty, (current, i) => current + (current.Length > 0 ? "," : "") + i);
        }

        public static bool EqualStrings(this string s1, string s2)
        {
            // Null and empty strings count as equal to each other. Otherwise the strings must
            // match exactly, case included.
            return (!string.IsNullOrEmpty(s1) && !string.IsNullOrEmpty(s2) && s1 == s2)
                   || (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2));
        }

        /// <summary>
        /// Uses the first non-blank of title, description, or id (only when positive), collapsing
        /// runs of whitespace, and cuts the result to messageLength when that is positive. With a
        /// blank title, description "  Old   Town " and length 4, the result is "Old ".
        /// </summary>
        public static string GetHead(string title, string description, int id, int messageLength)
        {
            string head = string.Empty;
            if (!string.IsNullOrWhiteSpace(title))
            {
                head = Regex.Replace(title.Trim(), @"\s{2,}", " ");
            }
            if (string.IsNullOrWhiteSpace(head))
            {
                if (!string.IsNullOrWhiteSpace(description))
                {
                    head = Regex.Replace(description.Trim(), @"\s{2,}", " ");
                }
                if (id > 0
                    && string.IsNullOrWhiteSpace(head))
                {
                    head += id;
                }
            }

            if (messageLength > 0
                && head.Length > messageLength)
            {
                head = head.Substring(0, messageLength);
            }

            return head;
        }

        public static string GetExeption(Exception ex)
        {
            // The message comes first, then each stack-trace line on its own line, indented by
            // GAP.
            return ex.Message + NewLineWithGap() + string.Join(NewLineWithGap(), ex.StackTrace.Split('\n'));
        }
    }

    /// <summary>
    /// Holds the guide, location and direction of one play. GpsUpdated creates one for each fired
    /// direction and passes it to JaMedia.PlayAudioFiles.
    /// </summary>
    public class PlayerLogger
    {
        public JaDirection Direction { get; set; }
        public bool PlayedManual { get; set; }
        public JaLocation Location { get; set; }
        /// <summary>
        /// Starts false. When set, Log adds a flag entry for it.
        /// </summary>
        public bool InterruptPlaylist { get; set; }
        public Guide Guide { get; set; }

        public PlayerLogger(JaLocation location, JaDirection direction, bool playedManual, Guide guide)
        {
            this.Guide = guide;
            this.Location = location;
            this.PlayedManual = playedManual;
            this.Direction = direction;
            this.InterruptPlaylist = false;
        }

        public void Log(PlayList playList)
        {
            // Media ids joined with commas, such as "4,7,9". It is empty when the list is null or
            // empty.
            string playID = string.Empty;

            if (playList != null
                && playList.Count > 0)
            {
                foreach (JaMedia media in playList)
                {
                    if (playID.Length > 0)
                        playID += ",";
                    playID += media.Id;
                }
            }

            // Guide is read with no null check, so it must be set before Log is called. Entries
            // with empty values act as flags, and a null location is reported as guide sounds.
            Dictionary<string, string> remoteParams =
                new Dictionary<string, string>() {
                        { "Guide", this.Guide.Id + " " + this.Guide.Title },
                        { "Audio", playID }
                    };

            if (this.Location != null)
            {
                remoteParams.Add("Location", this.Location.Id + " " + this.Location.Title);
            }
            else
            {
                remoteParams.Add("(guide sounds)", string.Empty);
            }

            if (this.Direction != null)
            {
                remoteParams.Add("Direction", this.Direction.Id + " " + this.Direction.Title);
            }

            if (this.InterruptPlaylist)
            {
                remoteParams.Add("Inturrupted a previous audio", string.Empty);
            }

            if (this.PlayedManual)
            {
                remoteParams.Add("Played Manual", string.Empty);
            }

            // Sent as the event "Play Sounds 2", with the pairs above as its parameters.
            RemoteLogger.LogEvent("Play Sounds 2", remoteParams);
        }
    }
}
