using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Util;

using WelriRia;
using WelriRia.Utils.Android;

using MapView.ParseRest;

using Xamarin.InAppBilling;
using static System.Environment;

namespace MapView.Utils
{
    public class GuideUtils
    {
        const string PAID_FILE = "paid.txt";
        const string QUEUED_FILE = "queued.txt";
        /// <summary>
        /// Public so other code touching the paid file can take the same lock; it only orders
        /// access within this process.
        /// </summary>
        public static object PaidFilePathLock = new object();

        //this is a string in case analytics target was changed
        const string INVALID_VALUE = "InvalidValue";

        /// <summary>
        /// Return tiral counter file path
        /// </summary>
        public static string GetTrialFile(int guideId)
        {
            // The file name is the bare guide id with no extension. The folder depends on
            // InternalMode, so switching mode reads a different file and counts from 0.
            if (AppWideCode.InternalMode)
            {
                return Path.Combine(GuidePath.GetFolderFromType(FolderType.AndroidExternalStorage), guideId.ToString());
            }
            else
            {
                return Path.Combine(GuidePath.GetFolderFromType(FolderType.AppSupport), guideId.ToString()); ;
            }
        }

        /// <summary>
        /// Return tiral counter
        /// </summary>
        public static int ReadTrialCounter(int guideId)
        {
            int counter = 0;
            string trialCounterFile = GetTrialFile(guideId);

            // A missing file or a line without a comma counts as 0. The second comma-separated
            // field must parse as Int16: non-numeric text throws FormatException and values above
            // 32767 throw OverflowException.
            if (File.Exists(trialCounterFile))
            {
                string trialCounterStr = File.ReadAllText(trialCounterFile);
                string[] typeAndCounter = trialCounterStr.Split(',');
                if (typeAndCounter.Length > 1)
                {
                    counter = Convert.ToInt16(typeAndCounter[1]);
                }
                else
                {
                    counter = 0;
                }
            }
            else
            {
                counter = 0;
            }
            return counter;
        }

        /// <summary>
        /// Write tiral counter to a file.
        /// </summary>
        public static void WriteTrialCounter(int guideId, int trialCounter)
        {
            string trialCounterFile = GetTrialFile(guideId);
            // Overwrites the file with guideId,counter, e.g. 42,5 for guide 42 at count 5, the
            // format ReadTrialCounter splits.
            File.WriteAllText(trialCounterFile, guideId.ToString() + "," + trialCounter.ToString());
        }

        /// <summary>
        /// Open Paid file, read all Activation Keys and split subscription keys into user and guest keys.
        /// </summary>
        /// <param name="userSubsKeys"></param>
        /// <param name="guestSubsKeys"></param>
        public static void GetSubscriptionKeysFromPaidFile(out List<string> userSubsKeys, out List<string> guestSubsKeys)
        {
            // Both out lists are always created, so callers get empty lists rather than null when
            // no keys are read.
            userSubsKeys = new List<string>();
            guestSubsKeys = new List<string>();
            List<string> licensedGuidesKeys = Activation.ReadAllKeysLessInstallDate();
            if (licensedGuidesKeys != null)
            {
                foreach (string actKey in licensedGuidesKeys)
                {
                    string gName = Activation.GetGuideNameFromKey(actKey);
                    // Only the exact name com.welriria.All Guides counts as a subscription. A user
                    // name in field 8 that is null, empty or whitespace marks a guest key.
                    if (Activation.GetGuideNameFromKey(actKey) == "com.welriria.All Guides")
                    {
                        string userName = Activation.GetFieldFromKey(actKey, 8);
                        //sanity check
                        if (string.IsNullOrEmpty(userName) || string.IsNullOrWhiteSpace(userName))
                        {
                            guestSubsKeys.Add(actKey);
                        }
                        else
                        {
                            userSubsKeys.Add(actKey);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Open Paid file, read all Activation Keys and split guide (non-subscription) keys into user and guest keys.
        /// </summary>
        /// <param name="userGuideKeys"></param>
        /// <param name="guestGuideKeys"></param>
        public static void GetGuideKeysFromPaidFile(out List<string> userGuideKeys, out List<string> guestGuideKeys)
        {
            userGuideKeys = new List<string>();
            guestGuideKeys = new List<string>();
            List<string> licensedGuidesKeys = Activation.ReadAllKeysLessInstallDate();
            if (licensedGuidesKeys != null)
            {
                foreach (string actKey in licensedGuidesKeys)
                {
                    string gName = Activation.GetGuideNameFromKey(actKey);
                    // Complement of GetSubscriptionKeysFromPaidFile: every key not named All
                    // Guides, split by the same field-8 user-name rule.
                    if (Activation.GetGuideNameFromKey(actKey) != "com.welriria.All Guides")
                    {
                        string userName = Activation.GetFieldFromKey(actKey, 8);
                        //sanity check
                        if (string.IsNullOrEmpty(userName) || string.IsNullOrWhiteSpace(userName))
                        {
                            guestGuideKeys.Add(actKey);
                        }
                        else
                        {
                            userGuideKeys.Add(actKey);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Open Paid file, read all Activation Keys, keep only user guide keys and write them back to a file
        /// </summary>
        public static void RemoveGuestGuideLicenses()
        {
            List<string> allLicensedGuidesKeys = Activation.ReadAllKeys();
            List<string> validLicensedGuidesKeys = new List<string>();
            int offset = 1;
            if (allLicensedGuidesKeys != null)
            {
                foreach (string key in allLicensedGuidesKeys)
                {
                    string gName = Activation.GetGuideNameFromKey(key);
                    // Keys from ReadAllKeys are read one field higher than in the
                    // ReadAllKeysLessInstallDate callers: guide name at 3, user name at 9.
                    // Subscription keys are dropped here too, whatever their user name.
                    if (Activation.GetFieldFromKey(key, 2 + offset) != "com.welriria.All Guides")
                    {
                        string userName = Activation.GetFieldFromKey(key, 8 + offset);
                        //sanity check
                        if (!string.IsNullOrEmpty(userName) && !string.IsNullOrWhiteSpace(userName))
                        {
                            validLicensedGuidesKeys.Add(key);
                        }
                    }
                }
            }
            //write valid keys to a file
            lock (PaidFilePathLock)
            {
                // The whole file is replaced, so only user-owned non-subscription keys survive; an
                // empty list leaves an empty paid file.
                File.WriteAllLines(GetPaidFilePath(), validLicensedGuidesKeys);
            }
        }

        /// <summary>
        /// Calculate new end date based on the list of Activation Keys:
        //  - if there are no current keys, compare today with current date and pick the latest;
        //  - if there are current keys (one or more, pick most recent one) compare it with the date in the key
        //  - and get the latest one.
        /// Based on the date pick above, extend it by AppWideCode.SubscriptionPeriod.
        /// Return new end date.
        /// </summary>
        public static DateTime GetNewEndDate(List<string> subsKeys)
        {
            DateTime fallbackDate = Activation.GetTodayDateFromServer().AddMonths(AppWideCode.SubscriptionPeriod);
            DateTime currentKeyEndDate;
            if (subsKeys != null && subsKeys.Count > 0)
            {
                // Every parseable key overwrites the result, so the last key in the list whose
                // field 4 parses decides; unparseable keys are skipped, and a null or empty list
                // yields server today plus the period.
                foreach (string actKey in subsKeys)
                {
                    string actEndDateStr = Activation.GetFieldFromKey(actKey, 4);
                    // Field 4 must be exactly MMddyyyy, e.g. 03152025 for 15 March 2025; with a
                    // SubscriptionPeriod of 12 an unexpired key gives 15 March 2026.
                    if (DateTime.TryParseExact(actEndDateStr, "MMddyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out currentKeyEndDate))
                    {
                        // Expiry is judged by the device clock, while the replacement date is
                        // based on the server's today.
                        if ((DateTime.Now - currentKeyEndDate).TotalSeconds > 0)//current key expired, base new exp date on today
                        {
                            fallbackDate = Activation.GetTodayDateFromServer().AddMonths(AppWideCode.SubscriptionPeriod);
                        }
                        else //get Activation Keys exp date
                        {
                            // AddMonths clamps to the month's last day: 31 January plus one month
                            // gives 28 or 29 February.
                            fallbackDate = currentKeyEndDate.AddMonths(AppWideCode.SubscriptionPeriod);
                        }
                    }
                }
            }
            return fallbackDate;
        }

        /// <summary>
        /// Read Activation Keys one by one and check if any of them is the paid one.
        /// Sample: <email>|...|...|2015-10-23T22:13:37Z|2016-10-23T22:13:37Z|...|...|...|...|<user>|...
        /// </summary>
        public static bool IsPaidFor(string productId)
        {
            if (productId == null) { return false; }

            bool isPaid = false;
            string filePath = GetPaidFilePath();
            lock (PaidFilePathLock)
            {
                if (File.Exists(filePath))
                {
                    string[] paidKeys = File.ReadAllLines(filePath);

                    if (paidKeys != null)
                    {
                        foreach (string key in paidKeys)
                        {
                            JaKey jaKey = Activation.ValidateDecryptedKey(key);
                            DateTime currentTime = Activation.GetTodayDateFromServer();
                            // Forever keys skip the expiry check entirely.
                            if (!jaKey.IsForever)
                            {
                                // TimeSpan.Days truncates toward zero, so a key that expired 23
                                // hours ago gives 0 and still counts as paid; only a full day past
                                // expiry skips it.
                                if ((jaKey.ExpDate - currentTime).Days < 0)
                                {
                                    continue;
                                }
                            }
                            // Only non-trial keys grant access. A valid All Guides key, or the
                            // legacy 1year.low.v2 product, unlocks every productId and is checked
                            // before the exact product match.
                            if (jaKey.ProductId.CompareTo("com.welriria.All Guides") == 0 && jaKey.IsExtendedTrial == false)
                            {
                                isPaid = true;
                                break;
                            }
                            //old version, backward compatibility
                            if (String.Compare(jaKey.ProductId, "com.welriria.1year.low.v2", StringComparison.Ordinal) == 0 && jaKey.IsExtendedTrial == false)
                            {
                                isPaid = true;
                                break;
                            }
                            if (jaKey.ProductId.CompareTo(productId) == 0 && jaKey.IsExtendedTrial == false)
                            {
                                isPaid = true;
                                break;
                            }
                        }
                    }
                }
            }
            return isPaid;
        }

        /// <summary>
        /// Read Activation Keys one by one and delete subscription keys that have no user name (guest keys).
        /// </summary>
        public static void DeleteGuestSubsKeysFromPaidFile()
        {
            List<string> allLicensedGuidesKeys = Activation.ReadAllKeysLessInstallDate();
            List<string> guestSubsKeys = new List<string>();
            foreach (string actKey in allLicensedGuidesKeys)
            {
                string gName = Activation.GetGuideNameFromKey(actKey);
                if (Activation.GetGuideNameFromKey(actKey) == "com.welriria.All Guides")
                {
                    string userName = Activation.GetFieldFromKey(actKey, 8);
                    //sanity check
                    if (string.IsNullOrEmpty(userName) || string.IsNullOrWhiteSpace(userName))
                    {
                        guestSubsKeys.Add(actKey);
                    }
                }
            }
            // Guest keys are collected first and deleted in a second pass, one DeleteWholeKey call
            // each.
            foreach (string admittedKey in guestSubsKeys)
            {
                Activation.DeleteWholeKey(admittedKey);
            }
        }

        /// <summary>
        /// Read Activation Keys one by one and return the paid state of the subscription.
        /// endDate is set to the expiration date of the last key read, or today if there are no keys.
        /// </summary>
        public static PaidState GetSubscriptionPaidState(out DateTime endDate)
        {
            PaidState paidState = PaidState.Unpaid;
            endDate = Activation.GetTodayDateFromServer();
            string filePath = GetPaidFilePath();
            lock (PaidFilePathLock)
            {
                if (File.Exists(filePath))
                {
                    string[] paidKeys = File.ReadAllLines(filePath);

                    if (paidKeys != null)
                    {
                        foreach (string key in paidKeys)
                        {
                            JaKey jaKey = Activation.ValidateDecryptedKey(key);
                            // endDate is overwritten on every key read, so it ends as the ExpDate
                            // of the first non-trial, non-forever All Guides key, or of the last
                            // key in the file when none matches.
                            endDate = jaKey.ExpDate;
                            DateTime currentTime = Activation.GetTodayDateFromServer();
                            // Forever and extended-trial keys never set a state here; a file
                            // holding only those leaves the result Unpaid.
                            if (!jaKey.IsExtendedTrial && !jaKey.IsForever && jaKey.ProductId.CompareTo("com.welriria.All Guides") == 0)
                            {
                                // Days truncates, so a subscription that expired less than a day
                                // ago still reads as PaidForPeriod.
                                if ((jaKey.ExpDate - currentTime).Days >= 0)
                                {
                                    paidState = PaidState.PaidForPeriod;//key - valid
                                    break;
                                }
                                else
                                {
                                    paidState = PaidState.Expired;//key - expired
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return paidState;
        }

        /// <summary>
        /// Check if extended trial key is expired.
        /// </summary>
        public static bool IsExtendedTrialExpired()
        {
            bool isExtendedTrialExpired = false;
            string filePath = GetPaidFilePath();
            lock (PaidFilePathLock)
            {
                if (File.Exists(filePath))
                {
                    string[] paidKeys = File.ReadAllLines(filePath);

                    if (paidKeys != null)
                    {
                        foreach (string key in paidKeys)
                        {
                            JaKey jaKey = Activation.ValidateDecryptedKey(key);
                            DateTime currentTime = Activation.GetTodayDateFromServer();
                            // Trial keys are only considered when the current source code is an
                            // extended one.
                            if (jaKey.IsExtendedTrial && KeyChainUtil.IsExtendedSourceCode())
                            {
                                // Compared to the second, unlike the Days checks elsewhere: a
                                // trial key counts as expired as soon as its ExpDate passes.
                                if ((jaKey.ExpDate - currentTime).TotalSeconds <= 0)
                                {
                                    isExtendedTrialExpired = true;
                                    break;//key - expired
                                }
                            }
                        }
                    }
                }
            }
            return isExtendedTrialExpired;
        }

        /// <summary>
        /// Check if there is an extended trial key.
        /// </summary>
        public static bool IsExtendedTrial()
        {
            bool isExtendedTrial = false;
            string filePath = GetPaidFilePath();
            lock (PaidFilePathLock)
            {
                if (File.Exists(filePath))
                {
                    string[] paidKeys = File.ReadAllLines(filePath);

                    if (paidKeys != null)
                    {
                        foreach (string key in paidKeys)
                        {
                            JaKey jaKey = Activation.ValidateDecryptedKey(key);
                            DateTime currentTime = Activation.GetTodayDateFromServer();
                            // Any trial key counts, expired or not.
                            if (jaKey.IsExtendedTrial)
                            {
                                isExtendedTrial = true;
                                break;
                            }
                        }
                    }
                }
            }
            return isExtendedTrial;
        }

        /// <summary>
        /// Save Activation Key to local Paid file and app's cloud storage (only if saveToParse).
        /// This function is used when a new key is added plus when the key is restored.
        /// </summary>
        /// <param name="keyType">From ParseMessages.MessageType</param>
        public static void SaveActivationKey(ParseMessages.MessageType keyType, 
                                            string actKey,
                                            string amount, 
                                            string currency, 
                                            bool   saveToParse)
        {
            try
            {
                DateTime now = Activation.GetTodayDateFromServer();
                // Each stored line is the save time, a comma, then the key, e.g.
                // 10-23-2015-22-13-37,<key>.
                string guideKey = now.ToString("MM-dd-yyyy-HH-mm-ss") + "," + actKey;//add date plus comma separater
                string filePath = GetPaidFilePath();
                List<string> allPaidLines = new List<string>();
                //remove existing Activation Key if exists from the list and put new line at the beginning of the list
                lock (PaidFilePathLock)
                {
                    if (File.Exists(filePath))
                    {
                        //1. Read existing and remove non-printable characters like '\r', '\n', '\0'
                        //2. Replace all occurrences of actKey (existing key plus new one, if applicable) - there should be only one key
                        List<string> allKeysContentLines = File.ReadLines(filePath).ToList();
                        // Any existing line containing actKey anywhere (ordinal match) is dropped,
                        // so saving the same key again replaces its line instead of adding a
                        // second one. The new line goes at the end, not the beginning.
                        allPaidLines.AddRange(from line in allKeysContentLines
                                              let lineCleaned = line.Replace("\n", "").Replace("\r", "").Replace("\0", "")
                                              where lineCleaned.IndexOf(actKey, StringComparison.Ordinal) < 0
                                              select lineCleaned);
                    }
                }
                if (AppWideCode.InternalMode)
                {
                    LogCat.L("GuideUtils.SaveActivationKey newPaidGuide" + Logging.GetStack());
                }
                allPaidLines.Add(guideKey.Replace("\0", ""));//writeallines adds '\r' at the end of each line, we don't allow to have it as this would append to decrypted string and void decryption.
                // Any exception here or from SaveKeyToParse is swallowed below and logged only in
                // InternalMode; once this write succeeds the key stays on disk even if sending to
                // Parse fails.
                File.WriteAllLines(filePath, allPaidLines);
                if (saveToParse)
                {
                    SaveKeyToParse(keyType, now, actKey, amount, currency);
                }
            }
            catch (Exception exc)
            {
                if (AppWideCode.InternalMode)
                {
                    LogCat.L(exc);
                }
            }
        }

        public static string SavePurchasedGuideKey(string productId, string localizedDescription, string amount, string currency,
                                                    string numberOfDaysActive, string expirationDate)
        {
            // The restored flag is set for a fresh purchase too, before the key is built.
            KeyChainUtil.SetHasRestoredFlag();

            // App id 2 and the current source code. Days active and expiration date pass through
            // as given, and the key is sent to Parse as a Purchase.
            string actKey = Activation.CreateKey("2", productId, numberOfDaysActive, expirationDate, 
                                                KeyChainUtil.GetCurrentSourceCode().ToString(), "", 
                                                localizedDescription, "");
            SaveActivationKey(ParseMessages.MessageType.Purchase, actKey, amount, currency, true);
            return actKey;
        }

        public static void SaveRestoredGuideKey(string productId, string localizedDescription, string amount, string currency)
        {
            KeyChainUtil.SetHasRestoredFlag();

            // Restored keys carry 0 for both days active and expiration date and are sent to Parse
            // as a Restore.
            string actKey = Activation.CreateKey("2", productId, "0", "0",
                                                KeyChainUtil.GetCurrentSourceCode().ToString(), "",
                                                localizedDescription, "");
            SaveActivationKey(ParseMessages.MessageType.Restore, actKey, amount, currency, true);
        }

        /// <summary>
        /// Used in SaveActivationKey.
        /// </summary>
        /// <param name="messageType"></param>
        /// <param name="now">start date</param>
        /// <param name="activationKey"></param>
        /// <param name="amount"></param>
        /// <param name="currency"></param>
        static void SaveKeyToParse(ParseMessages.MessageType messageType, DateTime now, string activationKey, string amount, string currency)
        {
            string deviceId = MiscUtils.GetOsName() + "-" + MiscUtils.GetInternalVersion();
            bool sendAnalytics = false;
            string customAmmount = System.Environment.StackTrace + "->";
            try
            {
                // Null inputs are replaced with InvalidValue so the message can still be built,
                // and are reported once to analytics first. A null activationKey resets the note,
                // dropping the stack trace text.
                if (activationKey == null)
                {
                    customAmmount = "activationKey==null;";
                    activationKey = INVALID_VALUE;//this is a string in case analytics target was changed
                    sendAnalytics = true;
                }
                if (amount == null)
                {
                    customAmmount += "amount=null;";
                    amount = INVALID_VALUE;//this is a string in case analytics target was changed
                    sendAnalytics = true;
                }
                if (currency == null)
                {
                    customAmmount += "currency=null;";
                    currency = INVALID_VALUE;//this is a string in case analytics target was changed
                    sendAnalytics = true;
                }
                if (sendAnalytics)
                {
                    AnalyticsUtils.LogToInsight(null, "GuideUtils.cs", "SaveKeyToParse", customAmmount);
                }
                JaKey jaKey = Activation.ValidateDecryptedKey(activationKey);
                // The end date is sent in the same MM-dd-yyyy-HH-mm-ss form as the start time.
                string endDateStr = jaKey.ExpDate.ToString("MM-dd-yyyy-HH-mm-ss");
                string userName = "";
                string userObjectId = "";
                if (AppWideCode.CurrentUser != null)
                {
                    userName = AppWideCode.CurrentUser.username;
                    userObjectId = AppWideCode.CurrentUser.objectId;
                }
                ParseMessage parseMessage = ParseMessages.CreateParseMessage(  messageType,
                                                        now.ToString("MM-dd-yyyy-HH-mm-ss"),
                                                        deviceId,
                                                        jaKey.Serial.ToString(),//will be overwitten in new key with universal key on the server
                                                        jaKey.ProductId,
                                                        jaKey.DaysActive.ToString(),
                                                        endDateStr,
                                                        jaKey.Source.ToString(),
                                                        jaKey.Reserved1,             //user name
                                                        jaKey.GuideDescription,      //localized description from Apple Store
                                                        jaKey.Reserved3,             
                                                        amount,                      //amount paid, eg 0.99
                                                        currency,
                                                        ParseMessages.EventType.Empty,
                                                        "", "", "", "", "", "", "", "", "",
                                                        "", userName, userObjectId);//last two are user name and object id
                SendToParse.SendToParseInstance.SendKeyToParse(parseMessage);
            }
            catch (Exception exc)
            {
                AnalyticsUtils.LogToInsight(exc, "GuideUtils.cs", "SaveKeyToParse", "exception thrown");
                // Rethrown after logging; SaveActivationKey, the caller shown here, catches it.
                throw;
            }
        }

        /// <summary>
        /// Return full path that is used for iOS SKU when reading/wrting new Activation Keys.
        /// </summary>
        /// <returns></returns>
        public static string GetPaidFilePath()
        {
            return Path.Combine(GuidePath.GetGuidesFolder(), PAID_FILE);
        }

        /// <summary>
        /// Return full path that is used for iOS SKU when there is no internet connection at the time of purchase.
        /// </summary>
        /// <returns></returns>
        public static string GetQueuedFilePath()
        {
            // InternalMode keeps the queue in the docs folder, while the paid file always lives in
            // the guides folder.
            string folder = AppWideCode.InternalMode ? GuidePath.GetDocsPath() : GuidePath.GetGuidesFolder();
            return Path.Combine(folder, QUEUED_FILE);
        }

        /// <summary>
        /// Warning messages say how many time is left to explore AGL. These messages are said over 1 min intervals and are stored in mp3 files.
        /// Checck for message type by current counter, for 0, 5, 10, 15 mins show a warning, for 20+ force user to buy sub. Check if mp3
        /// exists in a Doc/internal folder, return it or or return from resource folder in resource id format.
        /// </summary>
        public static string GetTrialAduioFilePath(int counter)
        {
            string fileFullPath = "";
            string fileName = "";
            // The number in each file name is 20 minus the counter. Counters between the steps
            // (e.g. 3) or negative ones return null, meaning no message at that count.
            if (counter == 0)
            {
                fileName = "trial_20.mp3";
            }
            else if (counter == 5)
            {
                fileName = "trial_15.mp3";
            }
            else if (counter == 10)
            {
                fileName = "trial_10.mp3";
            }
            else if (counter == 15)
            {
                fileName = "trial_5.mp3";
            }
            else if (counter >= 20)
            {
                fileName = "trial_expired.mp3";
            }
            else
            {
                return null;
            }

            string folder = "";
            if (AppWideCode.InternalMode)
            {
                //Before composing resource id file, check for files in ~/Docs
                folder = GuidePath.GetDocsPath();
                fileFullPath = Path.Combine(folder, fileName);
                if (File.Exists(fileFullPath))
                {
                    return fileFullPath;//return from the Docs folder
                }
            }
            folder = GetTrialAudioFolder();
            fileFullPath = Path.Combine(folder, fileName);
            return fileFullPath;//return a resource id
        }

        /// <summary>
        /// The following function makes a one time copy of all guides from pervious version's folder to the new one.
        /// </summary>
        public static void CopyGuidesFromOldFolder()
        {
            if (!AppWideCode.InternalMode)
            {
                string oldDocFolder = GuidePath.GetFolderFromType(FolderType.LibraryCaches);
                string newDocFolder = GuidePath.GetGuidesFolder();
                DirectoryInfo oldDirInfo = new DirectoryInfo(oldDocFolder);
                DirectoryInfo newDirInfo = new DirectoryInfo(newDocFolder);

                // The old folder must exist; EnumerateDirectories throws
                // DirectoryNotFoundException otherwise.
                List<DirectoryInfo> subDirs = new List<DirectoryInfo>(oldDirInfo.EnumerateDirectories());
                List<FileInfo> allGuideFiles = new List<FileInfo>(oldDirInfo.GetFiles());

                // Directories are moved, not copied, and only when the lowercased name contains
                // 'g' or 'all'. Names already present in the new folder stay in the old one, and
                // top-level files are not moved.
                foreach (DirectoryInfo dirInfo in subDirs)
                {
                    //if guide exists in a new Guide folder, skip it
                    if (Directory.Exists(Path.Combine(newDocFolder, dirInfo.Name)))
                    {
                        continue;
                    }
                    //copy guide from an old folder to a new one
                    if (dirInfo.Name.ToLower().IndexOf('g') >= 0 || dirInfo.Name.ToLower().IndexOf("all") >= 0)
                    {
                        // Directory.Move throws IOException if the two folders are on different
                        // volumes.
                        Directory.Move(dirInfo.FullName, Path.Combine(newDocFolder, dirInfo.Name));
                    }
                }
            }
        }

        /// <summary>
        /// Trial audio resources stored as a mp3 resource, return path to the file in to the file.
        /// </summary>
        public static string GetTrialAudioFolder()
        {
            string fileLocation = null;
            fileLocation = Android.Net.Uri.Parse("android.resource://com.welriria.welririaandroid/raw/").ToString();
            return fileLocation;
        }

        /// <summary>
        /// Restore:
        /// This code is primarly used on ios, android implmentation is in-app billing
        /// inventory doesn't have description, we need to get it from parse
        /// Messages <email>||2015-10-28T22:45:07Z|2016-10-28T22:45:07Z|...|...|...|...|<user>.
        /// </summary>
        public static async Task SaveRestoredGuideKeysAsync(IList<Purchase> purchases, Action<bool> onFinish)
        {                                       
            bool success = true;

            //make a list of guide ids; used to abstract away from platform specific collection, e.g. iOS returns NSArray
            if (purchases != null && purchases.Count > 0)
            {
                List<string> guideIdsList = purchases.Select(purchase => purchase.ProductId).ToList();

                try
                {
                    //read guides from Parse
                    var guidesFromParse = await MapView.Data.GuideFromParse.GetGuideListFromParseAsync(
                                                            guideIdsList,
                                                            new System.Threading.CancellationTokenSource());

                    if (AppWideCode.InternalMode)
                    {
                        Log.Debug("logger", "GuideUtils guides from parse read");
                    }

                    // One failure stops the rest; keys saved before it stay saved and onFinish
                    // gets false. Restored keys record amount 0.00 and no currency.
                    foreach (var guideFromParse in guidesFromParse)
                    {
                        SaveRestoredGuideKey(guideFromParse.AppleProductId, // ProductId = apple product id
                                                guideFromParse.Description, // localized description
                                                "0.00", //amount
                                                ""); //currency
                        if (AppWideCode.InternalMode)
                        {
                            Log.Debug("logger", "AppleProductId " + guideFromParse.AppleProductId
                                                + " guideFromParse.Description " + guideFromParse.Description);
                        }
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                }
            }

            if (onFinish != null)
            {
                onFinish(success);
            }
        }

        public static void OnGetItem(Product product)
        {
            string amount;
            string currency;
            // Price is split so amount and currency are recorded separately with the restored key.
            AndroidSpecificUtils.InsertSpaceBetweenCurrencyAndPrice(product.Price, out amount, out currency);
            SaveRestoredGuideKey(product.ProductId,           //sku
                        product.Description,                  //product.Description, product.Title
                        amount,                               //amount
                        currency);                            //currency
            if (AppWideCode.InternalMode)
            {
                LogCat.L("GuideUtils.OnGetItem ProductId " + product.ProductId);
            }
        }

        /// <summary>
        /// Makes request to Parse to find guide and its description.
        /// </summary>
        private static async Task SaveRestoredGuideKeysAsync(string guideId, Action<bool, MapView.Data.GuideFromParse> onFinish)
        {
            bool success = true;
            List<MapView.Data.GuideFromParse> guidesFromParse = null;
            //make a list of guide ids; used to abstract away from platform specific collection, e.g. iOS returns NSArray
            try
            {
                List<string> guideIdsList = new List<string>();
                guideIdsList.Add(guideId);

                //read guides from Parse
                guidesFromParse = await MapView.Data.GuideFromParse.GetGuideListFromParseAsync(
                                                        guideIdsList,
                                                        new System.Threading.CancellationTokenSource());
                if (AppWideCode.InternalMode)
                {
                    Log.Debug("logger", "GuideUtils guides from parse read");
                }
            }
            catch (Exception ex)
            {
                success = false;
            }
            MapView.Data.GuideFromParse guideFromParse = null;
            // Only the first Parse result is used; on failure or no match onFinish gets a null
            // guide.
            if (success && guidesFromParse != null && guidesFromParse.Count > 0)
            {
                guideFromParse = guidesFromParse[0];
            }
            if (onFinish != null)
            {
                onFinish(success, guideFromParse);
            }
        }

        /// <summary>
        /// 1. Get guide description from parse
        /// 2. Save restored key to the disk, but don't insert it to Parse keys table.
        /// actionKey contains original actionKey plus guide record id (at the end)
        /// </summary>
        public static void SaveActivationKey(ParseMessages.MessageType keyType, 
                                             string decryptedKey,
                                             Action postAction)
        {
            JaKey jaKey = Activation.ValidateDecryptedKey(decryptedKey);
            //if description is present, save the key as it is; otherwise get description from parse
            if (!string.IsNullOrEmpty(jaKey.GuideDescription))
            {
                SaveActivationKey(keyType, decryptedKey, "0", "", true);
                return;
            }
            
            //We have a product id (admin app return an entire key)
            //1. Call Parse to get description
            //2. Call SaveRestoredGuideKey to build full actKey (with a valid desc) to save it to a paid guide file
            //  2.1 Add date
            SaveRestoredGuideKeysAsync(jaKey.ProductId, new Action<bool, MapView.Data.GuideFromParse>(
            (bool success, MapView.Data.GuideFromParse guideFromParse) => {
                // Without a Parse match the key keeps its original description.
                if (guideFromParse != null)
                {
                    jaKey.GuideDescription = guideFromParse.Description;
                }
                //build a full key; replace serial with 0 (universal key) and replace source code with current key
                //reserved1 (user name) and reserved3 (little end) are valid (came from admin app)
                string actKey = Activation.CreateKey("2", //app id
                                                jaKey.ProductId,         //sku string
                                                "0",
                                                "0",      //two dates are zero: existing in the key is not valid
                                                KeyChainUtil.GetCurrentSourceCode().ToString(),//replace key source
                                                jaKey.Reserved1,         //user name
                                                jaKey.GuideDescription,  //localized description from Apple Store
                                                jaKey.Reserved3);        //end of key
                // Saved and sent to Parse with amount 0 and no currency.
                SaveActivationKey(keyType, actKey, "0", "", true);
                if (AppWideCode.InternalMode)
                {
                    LogCat.L("GuideUtils.SaveActivationKey actKey saved");
                }
                if (postAction != null)
                {
                    postAction();
                }
            }));
        }
    };
}
