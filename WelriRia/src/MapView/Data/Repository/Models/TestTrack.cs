/*
 * SQLite row holding one recorded position fix with speed and accuracy values.
 */
using System;
using SQLite;

namespace MapView.Data.Repository.Models
{
	public class TestTrack
	{
		/// <summary>
		/// Two fixes that share a timestamp collide on this key.
		/// </summary>
		[PrimaryKey]
		public DateTime Time { get; set; }

		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public double Altitude { get; set; }
		public double Speed { get; set; }
		public double HorizontalAcc { get; set; }
		public double VerticalAcc { get; set; }
	}


}
