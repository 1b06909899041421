/*
 * Keeps a list of started activities to tell whether the app is in the foreground, and switches
 * background work on that. Names are added on start and removed on stop, so IsBackGround is true
 * only when no started activity remains. When the map activity stops and the app goes to the
 * background, the location service is moved to the foreground; starting the map activity again
 * stops that. The local server check runs while any activity is started. CurrentActivity holds the
 * resumed activity and is cleared on pause.
 */
using Android.App;
using Android.OS;
using System;
using System.Collections.Generic;
using WelriRia.Screens;
using WelriRia.Utils;

namespace WelriRia.Utils.Android
{
    public class AppLifeCycle : Java.Lang.Object, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// One LocalClassName per started activity; two started instances of one class add two
        /// entries, and List.Remove drops only one, so the count stays balanced.
        /// </summary>
        List<string> activities;
        public Activity CurrentActivity { get; private set; }

        public AppLifeCycle()
        {
            activities = new List<string>();
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
            activities.Add(activity.LocalClassName);

            ApplicationStatus();
            // While the map is visible, the location service does not need to run in the
            // foreground.
            if (activity is MapActivity)
                WelriRiaLocationService.Instance?.StopForegroundService();

            if (!IsBackGround())
            {
                JaApp.AppInstance.LocalServerCheckService.StartChecking(null);
            }
        }

        public void OnActivityResumed(Activity activity)
        {
            CurrentActivity = activity;
        }

        public void OnActivityPaused(Activity activity)
        {
            CurrentActivity = null;
        }

        public void OnActivityStopped(Activity activity)
        {
            activities.Remove(activity.LocalClassName);

            ApplicationStatus();
            // Only a map stop that leaves no started activity moves location tracking to a
            // foreground service.
            if (activity is MapActivity && IsBackGround())
                WelriRiaLocationService.Instance?.StartForegroundService();

            // The server check stops once the last started activity stops; OnActivityStarted
            // restarts it.
            if (IsBackGround())
            {
                JaApp.AppInstance.LocalServerCheckService.StopChecking();
            }
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public bool IsBackGround()
        {
            return activities.Count == 0;
        }

        private void ApplicationStatus()
        {
            IsBackGround();
        }

        public void Dispose()
        {
        }
    }

}
