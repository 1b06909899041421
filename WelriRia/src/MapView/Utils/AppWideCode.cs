/*
 * Holds process-wide flags and tunables, the signed-in user, and the extended-trial state, and
 * builds the titles of the purchase and download buttons. The current user is kept both in memory
 * and in the internal db. GetCurrentUserFromDb loads the user, while SetUserAsCurrent and
 * ResetCurrentUser write to both places. The trial flags are only snapshots taken by
 * ReadExtendedTrial. Each button-text method chooses its case from whether the guide is installed,
 * being downloaded, free or paid for.
 */
using System;

using MapView.Data;
using MapView.Data.Repository.InternalDataModels;
using MapView.Data.Repository.Models;
using MapView.ParseRest;

using Xamarin.InAppBilling;

namespace MapView.Utils
{
    /// <summary>
    /// App wide state and settings. The settings are read from settings.txt by JaSettings.
    /// </summary>
    public static class AppWideCode
    {
        public static bool InternalMode { get; set; }
        public static bool EditMode { get; set; }
        public static bool DoRoadLog { get; set; }
        public static bool ExtensiveDiagnosticLog { get; set; }
        public static bool DontLogToParse { get; set; }
        public static bool DoInstantLog { get; set; }

        // audio played by the app is real (not a simulation), so it is reported to Parse
        public static bool REAL_PLAY_AUDIO = true;

        public static int GapLogInterval { get; set; }
        public static int PreviewZoom { get; set; } = 14;
        public static int GuideSchemaVersion { get; set; } = 1;
        public static int FindGuideDelay { get; set; } = 6000;
        public static double MinSpeedRegardedAsMoving { get; set; } = 1.78816;
        public static int LoginMaxNoNetFailTimeout { get; set; } = 60 * 60 * 12;

        /// <summary>
        /// Months added by a season pass.
        /// </summary>
        public static int SubscriptionPeriod { get; set; } = 12;

        public static string UserLicenseClass { get; set; } = GuideFromParse.CLASS_USER_LICENSE;

        public static string InAppBillingServiceKeys = "IN_APP_BILLING_PUBLIC_KEY";

        public static ParseBackEndServerParams JaParseBackEndServer { get; set; } = new ParseBackEndServerParams(
            "https://api.parse-backend.example/1/",
            "PARSE_KEY_1",
            "PARSE_KEY_2",
            "PARSE_KEY_3");

        public static string UniqueId { get; set; }
        public static DateTime AppStartTime { get; set; }

        #region Current user

        public static JaUserJson CurrentUser { get; set; }

        /// <summary>
        /// Read the signed in user (session) saved in the internal db.
        /// </summary>
        public static void GetCurrentUserFromDb()
        {
            string sessionToken = StateData.GetCurrentSessionToken();
            // A null or empty session token means no one is signed in, so the other stored fields
            // are not read.
            if (string.IsNullOrEmpty(sessionToken))
            {
                CurrentUser = null;
                return;
            }

            // The user is rebuilt from four separately stored values, all read from the internal
            // db.
            CurrentUser = new JaUserJson
            {
                username = StateData.GetCurrentUsername(),
                objectId = StateData.GetCurrentUserObjectId(),
                sessionToken = sessionToken,
                userLicenseId = StateData.GetCurrentUserLicenseId()
            };
        }

        public static void SetUserAsCurrent(JaUserJson user)
        {
            if (user == null)
            {
                // A null user is handled as a sign-out, so the db is cleared as well.
                ResetCurrentUser();
                return;
            }

            CurrentUser = user;
            StateData.SaveCurrentUserToDb(user.username, user.objectId, user.sessionToken, user.userLicenseId);
        }

        public static void ResetCurrentUser()
        {
            CurrentUser = null;
            // All four values are saved as null, so the next GetCurrentUserFromDb finds no token
            // and leaves CurrentUser null.
            StateData.SaveCurrentUserToDb(null, null, null, null);
        }

        #endregion

        #region Extended trial

        public static bool IsExtendedTrial { get; set; }
        public static bool IsExtendedTrialExpired { get; set; }
        public static bool IsExtendedTrialPending { get; set; }

        /// <summary>
        /// Read extended trial state from the paid keys.
        /// </summary>
        public static void ReadExtendedTrial()
        {
            // These flags do not follow later changes until ReadExtendedTrial is called again.
            IsExtendedTrial = GuideUtils.IsExtendedTrial();
            IsExtendedTrialExpired = GuideUtils.IsExtendedTrialExpired();
            IsExtendedTrialPending = Activation.IsExtendedTrialPending();
        }

        #endregion

        #region Purchase buttons titles

        public static void PrepareTextForFreeTrialButton(GuideFromParse guide, out string title, out string subTitle)
        {
            // An installed guide is checked first, so it shows "Open Guide" even when it is free
            // or paid for.
            if (Guide.GetGuideFromId(guide.GuideId) != null)
            {
                title = "Open Guide";
                subTitle = "";
            }
            else if (guide.Free || GuideUtils.IsPaidFor(guide.AppleProductId))
            {
                title = "Download Guide";
                subTitle = "";
            }
            else
            {
                title = "Free Sample";
                subTitle = "Listen to a few of our stories for free";
            }
        }

        public static void PrepareTextForDownloadButton(GuideFromParse guide, out string title, out string subTitle)
        {
            // A running download is checked first and takes precedence over every other state.
            if (GuideInfo.IsDownloading(guide.GuideId))
            {
                title = "Downloading";
                subTitle = "";
            }
            else if (guide.Free || GuideUtils.IsPaidFor(guide.AppleProductId))
            {
                title = Guide.GetGuideFromId(guide.GuideId) != null ? "Open Guide" : "Download Guide";
                // The "Free guide" subtitle appears only for free guides; a guide that is paid for
                // gets an empty subtitle.
                subTitle = guide.Free ? "Free guide" : "";
            }
            else
            {
                title = "Download";
                // When SkPoduct is not a Product, or is null, the price is left out of the
                // subtitle.
                var product = guide.SkPoduct as Product;
                subTitle = product != null ? "Free sample or purchase for " + product.Price : "Free sample";
            }
        }

        public static void PrepareTextForLabel(out string title, out string subTitle)
        {
            title = "Season Pass";
            subTitle = "All our guides for " + SubscriptionPeriod + " months";
        }

        /// <summary>
        /// grayStart and grayEnd mark the part of the subtitle that stands out (the caller passes them as start and length).
        /// </summary>
        public static void PrepareTextAdventurerButton(string price, out string title, out string subTitle, out int grayStart, out int grayEnd)
        {
            var period = SubscriptionPeriod + " months";
            subTitle = "All our guides for " + period;
            if (string.IsNullOrEmpty(price))
            {
                title = "Buy Season Pass";
                // -1 for both values means there is no span to mark.
                grayStart = -1;
                grayEnd = -1;
            }
            else
            {
                title = "Buy Season Pass " + price;
                // With SubscriptionPeriod 12, period is "12 months", the subtitle is "All our
                // guides for 12 months", grayStart is 19 and grayEnd is 9, which is the length of
                // the span.
                grayStart = subTitle.IndexOf(period, StringComparison.Ordinal);
                grayEnd = period.Length;
            }
        }

        #endregion
    }
}
