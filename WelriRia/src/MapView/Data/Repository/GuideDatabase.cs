/*
 * Extends the sqlite-net connection with a typed query helper, a delete by primary key and a
 * per-connection cache of table mappings keyed by type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace MapView.Data.Repository
{
    public class GuideDatabase : SQLiteConnection
    {
        public const string DbName = "Guide.sqlite";
        private Dictionary<string, TableMapping> _mappings;
        /// <summary>
        /// The true argument is sqlite-net's storeDateTimeAsTicks flag.
        /// </summary>
        public GuideDatabase(string dbPath) : base(dbPath, true) {}

        public TableQuery<T> Table<T>() where T : new()
        {
            return new TableQuery<T>(this);
        }

        /// <summary>
        /// For table Guide with primary key Id this runs delete from "Guide" where "Id" = ?,
        /// binding the key as a parameter, and returns the affected row count; T needs a primary
        /// key.
        /// </summary>
        public int Delete<T>(object primaryKey)
        {
            TableMapping tableMapping = GetMapping(typeof(T));
            TableMapping.Column pk = tableMapping.PK;
            string query = string.Format("delete from \"{0}\" where \"{1}\" = ?", tableMapping.TableName, pk.Name);
            return Execute(query, primaryKey);
        }

        /// <summary>
        /// Each mapping is built once per type full name with no create flags and reused
        /// afterwards.
        /// </summary>
        public TableMapping GetMapping(Type type)
        {
            if (_mappings == null)
            {
                _mappings = new Dictionary<string, TableMapping>();
            }
            TableMapping tableMapping;
            if (!_mappings.TryGetValue(type.FullName, out tableMapping))
            {
                tableMapping = new TableMapping(type, CreateFlags.None);
                _mappings[type.FullName] = tableMapping;
            }
            return tableMapping;
        }
    }
}
