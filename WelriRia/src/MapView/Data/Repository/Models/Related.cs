/*
 * Loads Related rows from a GuideDatabase into a static cache keyed by Id, which Invalidate
 * clears.
 */
using System.Collections.Generic;
using System.Linq;

namespace MapView.Data.Repository.Models
{
    public class Related
    {
        public static IDictionary<int, Related> AllRelated;
        public int Id { get; set; }
        public string RelatedMedia { get; set; }
        public static IDictionary<int, Related> GetRelated(GuideDatabase database)
        {
            // With a null database the current cache is returned, which is null before any load or
            // after Invalidate.
            if(database!=null)
            {
                AllRelated = new Dictionary<int, Related>();
                var rows = database.Table<Related>().ToList();

                // The first row for each Id wins, and later duplicates are skipped.
                foreach (var related in rows)
                    if (!AllRelated.ContainsKey(related.Id))
                        AllRelated.Add(related.Id, related);

            }
            return AllRelated;
        }

        public static void Invalidate()
        {
            AllRelated = null;
        }
    }
}
