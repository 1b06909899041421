/*
 * Validates and manages comma-separated license keys stored one per line in the paid-guides file,
 * and turns a scanned or typed key into a stored license. Stored lines may carry a leading install
 * timestamp, so most readers detect it with IsKeyWithDate and shift every field index by one.
 * ValidateDecryptedKey is the core check: ProcessQrCode, the sort helpers, the extended-trial
 * helpers and the comparer all call it repeatedly on raw lines. File reads and rewrites take
 * GuideUtils.PaidFilePathLock separately, so a delete is a read followed by a full rewrite, and
 * lines without the marker string are not written back.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Widget;
using System.Linq;
using System.IO;
using Android.Content;
using System.Globalization;
using WelriRia;
using WelriRia.Screens;
using MapView.Data.Repository.Models;
using static MapView.Utils.ParseMessages;

namespace MapView.Utils
{
	public class Activation
	{
		/// <summary>
		/// Field positions for a key with no leading install date; a dated key shifts each of them
		/// by one.
		/// </summary>
		public const int UNIQUE_STRING_INDEX = 0;
		public const int SERIAL_NUMBER_INDEX = 1;
		public const int GUIDE_NAME_INDEX = 2;
		public const int DAYS_ACTIVE_INDEX = 3;
		public const int EXPIRATION_DATE_INDEX = 4;
		public const int ACTIVATION_SOURCE_INDEX = 5;
		public const int EXTENDED_TRIAL_INDEX = 6;
        public const int GUIDE_DESCRIPTION_INDEX = 7;
        public const int RESERVED_3_INDEX = 8;
		
		/// <summary>
		/// Equals the nine fields that CreateKey joins: the marker plus its eight arguments.
		/// </summary>
		public const int MIN_LEN = 9;

		public const string UNIQUE_JA_STRING = "m6fmW6ek";	
		public const string APP_STORE_SERIAL_NUM = "2";
		public const string KEY_SOURCE_APP_STORE = "1";
		public const string KEY_CODE_FROM_CARD = "2";
		public const string ALL_GUIDES = "com.welriria.All Guides";
		public const string ALL_GUIDES_ID = "0";
		public const int IS_EXTENDED_TRIAL = 1;

		/// <summary>
		/// Fields are joined verbatim, so a value containing a comma adds an extra field and shifts
		/// every later index.
		/// </summary>
		public static string CreateKey(string serialNumber, string guideName, string numberOfDaysActive, string expirationDate, 
		                               string keySource, string reserved1, string reserved2, string reserved3)
		{
			return UNIQUE_JA_STRING + "," + 
				serialNumber + "," + 
				guideName + "," + 
				numberOfDaysActive+ "," + 
				expirationDate + "," + 
				keySource + "," + 
				reserved1 + "," +
				reserved2 + "," +
				reserved3;
		}

		/// <summary>
		/// Replaces one raw split position with no install-date shift, so callers pass the index
		/// for the layout the key actually has. A null input or an out-of-range field yields an
		/// empty string rather than the original key.
		/// </summary>
		public static string InsertInKey(string key, int field, string newValue)
		{	
			string strRet = "";
			if (key == null || newValue == null)
				return strRet;
			
			string[] keyItems = key.Split (',');
			if (field < keyItems.Length) 
			{
				keyItems [field] = newValue;
				strRet = string.Join (",", keyItems);
			}
			return strRet;
		}

		public static JaKey ValidateEncryptedKey (string key)
		{
			// A null result from Decrypt is reported as InvalidKey, with EncryptedKey still
			// recorded on the result.
			string decryptedKey = CryptographicUtils.Decrypt (key);
			if (decryptedKey == null) {
				return new JaKey { EncryptedKey = key, ValidationResult = KeyValidationResult.InvalidKey };
			}
			var jaKey = ValidateDecryptedKey (decryptedKey);
			jaKey.EncryptedKey = key;
			return jaKey;
		}

		//returns true if there is a extended trial key but the user did not yet start it
		public static bool IsExtendedTrialPending ()
		{
			var key = GetExtendetTrialKey ();
			return key != null && !KeyChainUtil.IsExtendedSourceCode ();
		}

		//called when the user clicks on start trial
		public static void StartExtendedTrial ()
		{
			// The key's install date is stamped before the keychain flag is set;
			// IsExtendedTrialPending reads that flag.
			var key = GetExtendetTrialKey ();
			if (key == null)
				return;
			key.SetInstallDate ();
			KeyChainUtil.SetExtendedSourceCode ();
		}

		/// <summary>
		/// Checks run in a fixed order and stop at the first failure: field count, marker string,
		/// serial, blacklist, product id, expiration date, days active, then the Int16 conversions.
		/// On an early return, the fields already set (such as ProductId or IsExtendedTrial) stay
		/// on the result, so callers must check ValidationResult before trusting them.
		/// </summary>
		public static JaKey ValidateDecryptedKey (string decryptedKey)
		{
			var jaKey = new JaKey ();
			jaKey.DecryptedKey = decryptedKey;
			var keyItems = decryptedKey.Split (',');
			if (keyItems.Length < MIN_LEN) {
				jaKey.ValidationResult = KeyValidationResult.InvalidKey;
				return jaKey;
			}

		    // Both expiry checks compare against this single reading of the device clock.
		    var serverDate = GetTodayDateFromServer();
		    

			//if there is no date at the beginning of the key, then the key item indexes will be as defined. 
			//if there is, we'll increment each and read the key from there. the difference will be incDate = 0 or 1

			int incDate = 0;
			// When the first field is not a timestamp, KeyInstallDate becomes the current time, so
			// a days-active limit on an undated key always counts from now.
			if (IsKeyWithDate (decryptedKey, out jaKey.KeyInstallDate)) {
				incDate = 1;
			}

			if (string.Compare (keyItems [incDate], UNIQUE_JA_STRING) != 0) {
				jaKey.ValidationResult = KeyValidationResult.NotJaCode;
				return jaKey;
			}

			int sn;
			if (!int.TryParse (keyItems [(SERIAL_NUMBER_INDEX + incDate)], out sn)) {
				jaKey.ValidationResult = KeyValidationResult.InvalidKey;
				return jaKey;
			}

			if (IsBlacklistedLocal (sn)) {
				jaKey.ValidationResult = KeyValidationResult.LocalBlacklisted;
				return jaKey;
			}
			jaKey.ProductId = keyItems [(GUIDE_NAME_INDEX + incDate)];
			// Id "0" means every guide and is replaced by ALL_GUIDES; any other id needs at least
			// three dot-separated parts, as in "com.a.b".
			if (jaKey.ProductId.CompareTo (ALL_GUIDES_ID) != 0) {
				//must validate guide product string
				string[] guideParts = jaKey.ProductId.Split ('.');
				if (guideParts.Length < 3) {
					jaKey.ValidationResult = KeyValidationResult.InvalidKey;
					return jaKey;
				}
			} else {
				jaKey.ProductId = ALL_GUIDES;
			}
		    try
		    {
		        int isExtendedTrial = 0;
		        // The trial flag is set here, before the expiry checks, so an expired trial key
		        // still reports IsExtendedTrial and GetExtendetTrialKey can still find it.
		        if (int.TryParse(keyItems[EXTENDED_TRIAL_INDEX + incDate], out isExtendedTrial) && isExtendedTrial == 1)
		        {
                    jaKey.IsExtendedTrial = true;
                }
            }
		    catch (Exception)
		    {
		       
		    }
            jaKey.GuideDescription = keyItems[GUIDE_DESCRIPTION_INDEX + incDate];

			//get expiration date
			var expDateKey = new JaKey ();
			// "0" means no fixed expiration; any other value must parse as MMddyyyy, or the key is
			// InvalidKey.
			if (string.Compare (keyItems [EXPIRATION_DATE_INDEX + incDate], "0") == 0) {
				expDateKey.IsForever = true;
				expDateKey.IsDateValid = true;
			} else {
				bool success = DateTime.TryParseExact(keyItems[(EXPIRATION_DATE_INDEX + incDate)],"MMddyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out expDateKey.ExpDate);

				if (!success) {
					jaKey.ValidationResult = KeyValidationResult.InvalidKey;
					return jaKey;
				}
				expDateKey.IsDateValid = true;
			}

			// A fixed date before the current time ends validation as AlreadyExpired, with that
			// date in ExpDate.
			if (!expDateKey.IsForever) {
				var diff = (expDateKey.ExpDate - serverDate);
				if (diff.TotalSeconds < 0) {
					jaKey.IsForever = false;
					jaKey.IsDateValid = true;
					jaKey.ExpDate = expDateKey.ExpDate;
					jaKey.ValidationResult = KeyValidationResult.AlreadyExpired;
					return jaKey;
				}
			}

			//get days active key
			var daysKey = new JaKey ();
			// Days active counts from KeyInstallDate: a key stamped 10 days ago with "30" gets an
			// ExpDate 20 days ahead. A non-numeric value leaves ExpDate at DateTime.MinValue, so
			// the check below reports AlreadyExpired.
			if (string.Compare (keyItems [DAYS_ACTIVE_INDEX + incDate], "0") == 0) {
				daysKey.IsForever = true;
				daysKey.IsDateValid = true;
			} else {
				try {
					daysKey.DaysActive = 0;
					int daysActive;
					if (int.TryParse (keyItems [DAYS_ACTIVE_INDEX + incDate], out daysActive)) {

						daysKey.DaysActive = daysActive;
						daysKey.IsDateValid = true;
						daysKey.ExpDate = jaKey.KeyInstallDate.AddDays (daysKey.DaysActive);
						jaKey.DaysActive = daysKey.DaysActive;
					}

				} catch (Exception ex) {
					jaKey.ValidationResult = KeyValidationResult.InvalidKey;
					return jaKey;
				}
			}
			if (!daysKey.IsForever) {
				var diff = (daysKey.ExpDate - serverDate);
				if (diff.TotalSeconds < 0) {
					jaKey.IsForever = false;
					jaKey.IsDateValid = true;
					jaKey.ExpDate = daysKey.ExpDate;
					jaKey.ValidationResult = KeyValidationResult.AlreadyExpired;
					return jaKey;
				}
			}
			// When both a fixed date and a day count apply, the final else keeps the day-count
			// date.
			if (expDateKey.IsForever && daysKey.IsForever) {
				jaKey.IsForever = true;
				jaKey.IsDateValid = true;
			} else if (!expDateKey.IsForever && daysKey.IsForever) {
				jaKey.IsForever = false;
				jaKey.IsDateValid = true;
				jaKey.ExpDate = expDateKey.ExpDate;
			} else if (expDateKey.IsForever && !daysKey.IsForever) {
				jaKey.IsForever = false;
				jaKey.IsDateValid = true;
				jaKey.ExpDate = daysKey.ExpDate;
			} else {
				jaKey.IsForever = false;
				jaKey.IsDateValid = true;
				jaKey.ExpDate = daysKey.ExpDate;
			}

		    try
		    {
		        int isExtendedTrial = 0;
		        // The trial flag is read again here, and a trial key takes its ExpDate from the
		        // day count.
		        if (int.TryParse(keyItems[EXTENDED_TRIAL_INDEX + incDate], out isExtendedTrial) && isExtendedTrial == 1)
		        {
		            jaKey.IsExtendedTrial = true;
					jaKey.ExpDate = daysKey.ExpDate;
		        }
		    }
		    catch (Exception)
		    {
		        
		    }

			jaKey.Reserved1 = keyItems [EXTENDED_TRIAL_INDEX + incDate];

			try {
				// Int16 conversion rejects serials that passed int parsing but exceed 32767, for
				// example "40000".
				jaKey.Serial = Convert.ToInt16 (keyItems [SERIAL_NUMBER_INDEX + incDate]);
			} catch (Exception ex) {
				jaKey.ValidationResult = KeyValidationResult.InvalidKey;
				return jaKey;
			}

			try {
				jaKey.Source = Convert.ToInt16 (keyItems [ACTIVATION_SOURCE_INDEX + incDate]);
			} catch (Exception ex) {
				jaKey.ValidationResult = KeyValidationResult.InvalidKey;
				return jaKey;
			}
			jaKey.Reserved3 = keyItems [8];

			jaKey.ValidationResult = KeyValidationResult.Valid;	
		
			return jaKey;
		}

		public static DateTime GetTodayDateFromServer ()
		{
			// The current time comes from the local device clock.
			return System.DateTime.Now;
		}

		static bool IsBlacklistedLocal (int serialKey)
		{	
			//Serial 1 is used for testing only, should not be legal key
			if (serialKey == 1)
				return true;
			return false;
		}

		static bool IsBlacklistedServer (string key)
		{//not implemented at the moment
			return false;
		}

		public static string GetGuideNameFromKey (string key)
		{	
			// Works on decrypted keys and skips the install timestamp when one is present.
			string guideName = null;
			int incDate = 0;
			DateTime installDate;
			if (IsKeyWithDate (key, out installDate))
				incDate = 1;
			
			if (key != null && key.Length > 2)
				guideName = key.Split (',') [GUIDE_NAME_INDEX + incDate];
			
			if (guideName.CompareTo (ALL_GUIDES_ID) == 0)
				guideName = ALL_GUIDES;

			return guideName;
		}

		//best if the first key is newest
		public static void SortKeysByDate (List<string> keys)
		{
			// Orders by leading install timestamp, newest first. A key whose first field is not a
			// timestamp compares equal to everything, so undated keys keep no defined place.
			if (keys != null && keys.Count > 0 && keys.Count > 1) {
				keys.Sort (delegate(string key1, string key2) {
					
					string dateTime1 = key1.Split (',') [0];
					DateTime installTime1;
					var ret = DateTime.TryParseExact(dateTime1, "MM-dd-yyyy-HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out installTime1);
					if (ret) {
						string dateTime2 = key2.Split (',') [0];
						DateTime installTime2;
						ret = DateTime.TryParseExact(dateTime2, "MM-dd-yyyy-HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out installTime2);
						if (ret)
							return installTime2.CompareTo (installTime1);
						else
							return 0;
					} else
						return 0;
				});
			}
		}


		//sort by name and then by date. Best if forever appears first.
		public static void SortKeysByNameAndDate (List<string> keys)
		{	
			if (keys != null) {
				if (keys.Count > 1) {
					// Each comparison decrypts nothing and re-validates both raw keys. Products
					// sort by ProductId ascending. Within one product a forever key compares
					// greater, so it sorts after dated keys; a key already past its ExpDate by at
					// least a whole day sorts before the rest; the remainder sort by ExpDate
					// ascending.
					keys.Sort (delegate(string key1, string key2) {
						
							var jaKey1 = ValidateDecryptedKey (key1);
							var jaKey2 = ValidateDecryptedKey (key2);
							
							var sortStrComp = jaKey1.ProductId.CompareTo(jaKey2.ProductId);
							if (sortStrComp > 0)
							    return 1;
							else if (sortStrComp < 0)
							    return -1;
						
							if (jaKey1.IsForever)
								return 1;
							else if (jaKey2.IsForever)
								return -1;
						
							if ((jaKey1.ExpDate - DateTime.Now).Days < 0)
								return -1;

							if ((jaKey2.ExpDate - DateTime.Now).Days < 0)
								return 1;

						return jaKey1.ExpDate.CompareTo (jaKey2.ExpDate);
					});
				}
			}
		}

		//in DECRYPTED version, if key starts with a date, then it returns a valid date
		public static bool IsKeyWithDate (string key, out DateTime installationTime)
		{	
			bool isKeyWithDate = false;
			string[] splitKey = key.Split (',');
			
			if (splitKey.Length == 0) {
				installationTime = GetTodayDateFromServer ();
				return isKeyWithDate;
			}

			// Only the exact pattern MM-dd-yyyy-HH-mm-ss counts as an install date. On failure the
			// out value is set to the current time, not left at its default.
			bool ret = DateTime.TryParseExact (splitKey [0], "MM-dd-yyyy-HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out installationTime);
			if (ret)
				isKeyWithDate = true;
			else
				installationTime = GetTodayDateFromServer ();

			return isKeyWithDate;
		}

		//returns all licenses in the guide purchased file. Other code uses guideutils get paid file which returns a translated license.
		public static List<string> ReadAllKeys ()
		{	
			// Keeps only lines that contain the marker string, in file order, with any install
			// timestamp still attached.
			List<string> jaKeys = new List<string> ();

			string paidFile = GuideUtils.GetPaidFilePath ();
			lock (GuideUtils.PaidFilePathLock) {
				if (File.Exists (paidFile)) {
					foreach (var line in File.ReadLines (paidFile)) {
						if (line.Contains (UNIQUE_JA_STRING)) {
							jaKeys.Add (line);
						}
					}
				}
			}
			return jaKeys;
		}

		//return all keys but without the install date
		public static List <string> ReadAllKeysLessInstallDate ()
		{	List <string> keys = ReadAllKeys ();
			if (keys != null) {
				for (int i = 0; i < keys.Count; i++) {
					// Drops everything up to and including the first comma, whether or not that
					// field is a date. A line with nothing after its first comma makes the whole
					// result null. A line with no comma is kept unchanged, because IndexOf returns
					// -1 and Substring(0) returns the whole line.
					int firstCommaIndex = keys [i].IndexOf (',');
					if (keys [i].Length > firstCommaIndex + 1)
						keys [i] = keys [i].Substring (firstCommaIndex + 1);
					else
						return null;
				}
			}
			return keys;
		}

		//given a guide id, it returns the decrypted key that corresponds to it from "purchased.txt" 
		//which contains multiples lines. Different keys for different guides.

		public static string GetGuideKeyFromFile (string guideId)
		{	
			List<string> keys = ReadAllKeysLessInstallDate ();
			if (keys == null)
				return null;
			if (keys.Count == 0)
				return null;

			string keyToReturn = null;
			// Matching is a substring test on the whole line, so the first key containing guideId
			// anywhere wins. For ALL_GUIDES, a key whose field 2, the guide field once the install
			// date is stripped, is "0" also matches. The returned key has no install date.
			foreach (var key in keys) {
				if (key.Contains (guideId)) {
					keyToReturn = key;
					break;
				} else {
					var items = key.Split (',');
					if (items.Length > 2) {
						if (items [2].CompareTo ("0") == 0 && guideId.CompareTo (ALL_GUIDES) == 0) {
							keyToReturn = key;
							break;
						}
					}
				}
			}
			
			return keyToReturn;
		}

		public static void DeleteKeyForGuide (string key)
		{
			var paidFile = GuideUtils.GetPaidFilePath();
			var keys = ReadAllKeys();

			if (keys == null)
				return;

			// The stripped key is a suffix of the stored line, so the Contains test below drops
			// the full dated line.
			var guideKey = GetGuideKeyFromFile (key);
			var result = new List<string>();

			foreach (var item in keys)
			{
				if (!item.Contains(guideKey))
				{
					result.Add(item);
				}
			}

			lock (GuideUtils.PaidFilePathLock) {
				// Rewrites the whole file from the marker-bearing lines read above.
				File.WriteAllLines (paidFile, result);
			}
		}

		//delete a key from the paid file by comparing it with all decrypted keys from the file
		//there's really no way to delete just one line
		public static void DeleteWholeKey (string theWholeKey)
		{	
			
			if (theWholeKey == null)
				return;
			if (theWholeKey.CompareTo ("") == 0)
				return;
			string paidFile = GuideUtils.GetPaidFilePath ();
			if (!File.Exists (paidFile))
				return;
			
			List<string> keys = ReadAllKeys ();
			if (keys == null)
				return;
			List<string> keysToKeep = new List<string> ();

			foreach (var key in keys) {
				// Drops every stored line that contains the given text, so a short input can
				// remove several keys.
				if (!key.Contains (theWholeKey)) {
					keysToKeep.Add (key);
				}
			}
			lock (GuideUtils.PaidFilePathLock) {
				File.WriteAllLines (paidFile, keysToKeep);
			}
		}

		public static JaKey GetExtendetTrialKey ()
		{
			var keys = ReadAllKeys ();
			if (keys == null)
				return null;
			// Validates each stored line in order and returns the first one flagged as an extended
			// trial, expired or not.
			return keys.Select (ValidateDecryptedKey).FirstOrDefault (jaKey => jaKey.IsExtendedTrial);
		}

		//this returns zero if there is no extended trial key, otherwise the remaining time of the trial
		public static TimeSpan GetRemainingTimeForExtendedTrial ()
		{
			var key = GetExtendetTrialKey();
				if (key != null)
					return key.ExpDate - GetTodayDateFromServer ();
			return new TimeSpan ();
		}

		public static string ExtendedTrialTimeLeft (out TimeSpan timeLeft)
		{	
			//getting expiration time from the activation key
			 
			timeLeft = GetRemainingTimeForExtendedTrial ();

			// One day or more shows " N days", or " 1 day" for exactly one. Under a day shows "
			// H:MM" with minutes padded and 0 shown as 01: 5h 7m gives " 5:07", and 2h 0m gives "
			// 2:01".
			if (timeLeft.Days >= 1) {
				if (timeLeft.Days > 1)
					return " " + timeLeft.Days.ToString () + " days";
				else
					return " " + timeLeft.Days.ToString () + " day";
			} else {
				string minutes = timeLeft.Hours.ToString ();
				string secs;
				int tmpMin = timeLeft.Minutes;
				if (tmpMin < 10) {
					if (tmpMin == 0)
						tmpMin = 1;
					secs = "0" + tmpMin.ToString ();
				} else
					secs = tmpMin.ToString ();
				return " " + minutes + ":" + secs;
			}
		}

		public static string GetExtendedTrialLabel (Guide guide)
		{
			guide.ReadTrialInfo ();

			// The label is shown only for a guide that is not free, not paid for, while the
			// app-wide trial flag is on.
			if (!GuideUtils.IsPaidFor (guide.AppleProductID) && AppWideCode.IsExtendedTrial && !guide.IsFree) {
				TimeSpan timeLeft;
				return "Trial Expires In: " + ExtendedTrialTimeLeft (out timeLeft);
			}
			return null;
		}

		public static string GetStoriesRemaningLabel (int counter)
		{
			// Remaining is 21 minus counter, clamped to 0..20: counter 0 gives 20 (not 21), 5
			// gives 16, and 25 gives 0.
			int storiesRemaining = 21 - counter;
			if (storiesRemaining > 20) {
				storiesRemaining = 20;
			}
			if (storiesRemaining < 0) {
				storiesRemaining = 0;
			}
			return "Stories Remaining: " + storiesRemaining;
		}

		public static string GetFieldFromKey (string key, int field)
		{	

			string result = "";
			if (key != null) {
				var keyItems = key.Split (',');
				if (field < keyItems.Length)
					result = keyItems [field];
			}
			return result;
		}

		public static string GetFieldFromKeyWithDate (string key, int field)
		{	

			string result = "";
			// Shifts the index past a leading install timestamp without checking that one is
			// present.
			field++;
			if (key != null) {
				var keyItems = key.Split (',');
				if (field < keyItems.Length)
					result = keyItems [field];
			}
			return result;
		}

		//main method to process a qr code from lets scan view
		public static void ProcessQrCode (Activity activity, Action<Activity> goToFindScreen, 
			Action<Activity> backToBrowseScreen, string qrCode, Action startScanning, Action stopScanning, bool isNotManual)
		{	
			// Scanning stops before any dialog is shown; the error dialogs call startScanning to
			// resume.
			if (stopScanning != null)
				stopScanning ();
			
			if (qrCode != null) {
				JaKey jaKey;
				//sometimes the key is encrypted, crypted... Sometimes it is without a stringer, so it is alreay decrypted
				if(isNotManual)
					jaKey = Activation.ValidateEncryptedKey (qrCode);
				else
				{
					jaKey = Activation.ValidateDecryptedKey (qrCode);
					jaKey.DecryptedKey = qrCode;
				}

				// Results without a case here show no message and leave scanning stopped.
				switch (jaKey.ValidationResult) {
				case KeyValidationResult.InvalidKey:
					MessageService.ShowMessage (activity, "License Key", 
						"The key you entered is not valid. Please try again or contact us at support@welriria.com.", 
						MessageBoxButton.OK, () => {
							if (startScanning != null)
								startScanning ();
						});
					break;
				case KeyValidationResult.NotJaCode:
					MessageService.ShowMessage (activity, "License Key", 
						"The key you entered is not valid. Please try again or contact us at support@welriria.com.", 
						MessageBoxButton.OK, () => {
							if (startScanning != null)
								startScanning ();
						});
					break;
				case KeyValidationResult.AlreadyExpired:
					MessageService.ShowMessage (activity, "License Key", 
						"The key you entered has expired. Please purchase a new one or contact us at support@welriria.com.", 
						MessageBoxButton.OK, () => {
							if (startScanning != null)
								startScanning ();
						});
					break;
				case KeyValidationResult.LocalBlacklisted:
					MessageService.ShowMessage (activity, "License Key", 
						"The key you entered is not valid. Please purchase a new one or contact us at support@welriria.com.", 
						MessageBoxButton.OK, () => {
							if (startScanning != null)
								startScanning ();
						});
					break;
				case KeyValidationResult.Valid:
					if (jaKey.IsExtendedTrial) {
						// The keychain flag allows only one trial: once it is set, later trial
						// keys are refused and the user is sent to the find screen.
						var hasBeenInstalled = KeyChainUtil.GetHasBeenInstalledFlag ();
						if (hasBeenInstalled) {
							MessageService.ShowMessage (activity, "Free Trial", 
								"Sorry, but you are only allowed one free trial. Please purchase a WelriRia guide or subscription.", 
								MessageBoxButton.OK, () => {
								if (goToFindScreen != null)
									goToFindScreen(activity);});
						} else {
							KeyChainUtil.SetHasBeenInstalledFlag(qrCode);
						    // The app-wide trial flags are set only when nothing has been restored
						    // into the keychain, but the key is saved either way.
						    if (!KeyChainUtil.GetHasRestored())
						    {
						        AppWideCode.IsExtendedTrialPending = true;
						        AppWideCode.IsExtendedTrial = true;
						    }

						    GuideUtils.SaveActivationKey (MessageType.Activation, jaKey.DecryptedKey, "0", "", true);
							MessageService.ShowMessage (activity, "Free Trial", 
								"You successfully enabled your free trial. Enjoy your trip with WelriRia!", 
								MessageBoxButton.OK, () => {
									if (backToBrowseScreen != null)
										backToBrowseScreen(activity);});
						}
					} else {
						// Looks for a stored key for the same guide. The stored key comes back
						// without its install date, so re-validating it counts days active from
						// now.
						var existedKey = GetGuideKeyFromFile (jaKey.GuideDescription);

						if (existedKey != null) {
							var expDateFromFileKey = ValidateDecryptedKey (existedKey);
							// An expired stored key is replaced silently; otherwise the user
							// chooses between cancel, which resumes scanning, and replace.
							if (expDateFromFileKey.ValidationResult == KeyValidationResult.AlreadyExpired) {
								DeleteKeyForGuide (expDateFromFileKey.GuideDescription);
								GuideUtils.SaveActivationKey (MessageType.Activation, jaKey.DecryptedKey, "0", "", true);
								MessageService.ShowMessage (activity, "License Key", 
									"Valid key replaced old expired key.", 
									MessageBoxButton.OK, () => {
										backToBrowseScreen(activity);
									});
							}
							else
								MessageService.ShowMessage (activity, "License Key",	"You have scanned a duplicate key. Would you like to replace your existing key with this key?", 
									MessageBoxButton.CancelReplaceKey, () => {
										if (startScanning != null)
											startScanning ();
									}, () => {
										DeleteKeyForGuide (expDateFromFileKey.GuideDescription);
										GuideUtils.SaveActivationKey (MessageType.Activation, jaKey.DecryptedKey, "0", "", true);
										if (backToBrowseScreen != null)
											backToBrowseScreen (activity);
									});
						}
						else {
							GuideUtils.SaveActivationKey (MessageType.Activation, jaKey.DecryptedKey, "0", "", true);
							MessageService.ShowMessage (activity, "License Key", 
								"You successfully entered a key.", 
								MessageBoxButton.OK, () => {
									if (backToBrowseScreen != null)
										backToBrowseScreen (activity);
								});
						}
					}
					break;
				}
			} else {
				MessageService.ShowMessage (activity, "License Key", 
					"The key you entered is not valid. Please try again or contact us at support@welriria.com.", 
					MessageBoxButton.OK, () => {
						if (startScanning != null)
							startScanning ();
					});
			}
		}

		//navigation methods

		public static void ToBrowseScreen (Activity activity)
		{
			// Navigates to the main screen first, with the last argument true, then pushes the
			// target screen on top of it.
			Navigations.NavigateTo (activity, typeof(MainScreenActivity), null, null, true);
			Navigations.NavigateTo (activity, typeof(BrowseScreenActivity), null, null, false);
		}

		public static void ToFindScreen (Activity activity)
		{
			Navigations.NavigateTo (activity, typeof(MainScreenActivity), null, null, true);
			Navigations.NavigateTo (activity, typeof(FindGuidesScreenActivity), null, null, false);
		}

		//from all keys, take those that have the given objectID in the guideID field and are forever, and only keep the newest by expiraiton date
		public static List<string> RemoveOldLicensesForObjectId (List<string> licenses, string objectId)
		{
		    // Lines containing objectId whose field 2 is "0" go into the forever group; every
		    // other line is kept as it is.
		    var foreverLicenses = new List<string>();
		    var keyWithExpDateLicenses = new List<string>();
		    foreach (var license in licenses)
		    {
		        if (license.IndexOf(objectId) >= 0 && Activation.GetFieldFromKey(license, 2) == "0")
		        {
		            //forever
		            foreverLicenses.Add(license);

		        }
		        else
		        {
		            //key with exp date
		            keyWithExpDateLicenses.Add(license);

		        }
            }

		   
		    if (foreverLicenses.Count > 1)
		    {
		        // Sorting is ascending by ExpDate, so removing all but the last entry keeps the
		        // latest one. With three matches, RemoveRange(0, 2) leaves a single key.
		        foreverLicenses.Sort(new LicenseKeyExpDateComparer());
		        foreverLicenses.RemoveRange(0, foreverLicenses.Count-1);
		    }

            // add the forever that were removed to the end of the list
            var licensesToKeep = new List<string>();
		    // Non-matching licenses come first, and the surviving forever key is appended at the
		    // end.
		    licensesToKeep.AddRange(keyWithExpDateLicenses);
		    licensesToKeep.AddRange(foreverLicenses);
		    return licensesToKeep;
		}
	}

    //there are very rare cases in which two forever keys are saved for the same guide
    //this comparer takes two forever keys and returns the one expiring longer
    public class LicenseKeyExpDateComparer : IComparer<string>
    {
        /// <summary>
        /// Each call re-validates both raw keys. Only whole days count: expiry dates less than 24
        /// hours apart compare as equal.
        /// </summary>
        public int Compare(string key1, string key2)
        {

            var jaKey1 = Activation.ValidateDecryptedKey(key1);
            var jaKey2 = Activation.ValidateDecryptedKey(key2);

            var diff = (jaKey1.ExpDate - jaKey2.ExpDate);
            
            if (diff.Days > 0)
                return 1;
            else if (diff.Days < 0)
                return -1;
            return 0;
        }
    }
}
