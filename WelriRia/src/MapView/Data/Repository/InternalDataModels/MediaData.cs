/*
 * Keeps play counters and durations for media items in the internal database. Each item is keyed
 * by a string that places the medium either directly under its guide or under its guide, location
 * and direction. Init loads one guide's rows into a dictionary that Get then reads from and adds
 * to. Save and SaveRequest do nothing for an item whose key could not be built.
 */
namespace MapView.Data.Repository.InternalDataModels
{
	using System.Collections.Generic;
	using System.Linq;

	using MapView.Data.Repository.Models;
	using MapView.Utils;

	using SQLite;

	[Table("MediasData")]
	public class MediaData : ISavable
	{
		[PrimaryKey, AutoIncrement, Column("ID")]
		public int ID { get; set; }

		[Unique, Column("MediaId")]
		public string MediaId { get; set; }

		[Column("AudioPlayedCounter")]
		public int AudioPlayedCounter { get; set; }

		[Column("Duration")]
		public double Duration { get; set; }

		public void Save()
		{
			// An item without a key is never stored, so its counter lasts only as long as the
			// object.
			if (MediaId == null)
			{
				return;
			}
			if (ID > 0)
			{
				InternalDataSingleton.Update(this);
			}
			else
			{
				InternalDataSingleton.Insert(this);
			}
		}

		public static void ClearCounters(int guideId)
		{
			// The same prefix rule as Init applies: guide 5 matches "5-2-9-4" and "5-4" but not
			// "51-4".
			string sql = "UPDATE MediasData SET AudioPlayedCounter=0 WHERE MediaId LIKE '" + guideId + "-%'";
			InternalDataSingleton.ExecuteSql(sql);
		}

		public static Dictionary<string, MediaData> Init(int guideId)
		{
			string sql = "SELECT * FROM MediasData WHERE MediaId LIKE '" + guideId + "-%'";

			Logger.Log(Lg.Common, sql, false);

			IEnumerable<MediaData> mdQuery = InternalDataSingleton.Query<MediaData>(sql, new object[0]);

			return mdQuery.ToDictionary(mediaData => mediaData.MediaId);
		}

		public static MediaData Get(JaMedia medium, Dictionary<string, MediaData> mediaData)
		{
			string mediaId = GetId(medium);
			return Get(mediaId, mediaData);
		}

		private static MediaData Get(string mediaId, Dictionary<string, MediaData> allMediaData)
		{
			MediaData mediaData;
			// A null key gives a fresh object that is not cached, because a Dictionary cannot hold
			// a null key.
			if ((mediaId == null) || (!allMediaData.ContainsKey(mediaId)))
			{
				mediaData = new MediaData
				{
					MediaId = mediaId
				};
				if (mediaId != null)
				{
					allMediaData.Add(mediaData.MediaId, mediaData);
				}
			}
			else
			{
				mediaData = allMediaData[mediaId];
			}

			return mediaData;
		}

		private static string GetId(JaMedia medium)
		{
			Guide guide = medium.GetGuide();
			if (guide == null)
			{
				return null;
			}

			JaDirection direction = medium.GetParentDir();

			// A medium under a direction needs that direction's location; if the location is
			// missing, the method returns null rather than using the shorter form.
			if (direction!=null)
			{
				JaLocation location = direction.GetLocation();
				if (location != null)
				{
					// Guide 5, location 2, direction 9, medium 4 gives "5-2-9-4"; the same medium
					// placed directly under guide 5 gives "5-4".
					return guide.Id + "-" + location.Id + "-" + direction.Id + "-" + medium.Id;
				}
			}
			else
			{
				if (medium.ParentGuide != null)
				{
					return guide.Id + "-" + medium.Id;
				}
			}
			return null;
		}

		public void SaveRequest()
		{
			if (MediaId == null)
			{
				return;
			}
			InternalDataSingleton.Save(this);
		}
	}
}
