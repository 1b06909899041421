/*
 * Holds the intent extra keys shared between activities and opens activities through one intent
 * recipe. NavigateTo builds an explicit intent from the application context and sets
 * ReorderToFront, and can also add ClearTop. It attaches a single extra, a string array or a byte
 * array, then starts the target from the sending activity. Both overloads are identical except for
 * the extra's type.
 */
using System;
using Android.App;
using Android.Content;

namespace WelriRia
{
    public static class Navigations
    {
        /// <summary>
        /// Each PARAM_ value is a key for Intent extras. The receiving activity must read it with
        /// the same key and type.
        /// </summary>
        public const string PARAM_GUIDE_ID = "GUIDE_ID";
        public const string PARAM_SHOW_DOWNLOAD_BUTTON = "SHOW_DOWNLOAD_BUTTON";
        public const string PARAM_GUIDE_URL = "GUIDE_URL";
        public const string PARAM_GUIDE_IMAGE_PATH = "GUIDE_IMAGE_PATH";
        public const string PARAM_GOTO_THIS = "GOTO_THIS";
        public const string PARAM_GO_BACK = "GO_BACK";
        public const string PARAM_BACK_TO_BROWSE = "BACK_TO_BROWSE";
        public const string PARAM_GOTO_FIND = "GOTO_FIND";
        public const string PARAM_SHOW_QR_SCREEN = "SHOW_QR_SCREEN";
        public const string PARAM_LAT = "LATITUDE";
        public const string PARAM_LON = "LONGITUDE";
        public const string PARAM_TOUR_ID = "TOUR_ID";
        public const string PARAM_TOUR_LOCATION_ID = "TOUR_LOCATION_ID";
        public const string PARAM_HELP_FILE = "HELP_FILE";
        public const string PARAM_IMAGE_AS_BYTE_ARRAY = "PARAM_IMAGE_AS_BYTE_ARRAY";

        /// <summary>
        /// The Optional attributes let callers leave out the last three arguments; they then get
        /// null, null and false.
        /// </summary>
        public static void NavigateTo(Activity sender, Type activityType,
            [System.Runtime.InteropServices.Optional]string additionalParamName,
            [System.Runtime.InteropServices.Optional]string[] additionalParameters,
            [System.Runtime.InteropServices.Optional]bool setClearTopFlag)
        {
            Intent go = new Intent(Android.App.Application.Context, activityType);
            // SetFlags replaces all flags, and AddFlags then adds to them. ReorderToFront brings
            // an existing instance of the activity forward instead of stacking a new one.
            go.SetFlags(ActivityFlags.ReorderToFront);
            if (setClearTopFlag)
            {
				// ClearTop also finishes every activity above an existing instance of the target.
				go.AddFlags(ActivityFlags.ClearTop);
            }

            // The extra is attached only when both the key and the array are present.
            if (additionalParamName != null && additionalParameters != null)
            {
                go.PutExtra(additionalParamName, additionalParameters);
            }
            sender.StartActivity(go);
        }

        /// <summary>
        /// Same steps as the first overload, but the extra is a byte array.
        /// </summary>
        public static void NavigateTo(Activity sender,
                                      Type activityType,
                                      bool dummy,
                                      string additionalParamName,
                                      byte[] additionalParameters,
                                      bool setClearTopFlag)
        {

            Intent go = new Intent(Android.App.Application.Context, activityType);
            go.SetFlags(ActivityFlags.ReorderToFront);
            if (setClearTopFlag)
            {
				go.AddFlags(ActivityFlags.ClearTop);
            }

            if (additionalParamName != null && additionalParameters != null)
            {
                go.PutExtra(additionalParamName, additionalParameters);
            }
            sender.StartActivity(go);
        }
    }
}
