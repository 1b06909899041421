/*
 * Records each log message both through FreezingLogger and as a LogData row. The row goes to
 * InternalDataSingleton.Save, which queues it, and rows are cleared each time the internal
 * database is opened.
 */
namespace MapView.Data.Repository.InternalDataModels
{
	using System;

	using MapView.Utils;

	using SQLite;

	[Table("LogData")]
	public class LogData : ISavable
	{
		[PrimaryKey, AutoIncrement, Column("ID")]
		public int ID { get; set; }

		[Column("LogType")]
		public string LogType { get; set; }

		[Column("LogTime")]
		public DateTime LogTime { get; set; }

		[Column("Message")]
		public string Message { get; set; }

		public static void Log(Lg logType, DateTime logTime, string message)
		{
			FreezingLogger.SaveMessage(message);
			JustLog(logType, logTime, message);
		}

		private static void JustLog(Lg logType, DateTime logTime, string message)
		{
			// The Lg value is stored by its enum name.
			var ld = new LogData { LogTime = logTime, LogType = logType.ToString(), Message = message };
			ld.SaveRequest();
		}

		private void SaveRequest()
		{
			InternalDataSingleton.Save(this);
		} 

		public static void Log(Lg logType, string message)
		{
			Log(logType, DateTime.Now, message);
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

		public static void Log(Lg logType, Exception ex)
		{
			// Toys.GetExeption turns the exception into the message text, which is logged with the
			// current time.
			Log(logType, Toys.GetExeption(ex));
		}
	}
}
