/*
 * Turns a comma-separated string of integer ids into the matching items from a lookup, and logs
 * every id that fails to parse or is absent.
 */
using System;
using System.Collections.Generic;
using MapView.Utils;

namespace MapView.Data.Repository.Models
{
    public class Listable<T>
    {
        public static List<T> Get(string indices, IDictionary<int, T> allItems)
        {
            if (string.IsNullOrWhiteSpace(indices))
                return new List<T>();

            string[] indicesStrings = indices.Split(',');

            // Keying by id drops duplicate ids, so "3,3,5" yields two items.
            var selected=new Dictionary<int, T>();

            foreach (var s in indicesStrings)
            {
                // An entry such as " 4" still parses, because int.TryParse accepts leading and
                // trailing white space by default.
                if (int.TryParse(s, out int i))
                {
                    if (allItems.ContainsKey(i))
                        selected[i] = allItems[i];
                    else
                        Logging.LogText(typeof(T).Name + " with id " + i + " not found");
                }
                else
                    Logging.LogStacktrace(typeof(T).Name + ": unsuccessful parse of id:" + s + "|");
            }
            return new List<T>(selected.Values);
        }
    }
}
