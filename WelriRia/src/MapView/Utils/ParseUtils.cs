/*
 * Talks to the backend through JaRestClient requests to sign users in, up and out, check the
 * session and read or update license and user records. It also reconciles license keys in the
 * local paid file through Activation. The main path is CheckCurrentUserAndUpdateLicensesAsync,
 * which calls IsUserValidAsync to refresh AppWideCode.CurrentUser from its session token. When the
 * user is valid, it runs UpdateKeysAsync to fetch that user's licenses, stamp end dates on All
 * Guides licenses, tag keys with the user's objectId and replace server-sourced keys in the paid
 * file. The methods share AppWideCode.CurrentUser and StateData.State, and they report through the
 * static LicensesChanged event.
 */
using System;
using Android.Views;
using MapView.ParseRest;
using System.Threading.Tasks;
using System.Threading;
using RestSharp;
using System.Security.Cryptography;
using Android.Widget;
using Xamarin.InAppBilling;
using WelriRia.Utils;
using Android.App;
using Android.Runtime;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Locations;
using Android.Provider;
using Android.Content;
using System.Globalization;
using System.Timers;
using MapView.Data.Repository.InternalDataModels;
using MapView.Data.Repository;

namespace MapView.Utils 
{
    internal class ParseUtils
    {
        public static int MAX_RETRIES = 2;

        public static int ERROR_LICENSE_NOT_CREATED        = 1;
        public static int ERROR_USER_NOT_UPDATED_WITH_NEW_LICENSE = 2;

        /// <summary>
        /// The event is static, so its handlers are shared by all instances. OnChanged raises it
        /// with the calling instance as the sender.
        /// </summary>
        public static event LicensesChangedEventHandler LicensesChanged;

        protected virtual void OnChanged(EventArgs e)
        {
            if (LicensesChanged != null)
                LicensesChanged(this, e);
        }

        /// <summary>
        /// currentUser.userLicenseId must be non-null because Split is called on it directly.
        /// UpdateKeysAsync turns a null value into an empty string before calling this method.
        /// </summary>
        public static async Task<List<UserLicenseJson>> GetUserLicensesFromParseAsync(JaUserJson currentUser)
        {
            List<UserLicenseJson> userLicensesList = new List<UserLicenseJson>();

            // this will work to retrieve all tokens with and without extra commas - duing tests we came across some where the final key file had an extra comma at the end
            List<string> getSeparatedIdsList = new List<string>(currentUser.userLicenseId.Split(','));
            List<string> onlyKeyIds = new List<string>();
            // Example: a,,b, plus a blank piece keeps only a and b. An empty userLicenseId yields
            // no ids, so GetLicensesByIdAsync returns an empty list without sending a request.
            foreach (string subStr in getSeparatedIdsList)
            {
                if (!string.IsNullOrEmpty(subStr) && !string.IsNullOrWhiteSpace(subStr))
                    onlyKeyIds.Add(subStr);
            }

            List<UserLicenseJson> tempLicenses = await GetLicensesByIdAsync(onlyKeyIds);
            userLicensesList = tempLicenses;
                       
            return userLicensesList;
        }

        /// <summary>
        /// Fetches license rows whose objectId or userLicenseId is in the given ids. Returns an
        /// empty list for null or empty input and for any non-OK status. Each id in the caller's
        /// list is trimmed in place.
        /// </summary>
        public static async Task<List<UserLicenseJson>> GetLicensesByIdAsync(List<string> licenseKeyIds)
        {
            List<UserLicenseJson> licenses = new List<UserLicenseJson>();
            if (licenseKeyIds != null && licenseKeyIds.Count > 0)
            {
                JaRestClient client = JaRestClient.CreateClientForClass(AppWideCode.UserLicenseClass);
                JaRestRequest request = new JaRestRequest(20000);

                // Builds the JSON array by concatenation: ids abc and ' def ' become
                // ["abc","def"]. Ids are quoted but not escaped, so they must not contain quotes
                // or backslashes.
                string licensesArr = "[";
                for (int licenseIdCounter = 0; licenseIdCounter < licenseKeyIds.Count; licenseIdCounter++)
                {
                    licenseKeyIds[licenseIdCounter] = licenseKeyIds[licenseIdCounter].Trim();
                    licensesArr = licensesArr + "\"" + licenseKeyIds[licenseIdCounter] + "\"";
                    if (licenseIdCounter < licenseKeyIds.Count - 1)
                        licensesArr = licensesArr + ",";
                }
                licensesArr = licensesArr + "]";

                string objectIdStr  = "{\"objectId\":{\"$in\":" + licensesArr + "}}";
                string license = "{\"userLicenseId\":{\"$in\":" + licensesArr + "}}";
                // The $or clause matches a row by either its objectId or its userLicenseId, so the
                // user's stored id list may hold either kind of id.
                string queryString = "{\"$or\":[" + objectIdStr + "," + license + "]}";
                request.AddQueryParameter("where", queryString);

                Uri uri = client.BuildUri(request);

                IRestResponse response = await client.ExecuteTaskAsync(request);
                Uri debugUri = JaRestClient.BuildDebugUri(client, request);
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    licenses = RestParser.ParseJsonObjects<UserLicenseJson>(response.Content);
                }
            }

            return licenses;
        }

        /// <summary>
        /// Uses the same id trimming and array building as GetLicensesByIdAsync. It matches on
        /// objectId only and keeps rows whose notActive is false or null.
        /// </summary>
        public static async Task<List<UserLicenseJson>> GetActiveLicenseKeysFromParseAsync(List<string> licenseKeyIds)
        {
            List<UserLicenseJson> licenses = new List<UserLicenseJson>();
            if (licenseKeyIds != null && licenseKeyIds.Count > 0)
            {
                JaRestClient client = JaRestClient.CreateClientForClass(AppWideCode.UserLicenseClass);
                JaRestRequest request = new JaRestRequest(20000);

                string licensesArr = "[";
                for (int licenseIdCounter = 0; licenseIdCounter < licenseKeyIds.Count; licenseIdCounter++)
                {
                    licenseKeyIds[licenseIdCounter] = licenseKeyIds[licenseIdCounter].Trim();
                    licensesArr = licensesArr + "\"" + licenseKeyIds[licenseIdCounter] + "\"";
                    if (licenseIdCounter < licenseKeyIds.Count - 1)
                        licensesArr = licensesArr + ",";
                }
                licensesArr = licensesArr + "]";
                string queryString = "{\"objectId\":{\"$in\":" + licensesArr + "},\"notActive\":{\"$in\":[false, null]}}";
                request.AddQueryParameter("where", queryString);
                IRestResponse response = await client.ExecuteTaskAsync(request);
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    licenses = RestParser.ParseJsonObjects<UserLicenseJson>(response.Content);
                }
            }

            return licenses;
        }

        /// <summary>
        /// Deletes each paid-file key whose source field (field 8) splits on a dash and has "1" as
        /// its first part. This is the form UpdateKeysAsync writes for server licenses, and the
        /// match looks only at that prefix.
        /// </summary>
        public static void DeleteUserSubsKeysFromPaidFile(string objectId)
        {
            List<string> keysList = Activation.ReadAllKeysLessInstallDate();
            List<string> keysToDelete = new List<string>();
            foreach (string key in keysList)
            {
                string source = Activation.GetFieldFromKey(key, 8);
                string[] sourceParts = source.Split('-');
                // Example: source 1-Ab12 is deleted, while 2-Ab12 and a bare 1 with no dash are
                // kept.
                if (sourceParts.Length > 1 && string.CompareOrdinal(sourceParts[0], "1") == 0)
                    keysToDelete.Add(key);
            }
            foreach (string key in keysToDelete)
            {
                Activation.DeleteWholeKey(key);
            }
        }

        /// <summary>
        /// JsonConvert.ToString quotes and escapes the username, so a name containing a quote still
        /// produces a valid where clause. cts must be non-null. The result is empty when the
        /// response is null or not OK.
        /// </summary>
        public static async Task<List<JaUserJson>> GetParseUserByUsername(string username, CancellationTokenSource cts)
        {
            List<JaUserJson> retval = new List<JaUserJson>();
            JaRestClient client = JaRestClient.CreateClientForSignUp(true);

            // use routine that will find user by username
            JaRestRequest request = new JaRestRequest(20000);
            string queryParam = "{\"username\":" + JsonConvert.ToString(username) + "}";
            request.AddQueryParameter("where", queryParam);
            IRestResponse response = await client.ExecuteTaskAsync(request, cts.Token);
            if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                retval = RestParser.ParseJsonObjects<JaUserJson>(response.Content);
            }
            return retval;
        }                                     

        /// <summary>
        /// Does nothing when there is no current user. The order of steps matters: fetch the
        /// licenses, stamp end dates, tag the keys with the objectId, purge the old server keys
        /// from the paid file, and then save what RemoveOldLicensesForObjectId returns.
        /// </summary>
        public static async Task UpdateKeysAsync()
        {
            // if valid retrieve licenses and user data from Parse
            if (AppWideCode.CurrentUser != null)
            {
                if (AppWideCode.CurrentUser.userLicenseId == null)
                {
                    AppWideCode.CurrentUser.userLicenseId = "";
                }

                List<UserLicenseJson> parseLicenseList = await GetUserLicensesFromParseAsync(AppWideCode.CurrentUser);
                List<UserLicenseJson> allGuidesLicensesList = new List<UserLicenseJson>();
                // getting list of all keys for current user 
                List<string> licenseKeysList = parseLicenseList.Select(license => license.licenseKey).ToList();

                // update the endDates for parse licenses
                foreach(UserLicenseJson license in parseLicenseList)
                {
                    // check if this is a All Guides license
                    string guideName = Activation.GetGuideNameFromKey(license.licenseKey);
                    // Only keys that decode to exactly this guide name are passed on for end-date
                    // stamping.
                    if(guideName == "com.welriria.All Guides")
                        allGuidesLicensesList.Add(license);
                }
                await UpdateLicensesEndDateAsync(allGuidesLicensesList);

                // insert the current user's objectId into the source field of each key
                for (int licenseCounter = 0; licenseCounter < licenseKeysList.Count; licenseCounter++)
                {
                    // Example: objectId Ab12 gives the source field 1-Ab12, the form that
                    // DeleteUserSubsKeysFromPaidFile matches.
                    string userIdField = "1-" + AppWideCode.CurrentUser.objectId;
                    licenseKeysList[licenseCounter] = Activation.InsertInKey(licenseKeysList[licenseCounter], 
                                                                             8, 
                                                                             userIdField);
                }

                // delete all server license keys from paid file
                DeleteUserSubsKeysFromPaidFile(AppWideCode.CurrentUser.objectId);
                
                // delete keys that are no longer relevant, for example the user id changed
                List<string> removedLicensesForObjId = Activation.RemoveOldLicensesForObjectId(licenseKeysList, AppWideCode.CurrentUser.objectId);
                // This saving step runs after the purge above, so the keys saved here are not
                // removed by that purge in this pass.
                foreach(string licKey in removedLicensesForObjId)
                {
                    GuideUtils.SaveActivationKey(ParseMessages.MessageType.Activation, licKey, "0", "", false);
                }
            }         
        }

        /// <summary>
        /// Only licenses with a blank licenseEndDate are considered. The same sequence is returned,
        /// with the changed items altered in place.
        /// </summary>
        public static async Task<IEnumerable<UserLicenseJson>> UpdateLicensesEndDateAsync(IEnumerable<UserLicenseJson> parseLicensesJson)
        {
            List<UserLicenseJson> licensesToUpdate = new List<UserLicenseJson>();
            foreach (UserLicenseJson license in parseLicensesJson)
            {
                if (string.IsNullOrEmpty(license.licenseEndDate) || string.IsNullOrWhiteSpace(license.licenseEndDate))
                {
                    JaKey dksKey = Activation.ValidateDecryptedKey(license.licenseKey);
                    if (dksKey.ValidationResult == KeyValidationResult.Valid || dksKey.ValidationResult == KeyValidationResult.AlreadyExpired)
                    {
                        // A key that is Valid or AlreadyExpired and has DaysActive above zero gets
                        // the server's today plus DaysActive, formatted as MMddyyyy with no
                        // separators. That date is inserted as key field 4. Keys with zero or
                        // negative DaysActive are left unchanged.
                        if (dksKey.DaysActive > 0)
                        {
                            string endDate;
                            DateTime startDate = Activation.GetTodayDateFromServer();
                            license.licenseEndDate = startDate.AddDays(dksKey.DaysActive).ToString("MMddyyyy");                        
                            endDate = license.licenseEndDate;
                            if (endDate != null)
                            {
                                string defaultKey = license.licenseKey;
                                string keyWithEndDate = Activation.InsertInKey(defaultKey, 4, endDate);
                                license.licenseKey = keyWithEndDate;
                            }
                            licensesToUpdate.Add(license);
                        }
                    }
                }
            }

            // update parse userLicense
            if (licensesToUpdate.Count > 0)
            {
                // Only the licenses stamped above are written back.
                await WriteLicensesToParseAsync(licensesToUpdate, new CancellationTokenSource());
            }
            
            return parseLicensesJson;
        }

        /// <summary>
        /// Sends one PUT per license, in sequence, to that license's objectId using the current
        /// user's session token, so AppWideCode.CurrentUser must be non-null. notActive is set to
        /// true on each license before it is sent. The result turns false once a checked response
        /// has a non-OK status, and it stays true for an empty list.
        /// </summary>
        public static async Task<bool> WriteLicensesToParseAsync(IEnumerable<UserLicenseJson> licenseList, CancellationTokenSource cts)
        {
            IRestResponse licenseUpdateResponse = null;            
            bool retval = true;
            foreach (UserLicenseJson license in licenseList)
            { 
                JaRestClient licenseUpdateClient = JaRestClient.CreateClientForObjectUpdate(AppWideCode.CurrentUser.sessionToken, AppWideCode.UserLicenseClass, license.objectId, true);
                JaRestRequest licenseUpdateRequest = new JaRestRequest(20000);
                licenseUpdateRequest.Method = Method.PUT;
                license.notActive = true;
                licenseUpdateRequest.AddJsonBody(license);
                try
                {
                    licenseUpdateResponse = await licenseUpdateClient.ExecuteTaskAsync(licenseUpdateRequest, new CancellationTokenSource().Token);
                }
                catch (TaskCanceledException ex)
                {
                    
                }
                if (licenseUpdateResponse != null && licenseUpdateResponse.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    retval = false;
                }              
            }
            return retval;
        }

        /// <summary>
        /// Returns Valid only when a non-blank session token exists and the server returns a user.
        /// A missing user, a blank token or a failed lookup all leave Unknown.
        /// </summary>
        public static async Task<UserStatus> IsUserValidAsync()
        {
            UserStatus retval = UserStatus.Unknown;

            if (AppWideCode.CurrentUser != null && !string.IsNullOrEmpty(AppWideCode.CurrentUser.sessionToken) && !string.IsNullOrWhiteSpace(AppWideCode.CurrentUser.sessionToken)) {
			
                JaUserJson tempUser = await GetCurrentUserFromParseAsync(AppWideCode.CurrentUser.sessionToken, new CancellationTokenSource());
                if (tempUser != null)
                {
                    // The fetched user replaces AppWideCode.CurrentUser, so a following
                    // UpdateKeysAsync sees the server's userLicenseId and objectId.
                    AppWideCode.CurrentUser = tempUser;
                    retval = UserStatus.Valid;
                }
            }

            return retval;
        }

        /// <summary>
        /// Sends a GET for the user tied to the session token. cts must be non-null. Returns null
        /// on cancellation or on any non-OK response.
        /// </summary>
        public static async Task<JaUserJson> GetCurrentUserFromParseAsync(string sessionToken, CancellationTokenSource cts)
        {
            JaUserJson retval = null;
            JaRestClient client = JaRestClient.CreateClientForCurrentParseUser(sessionToken);

            JaRestRequest request = new JaRestRequest(20000);
            request.Method = Method.GET;

            IRestResponse responseForCurrentUser = null;
            try
            {
                responseForCurrentUser = await client.ExecuteTaskAsync(request, cts.Token);
            }
            catch (TaskCanceledException ex)
            {
                
            }
            if (responseForCurrentUser != null && responseForCurrentUser.StatusCode == System.Net.HttpStatusCode.OK)
            {
                retval = RestParser.ParseJsonUser(responseForCurrentUser.Content);
            }

            return retval;
        }

        /// <summary>
        /// Converts only the first subscription key found in the paid file. Fields 4, 2 and 7 of
        /// that key are copied into a new key that carries the current source code. The new key is
        /// uploaded, and then the guest subscription keys are deleted. The method is async void, so
        /// callers cannot await it.
        /// </summary>
        public static async void ConvertSubsFileKeyToParseKey()
        {
            string licenseString = "";
            string subsKey = "";
            
            GuideUtils.GetSubscriptionKeysFromPaidFile(out _, out List<string> guidePaidFileSubsKeys);
            if (guidePaidFileSubsKeys != null && guidePaidFileSubsKeys.Count > 0)
            {
                subsKey = Activation.GetFieldFromKey(guidePaidFileSubsKeys[0], 4);
                string licenseType = Activation.GetFieldFromKey(guidePaidFileSubsKeys[0], 2);
                string subDefKey = Activation.GetFieldFromKey(guidePaidFileSubsKeys[0], 7);
                licenseString = Activation.CreateKey("2", 
                                                     licenseType,
                                                     "0", 
                                                     subsKey,
                                                     KeyChainUtil.GetCurrentSourceCode().ToString(),
                                                     "",
                                                     subDefKey, "");
                await ServerUtils.CreateUserLicenseAsync(licenseString, subsKey);
                GuideUtils.DeleteGuestSubsKeysFromPaidFile();
            }
        }

        /// <summary>
        /// Uploads one new key per guide key, each with "0" where the subscription key converter
        /// puts field 4. The uploads run one at a time. The method always returns 0.
        /// </summary>
        public static async Task<int> ConvertGuideKeyToParseKey()
        {
            string licenseString = "";           
            GuideUtils.GetGuideKeysFromPaidFile(out _, out List<string> guidePaidFileGuideKeys);
            if (guidePaidFileGuideKeys != null && guidePaidFileGuideKeys.Count > 0)
            {
                foreach (string grKey in guidePaidFileGuideKeys)
                {                    
                    string licenseType = Activation.GetFieldFromKey(grKey, 2);
                    string grDefKey = Activation.GetFieldFromKey(grKey, 7);
                    licenseString = Activation.CreateKey("2", 
                                                         licenseType,
                                                         "0", 
                                                         "0",
                                                         KeyChainUtil.GetCurrentSourceCode().ToString(),
                                                         "", 
                                                         grDefKey, 
                                                         "");
                    await ServerUtils.CreateUserLicenseAsync(licenseString, "0");
                }
                // Runs once after all uploads finish, and only when guide keys were found.
                GuideUtils.RemoveGuestGuideLicenses();
            }

            return 0;
        }

        /// <summary>
        /// Exceptions from the validity check and from the key update are caught, so OnChanged is
        /// still raised after every check.
        /// </summary>
        public async Task CheckCurrentUserAndUpdateLicensesAsync()
        {
            Logger.Log(Lg.SigninCheck, "Check if user is still valid", false);
            UserStatus userStatus = UserStatus.Unknown;
            try
            {
                userStatus = await ParseUtils.IsUserValidAsync();
                if (userStatus == UserStatus.Valid)
                {
                    Logger.Log(Lg.SigninCheck, "User valid, update keys", false);
                    await ParseUtils.UpdateKeysAsync();
                    // Stored in local time with the same pattern that TryParseExact reads below,
                    // so changing one pattern requires changing the other.
                    StateData.State.LastSuccesfullSignIn = DateTime.Now.ToString("MM-dd-yyyy-HH-mm-ss");
                    InternalDataSingleton.Save(StateData.State);
                }
                else if (userStatus == UserStatus.NotExist)
                {
                    Logger.Log(Lg.SigninCheck, "User not existing, delete keys", false);
                    LogOutAsync();
                }
                else if (userStatus == UserStatus.Unknown)
                {
                    Logger.Log(Lg.SigninCheck, "User status not known, probably no network", false);
                }
            }
            catch (Exception ex) 
            {
            }

            // if the network is functioning and user retrieve is successful,the checks above will not be triggered
            if (userStatus != UserStatus.Valid)
            {
                // This block is reached whenever the status is not Valid, including when an
                // exception occurs before IsUserValidAsync returns. An exception inside
                // UpdateKeysAsync leaves the status Valid and skips this block.
                Logger.Log(Lg.SigninCheck, "Cant connect to server or no user, trying to calculate last succesfull sign in->" + StateData.State.LastSuccesfullSignIn, false);
                DateTime lastSuccessfullSignIn;
                bool lastSuccessfullSignInExists = DateTime.TryParseExact(StateData.State.LastSuccesfullSignIn, "MM-dd-yyyy-HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out lastSuccessfullSignIn);
                if (lastSuccessfullSignInExists)
                {
                    Logger.Log(Lg.SigninCheck, "Check period since last succesfull signin which was on " + lastSuccessfullSignIn.ToString("MM-dd-yyyy-HH-mm-ss"), false);
                    // TotalMinutes is compared with AppWideCode.LoginMaxNoNetFailTimeout, so that
                    // setting is read in minutes here. The outcome is only logged. If the stored
                    // value does not parse, no comparison is made.
                    double timeSinceLastSuccessfulSignIn = (Activation.GetTodayDateFromServer() - lastSuccessfullSignIn).TotalMinutes;
                    if (!(timeSinceLastSuccessfulSignIn > AppWideCode.LoginMaxNoNetFailTimeout))
                        Logger.Log(Lg.SigninCheck, "Less than 30 days since last succesfull sign in, Do not log out", false);
                }
            }
            OnChanged(EventArgs.Empty);            
        }
                               
        /// <summary>
        /// Deletes the server-sourced paid-file keys and posts a logout with the current session
        /// token. Unlike SignOutUserAsync, it leaves AppWideCode.CurrentUser in place.
        /// </summary>
        async void LogOutAsync()
        {
            if (AppWideCode.CurrentUser != null)
            {
                // delete keys 
                DeleteUserSubsKeysFromPaidFile(AppWideCode.CurrentUser.objectId);

                // make rest call to logout user at parse server in the background
                JaRestClient client = JaRestClient.CreateClientForLogout(AppWideCode.CurrentUser.sessionToken);
                JaRestRequest request = new JaRestRequest(20000);
                request.Method = Method.POST;
                IRestResponse response = await client.ExecuteTaskAsync(request);
            }
        }

        public static void SignOutUserAsync()
        {
            if (AppWideCode.CurrentUser != null)
            {
                DeleteUserSubsKeysFromPaidFile(AppWideCode.CurrentUser.objectId);

                // make rest call to logout user at parse server in the background
                string oldSessionToken = AppWideCode.CurrentUser.sessionToken;
                // The token is copied before ResetCurrentUser so that the logout request still has
                // it after the reset.
                AppWideCode.ResetCurrentUser();
                JaRestClient client = JaRestClient.CreateClientForLogout(oldSessionToken);
                JaRestRequest request = new JaRestRequest(20000);
                request.Method = Method.POST;
                // The callback ignores the response, and the method returns without waiting for
                // the request to finish.
                var asyncHandle = client.ExecuteAsync(request, response =>
                {
                    // do nothing
                });
            }
        }

        /// <summary>
        /// Sends the username and password as query parameters. Returns null if the request is
        /// cancelled; otherwise it returns the raw response for the caller to check.
        /// </summary>
        public static async Task<IRestResponse> SignInAsync(string username, string password, CancellationToken ct)
        {
            IRestResponse response = null;

            JaRestClient client = JaRestClient.CreateClientForLogin(true);
            JaRestRequest request = new JaRestRequest(20000);
            request.AddQueryParameter("username", username);
            request.AddQueryParameter("password", password);
            try
            {
                 response = await client.ExecuteTaskAsync(request, ct);
            }
            catch (TaskCanceledException ex)
            {
                
            }
            return response;
        }

        /// <summary>
        /// Posts the user object as a JSON body. Returns null on cancellation.
        /// </summary>
        public static async Task<IRestResponse> SignUpAsync(JaUserForSignUp user, CancellationToken ct)
        {
            IRestResponse responseForSignUp = null;
            JaRestClient restClientForSignUp = JaRestClient.CreateClientForSignUp(true);
            JaRestRequest restRequestForSignUp = new JaRestRequest(20000);
            restRequestForSignUp.Method = Method.POST;
            restRequestForSignUp.AddJsonBody(user);
            Uri debugUri = JaRestClient.BuildDebugUri(restClientForSignUp, restRequestForSignUp);
            try
            {
                responseForSignUp = await restClientForSignUp.ExecuteTaskAsync(restRequestForSignUp, ct);
            }
            catch (TaskCanceledException ex)
            {
                
            }
            return responseForSignUp;
        }

        /// <summary>
        /// The client is built from objectId alone. Returns null on cancellation.
        /// </summary>
        public static async Task<IRestResponse> RetrieveParseObject(string className, string objectId, CancellationToken ct)
        {
            IRestResponse responseForRetrieve = null;
            JaRestClient restClientForRetreive = JaRestClient.CreateClientForUserRetrieval(objectId);
            JaRestRequest restRequestForRetreive = new JaRestRequest(20000);
            restRequestForRetreive.Method = Method.GET;
            try
            {
                responseForRetrieve = await restClientForRetreive.ExecuteTaskAsync(restRequestForRetreive, ct);
            }
            catch (TaskCanceledException ex)
            {
                
            }

            return responseForRetrieve;
        }

        /// <summary>
        /// Looks up the user by username, registers this device if its id is not yet listed, and
        /// reports whether the device count exceeds the limit.
        /// </summary>
        public static async Task<bool> CheckMaxAllowedDevices(string username)
        {
            bool moreThanAllowed = false;
             List<JaUserJson> parseUserList = await GetParseUserByUsername(username, new CancellationTokenSource());
            if (parseUserList != null && parseUserList.Count > 0)
            {
                string activatedDevices = string.IsNullOrEmpty(parseUserList[0].activatedDeviceIds) ? "" : parseUserList[0].activatedDeviceIds;
                List<string> currentDevices = new List<string>(activatedDevices.Split(','));
                int userDevicesCount = 0;
                int.TryParse(parseUserList[0].activatedDevicesCount, out userDevicesCount);
                int activatedDevicesCountOverride = 0;
                int.TryParse(parseUserList[0].activatedDevicesCountOverride, out activatedDevicesCountOverride);
                // At least 3 devices are allowed, and a larger override raises the limit. A count
                // that fails to parse is treated as 0.
                int maxAllowedDevices = Math.Max(3, activatedDevicesCountOverride);
                List<string> currDevFound = currentDevices.FindAll(c => c == MiscUtils.GetDeviceId());
                // Example: with ids d1,d2, count 2 and current device d3, the list becomes
                // d1,d2,d3 and the count becomes 3. That equals the limit of 3, so the result
                // stays false.
                if (currDevFound == null || currDevFound.Count == 0)
                {
                    // add current device to current list
                    string comma = ",";
                    if (string.IsNullOrWhiteSpace(activatedDevices))
                        comma = "";
                    activatedDevices = activatedDevices + comma + MiscUtils.GetDeviceId();
                    userDevicesCount++;

                    // update user activation devices
                    JaRestClient client = JaRestClient.CreateClientForUserUpdate(AppWideCode.CurrentUser.sessionToken, AppWideCode.CurrentUser.objectId);
                    JaRestRequest request = new JaRestRequest(20000);
                    request.Method = Method.PUT;
                    // The update targets AppWideCode.CurrentUser, which must be non-null. The
                    // count sent is already incremented. A failed update is ignored and does not
                    // change the result.
                    JaUserForDeviceId tmpUser = new JaUserForDeviceId { activatedDeviceIds = activatedDevices, activatedDevicesCount = userDevicesCount.ToString() };
                    request.AddJsonBody(tmpUser);
                    IRestResponse response = null;
                    try
                    {
                        response = await client.ExecuteTaskAsync(request, new CancellationToken());
                    }
                    catch (Exception ex)
                    {

                    }
                }
                if (userDevicesCount > maxAllowedDevices)
                    moreThanAllowed = true;
            }
            return moreThanAllowed;
        }
    }
}
