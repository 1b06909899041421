/*
 * Reads startup options into static AppWideCode fields and a few service settings.
 * ReadSettingsFile first resets three tuning values to defaults. It then scans settings.txt in the
 * given folder line by line, matching keywords anywhere in the uppercased line, so one line can
 * trigger several options. The schema version is applied only after the loop. Flags such as
 * INTERNAL_MODE are only ever set to true here, so a repeated call cannot turn them off.
 * ReadGpsSimulationLocations separately reads a list of integers from gps_loc.txt in the public
 * Downloads folder.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace MapView.Utils
{
    class JaSettings
    {
        public static void ReadSettingsFile(string settingsFolder)
        {
            var filePath = Path.Combine(settingsFolder, "settings.txt");
            var exists = File.Exists(filePath);

            // A value of -1 means no version was given.
            int guideSchemaVersion = -1;

            // These defaults are restored on every call, so a value from an earlier read is lost
            // unless the file still sets it. The timeout is in seconds: 43200 for twelve hours.
            AppWideCode.FindGuideDelay = 6000;
            AppWideCode.MinSpeedRegardedAsMoving = 1.78816;
            AppWideCode.LoginMaxNoNetFailTimeout = 60 * 60 * 12; // 12 hours

            // Without the file, only the defaults above change.
            if (File.Exists(filePath))
            {
                var notParsedLines = File.ReadAllLines(filePath);
                foreach (var notParsedLine in notParsedLines)
                {
                    // Uppercasing makes keywords case-insensitive, but numbers are parsed from the
                    // uppercased text. Values that must keep their case are split from
                    // notParsedLine instead.
                    var line = notParsedLine.ToUpper();
                    // Only lines starting with // are skipped; a // later in a line does not stop
                    // matching.
                    if (line.IndexOf("//") == 0)
                    {
                        continue;
                    }

                    if (line.IndexOf("INTERNAL_MODE".ToUpper()) >= 0)
                    {
                        AppWideCode.InternalMode = true;
                    }

                    if (line.IndexOf("DO_LOG".ToUpper()) >= 0)
                    {
                        AppWideCode.DoRoadLog = true;
                    }

                    if (line.IndexOf("EXTENSIVE_LOG".ToUpper()) >= 0)
                    {
                        AppWideCode.ExtensiveDiagnosticLog = true;
                    }

                    if (line.IndexOf("DONT_LOG_TO_PARSE".ToUpper()) >= 0)
                    {
                        AppWideCode.DontLogToParse = true;
                    }

                    // The keyword alone sets 1500, and a number after one space overrides it:
                    // "GAP_LOGGING 3000" gives 3000. With two spaces, the second token is empty,
                    // the parse fails and 1500 stays.
                    if (line.IndexOf("GAP_LOGGING".ToUpper()) >= 0)
                    {
                        AppWideCode.GapLogInterval = 1500;
                        var substrings = line.Split(' ');
                        if (substrings.Length > 1 &&
                            int.TryParse(substrings[1], out var baseIntervalLocal))
                        {
                            AppWideCode.GapLogInterval = baseIntervalLocal;
                        }
                    }

                    if (line.IndexOf("PREVIEW_ZOOM".ToUpper()) >= 0)
                    {
                        var substrings = line.Split(' ');
                        if (substrings.Length > 1 &&
                            int.TryParse(substrings[1], out var zoomLocal))
                        {
                            AppWideCode.PreviewZoom = zoomLocal;
                        }
                    }
                    if (line.IndexOf("GUIDE_SCHEMA_VERSION".ToUpper()) >= 0)
                    {
                        var substrings = line.Split(' ');
                        if (substrings.Length > 1 &&
                            int.TryParse(substrings[1], out var vers))
                        {
                            guideSchemaVersion = vers;
                        }
                    }


                    // Invariant culture makes "MINIMUM_SPEED_MOVING 2.5" parse as 2.5 even where
                    // the device locale uses a decimal comma.
                    if (line.IndexOf("MINIMUM_SPEED_MOVING".ToUpper()) >= 0)
                    {
                        var substrings = line.Split(' ');
                        if (substrings.Length > 1 &&
                            double.TryParse(substrings[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var speedLocal))
                        {
                            AppWideCode.MinSpeedRegardedAsMoving = speedLocal;
                        }
                    }

                    if (line.IndexOf("FIND_GUIDE_DELAY".ToUpper()) >= 0)
                    {
                        var substrings = line.Split(' ');
                        if (substrings.Length > 1 &&
                            int.TryParse(substrings[1], out var delayLocal))
                        {
                            AppWideCode.FindGuideDelay = delayLocal;
                        }
                    }

                    // Uses the same seconds unit as the default; "LOGIN_MAX_NO_NET_FAIL_TIMEOUT
                    // 3600" means one hour.
                    if (line.IndexOf("LOGIN_MAX_NO_NET_FAIL_TIMEOUT".ToUpper()) >= 0)
                    {
                        var substrings = line.Split(' ');
                        if (substrings.Length > 1 &&
                            int.TryParse(substrings[1], out var timeoutLocal))
                        {
                            AppWideCode.LoginMaxNoNetFailTimeout = timeoutLocal;
                        }
                    }

                    // The keyword alone sets the period to 1; no value is read.
                    if (line.IndexOf("SUBSCRIPTION_PERIOD") >= 0)
                    {
                        AppWideCode.SubscriptionPeriod = 1;
                    }

                    if (line.IndexOf("USER_LICENSE_TEST") >= 0)
                    {
                        AppWideCode.UserLicenseClass = "userLicenseTest";
                    }

                    // Replaces the URL and all three keys with the dev set. Clients built earlier
                    // keep the old server.
                    if (line.IndexOf("USE_PARSE_DEV") >= 0)
                    {
                        AppWideCode.JaParseBackEndServer = new ParseBackEndServerParams(
                            "https://dev-api.parse-backend.example/1/",
                            "PARSE_DEV_KEY_1",
                            "PARSE_DEV_KEY_2",
                            "PARSE_DEV_KEY_3");
                    }

                    if (line.IndexOf("DO_INSTANT_LOG") >= 0)
                    {
                        AppWideCode.DoInstantLog = true;
                    }

                    // Keeps the current keys and swaps only the URL. USE_PARSE_DEV on an earlier
                    // line followed by PARSE_SERVER gives the dev keys with the custom URL, while
                    // a later USE_PARSE_DEV would overwrite it again.
                    if (line.IndexOf("PARSE_SERVER") >= 0)
                    {
                        var substrings = notParsedLine.Split(' ');
                        if (substrings.Length > 1)
                        {
                            AppWideCode.JaParseBackEndServer = new ParseBackEndServerParams(
                                substrings[1],
                                AppWideCode.JaParseBackEndServer.ApplicationId,
                                AppWideCode.JaParseBackEndServer.MasterKey,
                                AppWideCode.JaParseBackEndServer.RestKey);
                        }
                    }

                    if (line.IndexOf("GUIDES_SERVER") >= 0)
                    {
                        var substrings = notParsedLine.Split(' ');
                        if (substrings.Length > 1)
                        {
                            WelriRia.Utils.Android.DataService.AMAZON_LINK = substrings[1].TrimEnd('/') + "/guides/";
                            MapView.Data.GuideFromParse.AMAZON_IMAGES_LINK = substrings[1].TrimEnd('/') + "/images/";
                        }
                    }

                    if (line.IndexOf("API_SERVER") >= 0)
                    {
                        var substrings = notParsedLine.Split(' ');
                        if (substrings.Length > 1)
                        {
                            // Always stored with exactly one trailing slash.
                            WelriRia.Core.Helpers.CoreConstants.BaseUrl = substrings[1].TrimEnd('/') + "/";
                        }
                    }

                    // Expects two tokens after the keyword, an SSID and then an address, both
                    // taken from the original-case line.
                    if (line.IndexOf("LOCAL_SERVER") >= 0)
                    {
                        var substrings = notParsedLine.Split(' ');
                        if (substrings.Length > 2)
                        {
                            var localServers = WelriRia.Services.LocalServerCheckServiceDroid.LocalServers;
                            // An identical pair is never added twice, so repeated calls do not
                            // grow the list. New entries go to the front, so later lines end up
                            // ahead of earlier ones and of entries already present.
                            if (!localServers.Exists(s => s.SSID == substrings[1] && s.Address == substrings[2]))
                            {
                                localServers.Insert(0, new WelriRia.Services.LocalServerInfo() { SSID = substrings[1], Address = substrings[2] });
                            }
                        }
                    }
                }
            }

            // Applying this after the loop lets INTERNAL_MODE appear on any line, before or after
            // GUIDE_SCHEMA_VERSION; outside internal mode the version is ignored.
            if (AppWideCode.InternalMode && guideSchemaVersion >= 0)
            {
                AppWideCode.GuideSchemaVersion = guideSchemaVersion;
            }

        }

        /// <summary>
        /// Reads comma-separated numbers. Each non-blank piece keeps only its digit characters
        /// before parsing, so " 12a3" gives 123 and "-5" gives 5. A piece with no digits, or too
        /// many for an int, is skipped.
        /// </summary>
        public static int[] ReadGpsSimulationLocations()
        {
            var res = new List<int>();
            var filePath = Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath, "gps_loc.txt");
            // A missing or unreadable file ends in the catch, and the method returns an empty
            // array, since nothing is added before the whole file has been read.
            try
            {
                using (var sr = new StreamReader(filePath))
                {
                    var raw = sr.ReadToEnd();
                    var split = raw.Split(',');
                    var currentNumberString = "";
                    for (var i = 0; i < split.Length; i++)
                    {
                        if (string.IsNullOrEmpty(split[i]) || string.IsNullOrWhiteSpace(split[i]))
                        {
                            continue;
                        }

                        currentNumberString = "";
                        for (var j = 0; j < split[i].Length; j++)
                        {
                            if (Char.IsDigit(split[i][j]))
                            {
                                currentNumberString += split[i][j];
                            }
                        }

                        var success = int.TryParse(currentNumberString, out var val);
                        if (success)
                        {
                            res.Add(val);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // not important
            }
            return res.ToArray();
        }
    }
}
