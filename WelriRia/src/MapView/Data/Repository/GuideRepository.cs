/*
 * Opens SQLite databases through GuideDatabase and brings their schema up to the shape the app
 * reads. ForDb upgrades an existing guide file. ForInternalDb opens the app's internal state
 * database, creates its model tables through PrepareInternal, clears its log table and adds newer
 * columns. Every entry point holds the shared DBLock for the whole open-and-migrate sequence, so
 * two threads never migrate through here at the same time. Because C# locks are reentrant,
 * ForInternalDb can call PrepareInternal while it already holds the lock.
 */
namespace MapView.Data.Repository
{
	using System.IO;

	using MapView.Data.Repository.InternalDataModels;
	using MapView.Utils;

	public static class GuideRepository
	{
		/// <summary>
		/// Public, so code outside this class can lock on the same object; it only guards code that
		/// explicitly locks on it.
		/// </summary>
		public static readonly object DBLock = new object();

		/// <summary>
		/// Returns null when the file does not exist, so a missing guide never creates an empty
		/// database at that path; callers must handle the null.
		/// </summary>
		public static GuideDatabase ForDb(string filePathFull)
		{
			lock (DBLock)
			{
				if (File.Exists(filePathFull))
				{
					var db = new GuideDatabase(filePathFull);

					// Each call passes the table, the column and the ALTER statement that adds it;
					// in SQLite the DEFAULT 0 is what rows already in the table then read, instead
					// of NULL.
					db.ExecuteIfNotField("Guide", "Free", "ALTER TABLE Guide ADD COLUMN Free INTEGER default 0");

					db.ExecuteIfNotField("Locations", "GuideId", "ALTER TABLE Locations ADD COLUMN GuideId INTEGER default 0");

					db.ExecuteIfNotField("Bonus", "GuideId", "ALTER TABLE Bonus ADD COLUMN GuideId INTEGER default 0");

					db.ExecuteIfNotField("Directions", "BonusId", "ALTER TABLE Directions ADD COLUMN BonusId INTEGER default 0");

					db.ExecuteIfNotField("Media", "BonusId", "ALTER TABLE Media ADD COLUMN BonusId INTEGER default 0");

					db.ExecuteIfNotField("Guide", "DefaultTour", "ALTER TABLE Guide ADD COLUMN DefaultTour INTEGER default 0");

					db.ExecuteIfNotField("Guide", "Planner", "ALTER TABLE Guide ADD COLUMN Planner TEXT");

					// CREATE TABLE IF NOT EXISTS leaves existing tables untouched, so these
					// statements only add tables that a file lacks; a Bonus table created here
					// already includes GuideId.
					db.ExecuteSql("CREATE TABLE IF NOT EXISTS Bonus  (Id INTEGER PRIMARY KEY  NOT NULL  UNIQUE ,Title TEXT,Description TEXT,Latitude FLOAT,Longitude FLOAT,Stopped TEXT,DirectionIds TEXT, Hidden TEXT, GuideId INTEGER default 0);");

					db.ExecuteSql("CREATE TABLE IF NOT EXISTS Tour  (Id INTEGER PRIMARY KEY  NOT NULL  UNIQUE  ,Title TEXT, Description TEXT, TourLocationIds TEXT, SortOrder INTEGER );");

					db.ExecuteSql("CREATE TABLE IF NOT EXISTS TourLocations  (Id INTEGER PRIMARY KEY  NOT NULL  UNIQUE ,Title TEXT, Description TEXT, Latitude FLOAT, Longitude FLOAT, SortOrder INTEGER, Marker TEXT );");

					return db;
				}
			}

			return null;
		}

		/// <summary>
		/// Creates one table for each internal model type, named after the type; ForInternalDb
		/// calls this before its ALTER statements, which need the tables to exist.
		/// </summary>
		public static void PrepareInternal(GuideDatabase db)
		{
			lock (DBLock)
			{
				db.AddTableIfNot<StateData>(typeof(StateData).Name);
				db.AddTableIfNot<GuideData>(typeof(GuideData).Name);
				db.AddTableIfNot<DirectionData>(typeof(DirectionData).Name);
				db.AddTableIfNot<MediaData>(typeof(MediaData).Name);
				db.AddTableIfNot<LogData>(typeof(LogData).Name);
			}
		}

		public static GuideDatabase ForInternalDb(string internalDbPath)
		{
			lock (DBLock)
			{
				var db = new GuideDatabase(internalDbPath);

				PrepareInternal(db);

				// Log rows are dropped on every open, so LogData only holds entries written since
				// the current process opened the internal database.
				db.ExecuteSql("DELETE FROM LogData");

				// auto_vacuum=FULL returns freed pages to the file system on commit, and
				// SYNCHRONOUS=OFF lets writes return without waiting for data to reach disk.
				db.ExecuteSql("PRAGMA auto_vacuum=FULL;PRAGMA SYNCHRONOUS=OFF;");
				
				// Triggers are dropped on every open and recreated below only in InternalMode, so
				// a file opened without that mode carries no logging triggers.
				db.ExecuteSql("DROP TRIGGER IF EXISTS update_media_data");
				db.ExecuteSql("DROP TRIGGER IF EXISTS update_direction_data");
				db.ExecuteSql("DROP TRIGGER IF EXISTS update_state_data");
				db.ExecuteSql("DROP TRIGGER IF EXISTS update_guide_data");
				db.ExecuteSql("DROP TRIGGER IF EXISTS insert_log_data");
				if (AppWideCode.InternalMode)
				{
					db.ExecuteSql("CREATE TABLE IF NOT EXISTS logs (ID  integer primary key autoincrement not null,written_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,message TEXT);");

					// On each StateData update this stamps SaveDate with the current time and
					// appends a line to logs; SQLite's recursive triggers are off by default, so
					// the inner UPDATE does not fire this trigger again.
					db.ExecuteSql("CREATE TRIGGER IF NOT EXISTS update_state_data AFTER UPDATE ON StateData BEGIN update StateData SET SaveDate=CURRENT_TIMESTAMP WHERE ID=new.ID; INSERT INTO logs (message)VALUES(\"StateData updated CurrentGuideId \" || ifnull(new.CurrentGuideId,\"\") || \" AppStarted \" || ifnull(new.AppStarted,\"\") || \" EulaHash \" || ifnull(new.EulaHash,\"\") || \" PlaingAudio \" || ifnull(new.PlaingAudio,\"\")); END;");
					db.ExecuteSql("CREATE TRIGGER IF NOT EXISTS update_guide_data AFTER UPDATE ON GuideData BEGIN INSERT INTO logs (message)VALUES(\"GuideData updated for guide \" || ifnull(new.GuideId,\"\") || \"(\" || ifnull(new.ID,\"\") || \")\" || \" UsageCounter \" || ifnull(new.UsageCounter,\"\") || \" LastUse \" || ifnull(new.LastUse,\"\")); END;");
				}

				// These columns extend tables that PrepareInternal created, and the INTEGER ones
				// default to 0 for rows already present.
				db.ExecuteIfNotField("StateData", "LastSuccessfullSignIn", "ALTER TABLE StateData ADD COLUMN LastSuccessfullSignIn TEXT");
				db.ExecuteIfNotField("StateData", "SessionToken", "ALTER TABLE StateData ADD COLUMN SessionToken TEXT");
				db.ExecuteIfNotField("StateData", "Username", "ALTER TABLE StateData ADD COLUMN Username TEXT");
				db.ExecuteIfNotField("StateData", "UserObjectId", "ALTER TABLE StateData ADD COLUMN UserObjectId TEXT");
				db.ExecuteIfNotField("StateData", "UserLicenseId", "ALTER TABLE StateData ADD COLUMN UserLicenseId TEXT");
				db.ExecuteIfNotField("StateData", "AppReview", "ALTER TABLE StateData ADD COLUMN AppReview TEXT");
				db.ExecuteIfNotField("GuideData", "MyTourLocations", "ALTER TABLE GuideData ADD COLUMN MyTourLocations TEXT");

				db.ExecuteIfNotField("GuideData", "CurrentTourId", "ALTER TABLE GuideData ADD COLUMN CurrentTourId INTEGER default 0");
				db.ExecuteIfNotField("GuideData", "SelectedTours", "ALTER TABLE GuideData ADD COLUMN SelectedTours TEXT");
				db.ExecuteIfNotField("StateData", "GuideStartCount", "ALTER TABLE StateData ADD COLUMN GuideStartCount INTEGER DEFAULT 0");

				db.ExecuteIfNotField("GuideData", "LastOpened", "ALTER TABLE GuideData ADD COLUMN LastOpened INTEGER DEFAULT 0");

				return db;
			}
		}
	}
}
