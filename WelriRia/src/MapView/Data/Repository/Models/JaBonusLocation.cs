/*
 * Location stored in the SQLite table Bonus, adding a Hidden string to JaLocation.
 */
using SQLite;


namespace MapView.Data.Repository.Models
{
	[Table("Bonus")]
	public class JaBonusLocation:JaLocation
	{
		public string Hidden { get; set; }
       
	}
}
