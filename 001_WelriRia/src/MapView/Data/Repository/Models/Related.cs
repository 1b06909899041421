using System.Collections.Generic;
using System.Linq;

namespace MapView.Data.Repository.Models
{
    public class Related
    {
        public static IDictionary<int, Related> Tt;
        public int Id { get; set; }
        public string RelatedMedia { get; set; }
        public static IDictionary<int, Related> GetRelated(GuideDatabase database)
        {
            if(database!=null)
            {
                Tt = new Dictionary<int, Related>();
                var ll = database.Table<Related>().ToList();

                foreach (var u in ll)
                    if (!Tt.ContainsKey(u.Id))
                        Tt.Add(u.Id, u);

            }
            return Tt;
        }

        public static void Invalidate()
        {
            Tt = null;
        }
    }
}
