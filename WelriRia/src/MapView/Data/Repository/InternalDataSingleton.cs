/*
 * Gives the rest of the app one shared handle to the internal SQLite database, with thin wrappers
 * over it. The first access to InternalDataBase resolves the file path, which may first move files
 * into the guides folder, and then opens and migrates the file through
 * GuideRepository.ForInternalDb. Every Query, Update, Insert, ExecuteSql and Table call goes
 * through that property, so any of them can trigger the open. Save queues objects in SaveDelayed
 * instead of writing them at once. RepairInternal rebuilds the file from a renamed copy, table by
 * table.
 */
namespace MapView.Data.Repository
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	using MapView.Data.Repository.InternalDataModels;
	using MapView.Utils;

	using SQLite;

	public static class InternalDataSingleton
	{
		/// <summary>
		/// Null until the first InternalDataBase access, then reused; RepairInternal replaces it
		/// with a newly opened database.
		/// </summary>
		private static GuideDatabase _internalDatabase;

		public static GuideDatabase InternalDataBase
		{
			get
			{
				if (_internalDatabase != null)
				{
					return _internalDatabase;
				}

				string internalDbPath = GetInternalDbPath();

				_internalDatabase = GuideRepository.ForInternalDb(internalDbPath);
				
				return _internalDatabase;
			}
		}

		public const string DBName = "InternalData.sqlite";

		/// <summary>
		/// Set on the first run of the file move, so the move happens at most once per process.
		/// </summary>
		private static int _firstTime;

		public static string GetInternalDbPath()
		{
			// The move is skipped entirely in InternalMode.
			if (!AppWideCode.InternalMode && _firstTime == 0)
			{
				_firstTime++;
				string location = GuidePath.GetFolderFromType(FolderType.LibraryCaches);
				string guidesFolder = GuidePath.GetGuidesFolder();
				var directory = new DirectoryInfo(location);
				var fileInfos = new List<FileInfo>(directory.GetFiles());
				foreach (FileInfo fileInfo in fileInfos)
				{
					if (!File.Exists(Path.Combine(guidesFolder, fileInfo.Name)))
					{
						// Names are matched by substring, ignoring case, so "InternalData.sqlite"
						// is moved because it contains "internaldata", unless a file of that name
						// already exists in the guides folder.
						if ((fileInfo.Name.ToLower().IndexOf("queued") >= 0) ||
						    (fileInfo.Name.ToLower().IndexOf("internaldata") >= 0) ||
						    (fileInfo.Name.ToLower().IndexOf("paid") >= 0))
						{
							File.Move(fileInfo.FullName, Path.Combine(guidesFolder, fileInfo.Name));
						}
					}
				}
			}

			return Path.Combine(GuidePath.GetGuidesFolder(), DBName);
		}

		public static void Save(ISavable obj)
		{
			SaveDelayed.AddObject(obj);
			// In the background, queued writes are flushed at once rather than waiting in the
			// queue.
			if (StateData.IsBackground())
			{
				SaveDelayed.Flush();
			}
		}

		private static void RepairInternal(string databasePath)
		{
			// The previous file is kept with "Old" appended to its path, replacing any earlier
			// copy with that name.
			string oldData = databasePath + "Old";
			GuideDatabase oldDb = null;

			try
			{
				if (File.Exists(oldData))
				{
					File.Delete(oldData);
				}

				if (File.Exists(databasePath))
				{
					File.Move(databasePath, oldData);
					oldDb = GuideRepository.ForInternalDb(oldData);
				}
			}
			catch (Exception ex)
			{
				Logger.LogExceptions(Lg.Saving, ex, false);
			}

			// This is opened even when the rename failed; the path then leads back to the existing
			// file, and the copying below is skipped because oldDb is null.
			_internalDatabase = GuideRepository.ForInternalDb(databasePath);

			if (oldDb == null)
			{
				return;
			}

			// Each table is copied in its own try block, so a table that cannot be read or
			// inserted is logged and the remaining tables are still copied.
			try
			{
				TableQuery<GuideData> guidesData = oldDb.Table<GuideData>();
				foreach (GuideData guideData in guidesData)
				{
					InternalDataBase.Insert(guideData);
				}
			}
			catch(Exception ex)
			{
				Logger.LogExceptions(Lg.Diagnostic, ex, false);
			}


			try
			{
				TableQuery<DirectionData> directionsData = oldDb.Table<DirectionData>();
				foreach (DirectionData directionData in directionsData)
				{
					InternalDataBase.Insert(directionData);
				}
			}
			catch (Exception ex)
			{
				Logger.LogExceptions(Lg.Diagnostic, ex, false);
			}

			try
			{
				TableQuery<MediaData> mediasData = oldDb.Table<MediaData>();
				foreach (MediaData mediaData in mediasData)
				{
					InternalDataBase.Insert(mediaData);
				}
			}
			catch (Exception ex)
			{
				Logger.LogExceptions(Lg.Diagnostic, ex, false);
			}

			try
			{
				TableQuery<StateData> allStates = oldDb.Table<StateData>();
				foreach (StateData stateData in allStates)
				{
					InternalDataBase.Insert(stateData);
				}
			}
			catch (Exception ex)
			{
				Logger.LogExceptions(Lg.Diagnostic, ex, false);
			}

			try
			{
				TableQuery<LogData> logsData = oldDb.Table<LogData>();
				foreach (LogData logData in logsData)
				{
					InternalDataBase.Insert(logData);
				}
			}
			catch (Exception ex)
			{
				Logger.LogExceptions(Lg.Diagnostic, ex, false);
			}

			oldDb.Close();
		}

		public static IEnumerable<T> Query<T>(string sql, object[] objects) where T :new()
		{
			return InternalDataBase.Query<T> (sql, objects);
		}

		public static void Update(object dataObj)
		{
			InternalDataBase.Update(dataObj);
		}

		public static void Insert(object dataObj)
		{
			InternalDataBase.Insert(dataObj);
		}

		public static void ExecuteSql(string sql)
		{
			SqliteTools.ExecuteSql(InternalDataBase, sql);
		}

		public static IEnumerable<T> Table<T>() where T : new()
		{
			return InternalDataBase.Table<T> ();
		}
	}
}
