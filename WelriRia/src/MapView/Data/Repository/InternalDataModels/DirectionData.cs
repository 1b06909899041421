/*
 * Keeps a visit counter for each direction in the internal database, keyed by a string built from
 * the guide, location and direction ids. Init loads one guide's rows into a dictionary. Get looks
 * up or creates a direction's entry in that dictionary, and ClearCounters resets every counter of
 * a guide directly in the table.
 */
namespace MapView.Data.Repository.InternalDataModels
{
	using System.Collections.Generic;
	using System.Linq;

	using MapView.Data.Repository.Models;

	using SQLite;

	[Table("DirectionData")]
	public class DirectionData : ISavable
	{
		[PrimaryKey, AutoIncrement, Column("ID")]
		public int ID { get; set; }

		[Unique, Column("DirectionId")]
		public string DirectionId { get; set; }

		[Column("BeenInDirCounter")]
		public int BeenInDirCounter { get; set; }

		public void Save()
		{
			// ID stays 0 until the row is inserted, so a positive ID means the row exists and gets
			// updated instead.
			if (ID > 0)
			{
				InternalDataSingleton.Update(this);
			}
			else
			{
				InternalDataSingleton.Insert(this);
			}
		}

		public static Dictionary<string, DirectionData> Init(int guideId)
		{
			// The dash keeps guide prefixes apart: for guide 12 the pattern "12-%" matches
			// "12-3-7" but not "123-3-7".
			string sql = "SELECT * FROM DirectionData WHERE DirectionId LIKE '"+guideId+"-%'";

			IEnumerable<DirectionData> directions = InternalDataSingleton.Query<DirectionData> (sql, new object[0]);

			return directions.ToDictionary(directionData => directionData.DirectionId);
		}

		private static DirectionData Get(string directionId, Dictionary<string, DirectionData> directionsData)
		{
			DirectionData directionData;
			// A missing entry is created with ID 0 and cached, so later lookups return the same
			// object and its Save inserts it.
			if (!directionsData.ContainsKey(directionId))
			{
				directionData = new DirectionData
				{
					DirectionId = directionId
				};
				directionsData.Add(directionData.DirectionId, directionData);
			}
			else
			{
				directionData = directionsData[directionId];
			}

			return directionData;
		}

		public static DirectionData Get(JaDirection direction, Dictionary<string, DirectionData> directionsData)
		{
			string directionId = GetId(direction);
			// Without a location and parent guide no key exists; this object is not cached, so its
			// changes are not found by later lookups.
			if (directionId == null)
			{
				return new DirectionData();
			}
			return Get(directionId, directionsData);
		}

		private static string GetId(JaDirection direction)
		{
			JaLocation location = direction.GetLocation();
			if (location != null)
			{
				Guide guide = location.GetParentGuide();
				if (guide != null)
				{
					// Guide 12, location 3, direction 7 gives "12-3-7".
					return guide.Id + "-" + location.Id + "-" + direction.Id;
				}
			}
			return null;
		}

		public static void ClearCounters(int guideId)
		{
			InternalDataSingleton.ExecuteSql("UPDATE DirectionData SET BeenInDirCounter=0 WHERE DirectionId LIKE '"+guideId+"-%'");
		}
	}
}
