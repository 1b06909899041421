/*
 * Holds the app's persistent settings and session state as a single StateData row, cached in a
 * static instance. The State property loads that row on first use, or creates one when the table
 * is empty. The static getters read the cached instance, and each setter changes it and passes it
 * to InternalDataSingleton.Save, which queues the write. Some methods then call SaveDelayed.Flush
 * so the change is written at once. Background, PathTracking and PathMode are static, kept only in
 * memory, and reset when the process restarts.
 */
namespace MapView.Data.Repository.InternalDataModels
{
	using System;
	using System.Linq;

	using MapView.Utils;

	using SQLite;

	[Table("StateData")]
	public class StateData : ISavable
	{
		public static int CrashedGuideId = 0;

		/// <summary>
		/// This row is shared by every static accessor; it is read from the database once and then
		/// kept, so changes made directly in the table later are not seen.
		/// </summary>
		private static StateData _stateData;

		[PrimaryKey, AutoIncrement, Column("ID")]
		public int ID { get; set; }
		
		/// <summary>
		/// In InternalMode the update trigger sets this column to the current time in the database;
		/// the cached object keeps its old value.
		/// </summary>
		[Column("SaveDate")]
		public DateTime SaveDate { get; set; }

		[Column("InGeofence")]
		public bool InGeofence { get; set; }

		[Column("CheckForRelated")]
		public bool CheckForRelated { get; set; }

		[Column("AppStarted")]
		public bool AppStarted { get; set; }
		
		/// <summary>
		/// The StateData update trigger reads this column by this exact name.
		/// </summary>
		[Column("PlaingAudio")]
		public int PlaingAudio { get; set; }

		[Column("Muted")]
		public bool Muted { get; set; }

		[Column("EulaHash")]
		public string EulaHash { get; set; }

		[Column("CurrentGuideId")]
		public int CurrentGuideId { get; set; }

		[Column("StartupGuidePlayed")]
		public bool StartupGuidePlayed { get; set; }

		[Column("GuideStartCount")]
		public int GuideStartCount { get; set; }

		[Column("IsOfflineMapUsed")]
		public bool IsOfflineMapUsed { get; set; }

		[Column("AllGuidesVersion")]
		public string AllGuidesVersion { get; set; }

		[Column("AllGuidesLastUpdate")]
		public string AllGuidesLastUpdate { get; set; }

		/// <summary>
		/// The property name and the column name differ; the column name is the one the ALTER
		/// statement in GuideRepository adds.
		/// </summary>
		[Column("LastSuccessfullSignIn")]
		public string LastSuccesfullSignIn { get; set; }

		[Column("SessionToken")]
		public string SessionToken { get; set; }

		[Column("Username")]
		public string Username { get; set; }
		[Column("UserObjectId")]
		public string UserObjectId { get; set; }
		
		[Column("UserLicenseId")]
		public string UserLicenseId { get; set; }

		[Column("AppReview")]
		public string AppReview { get; set; }

		public static bool ForceRestore = false;

		protected static bool Background
		{
			get;
			set;
		}

		private static bool PathTracking
		{
			get;
			set;
		}

		private static bool PathMode
		{
			get;
			set;
		}

		private static readonly object _lockObject = new object();

		/// <summary>
		/// The load-or-create step runs under _lockObject, so two threads cannot each create a row.
		/// A newly created instance has ID 0 until the queued save inserts it; after that, Save
		/// updates it.
		/// </summary>
		public static StateData State
		{
			get
			{
				lock (_lockObject)
				{
					if (_stateData == null)
					{
						_stateData = InternalDataSingleton.Table<StateData>().FirstOrDefault();
						if (_stateData == null)
						{
							_stateData = new StateData();
							InternalDataSingleton.Save(_stateData);
						}
					}
				}
				return _stateData;
			}
		}

		public static string GetCurrentSessionToken()
		{
			return State.SessionToken;
		}

		public static string GetCurrentUserObjectId()
		{
			return State.UserObjectId;
		}

		public static string GetCurrentUserLicenseId()
		{
			return State.UserLicenseId;
		}

		public static string GetCurrentUsername()
		{
			return State.Username;
		}

		public static void SaveCurrentUserToDb(string userName, string objectId, string sessionToken, string userLicenseId)
		{
			State.Username = userName;
			State.UserObjectId = objectId;
			State.SessionToken = sessionToken;
			State.UserLicenseId= userLicenseId;
			InternalDataSingleton.Save(State);
			// Flushing writes the sign-in data at once instead of leaving it queued.
			SaveDelayed.Flush();
		}

		public static void SaveUserLicenseId(string userLicenseId)
		{
			State.UserLicenseId = userLicenseId;
			InternalDataSingleton.Save(State);
		}

		public static void SetCheckForRelated(bool checkForRelated)
		{
			State.CheckForRelated = checkForRelated;
			InternalDataSingleton.Save(State);
		}

		public static void SetGuide(int guideId)
		{
			State.CurrentGuideId = guideId;
			InternalDataSingleton.Save(State);
		}

		public static int GetCurrentGuideId()
		{
			return State.CurrentGuideId;
		}

		public static string GetGuidePath()
		{
			return GuidePath.CreateFullPath(GetCurrentGuideId());
		}

		internal static void SetMute(bool mute)
		{
			State.Muted = mute;
			InternalDataSingleton.Save(State);
		}

		internal static bool GetMuted()
		{
			return State.Muted;
		}

		public static string ReadEulaHash()
		{
			return State.EulaHash;
		}

		public static void WriteEulaHash(string hash)
		{
			State.EulaHash = hash;
			InternalDataSingleton.Save(State);
		}

		public static bool ShouldGetSettingsFromParse()
		{
			bool check = false;

			DateTime lastUpdate = DateTime.Now;

			try
			{
				// ParseExact throws on a null, empty or differently formatted value, and the catch
				// turns each such case into a refresh. The null provider means the current culture
				// is used, and the format matches the one SaveReviewDataForNow writes.
				lastUpdate = DateTime.ParseExact(State.AllGuidesLastUpdate, "MM-dd-yyyy-HH-mm-ss", null);
				
				// The age must be strictly more than one day: a value 30 hours old gives 1.25 days
				// and true, 20 hours gives about 0.83 and false, and a future time gives a
				// negative span and false.
				if ((DateTime.Now - lastUpdate).TotalDays > 1)
				{
					check = true;
				}
			}
			catch (Exception)
			{
				check = true;
			}

			return check;
		}

		public static string ReadAppReviewData()
		{
			return State.AppReview;
		}

		public static void WriteAppReviweData(string appReviewData)
		{
			State.AppReview = appReviewData;
			InternalDataSingleton.Save(State);
			SaveDelayed.Flush();
		}

		public static void SaveReviewDataForNow(string appVersion, bool shallCheck)
		{
			// Stored as "appVersion,True,timestamp" or with False, since bool.ToString yields True
			// or False.
			WriteAppReviweData(appVersion + "," + shallCheck + "," + DateTime.Now.ToString("MM-dd-yyyy-HH-mm-ss"));
		}

		public static void WriteAllGuideVersionAndDate(string version, string lastUpdate)
		{
			State.AllGuidesVersion = version;
			State.AllGuidesLastUpdate = lastUpdate;
			InternalDataSingleton.Save(State);
		}

		public static string ReadAllGuideVersionFromDb()
		{
			return State.AllGuidesVersion;
		}

		public static void AppStart()
		{
			State.AppStarted = true;
			InternalDataSingleton.Save(State);
			// Path tracking lives only in memory and is switched off at each start.
			SetPathTracking(false);
		}

		public static void AppStop()
		{
			State.AppStarted = false;
			InternalDataSingleton.Save(State);
			// Flushing here pushes the state write out before the app stops, instead of leaving it
			// queued.
			SaveDelayed.Flush();
			Logging.LogText("State saved.");
		}

		public static bool IsPathTracking()
		{
			return PathTracking;
		}

		public static void SetPathTracking(bool isTracking)
		{
			PathTracking = isTracking;
		}

		public static void SetPathMode(bool pathMode)
		{
			PathMode = pathMode;
		}

		public static bool IsPathMode()
		{
			return PathMode;
		}

		public static void SetBackground(bool background)
		{
			Background = background;
		}

		public static bool IsBackground()
		{
			return Background;
		}

		public void Save()
		{
			if (ID > 0)
			{
				InternalDataSingleton.Update(this);
			}
			else
			{
				InternalDataSingleton.Insert(this);
			}
		}

		public string GetId()
		{
			// Returns the current time in yyyy-MM-dd-HH-mm-ss form, not the row ID, so calls in
			// different seconds give different values.
			return DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
		}

		public static bool IsStartupGuideUsed()
		{
			return State.StartupGuidePlayed;
		}

		public static void SetStartupGuideUsed()
		{
			State.StartupGuidePlayed = true;
			InternalDataSingleton.Save(State);
		}

		public static bool OfflineMapUsed()
		{
			return State.IsOfflineMapUsed;
		}

		public static void SetOfflineMapUsed()
		{
			State.IsOfflineMapUsed = true;
			InternalDataSingleton.Save(State);
		}

		public static void IncrementGuideStartCount()
		{
			// The count is increased on the cached object and saved through the queue; the column
			// defaults to 0 for rows that existed before it was added.
			State.GuideStartCount++;
			InternalDataSingleton.Save(State);
		}
	}
}
