/*
 * Adds tables and columns to a GuideDatabase only when they are absent. Each add method runs an
 * existence check first (column info from GetTableInfo, or a sqlite_master query) and then
 * executes a CREATE or ALTER statement. CheckTableExists, CheckColumnExists, ExecuteSql and the
 * string overload of AddTableIfNot log errors and return false or do nothing. TableExists and the
 * generic AddTableIfNot let errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using MapView.Data.Repository;
using SQLite;

namespace MapView.Utils
{
    public static class SqliteTools
    {
        static public bool CheckTableExists(GuideDatabase db, string tableName)
        {
            // A table with no reported columns, or any error while reading them, counts as absent.
            bool result = false;
            try
            {
                List<SQLiteConnection.ColumnInfo> colist = db.GetTableInfo(tableName);
                if (colist != null && colist.Count > 0)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logging.LogText("CheckTableExists " + ex.Message);
            }
            return result;
        }

        public static bool CheckColumnExists(GuideDatabase db, string tableName, string columnName)
        {
            if (db == null
                || tableName == null
                || columnName == null)
            {
                return false;
            }

            try
            {
                List<SQLiteConnection.ColumnInfo> colist = db.GetTableInfo(tableName);
                if (colist != null && colist.Count > 0)
                {
                    // Both names are lowered before comparing, so "Title" matches "title". Columns
                    // whose name is null are skipped.
                    return colist.Where(columnInfo => columnInfo.Name != null).Any(columnInfo => columnInfo.Name.ToLower().Equals(columnName.ToLower()));
                }
            }
            catch (Exception ex)
            {
                Logging.LogText(ex);
            }
            return false;
        }


        /// <summary>
        /// Used as a migration step: addColumnStatement runs only when the column is not found, and
        /// ExecuteSql logs any failure instead of throwing it.
        /// </summary>
        public static void ExecuteIfNotField(this GuideDatabase db, string table, string column, string addColumnStatement)
        {
            if (CheckColumnExists(db, table, column))
            {
                return;
            }

            ExecuteSql(db, addColumnStatement);
        }

        /// <summary>
        /// Runs any non-query statement. Failures are logged together with the statement text and
        /// are not rethrown.
        /// </summary>
        public static void ExecuteSql(this GuideDatabase db, string sql)
        {
            try
            {
                SQLiteCommand cmd = db.CreateCommand(sql);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Logging.LogText("error while trying to add column to the table into the database " + ex.Message + "\n" + sql);
            }
        }

        /// <summary>
        /// Add's a table if it does not exist in the database
        /// </summary>
        /// <param name="db">SQLite database connection</param>
        /// <param name="tableName">table name to add</param>
        /// <param name="createTableString">statement that creates the table</param>
        public static void AddTableIfNot(GuideDatabase db, string tableName, string createTableString)
        {
            if (CheckTableExists(db, tableName))
            {
                return;
            }

            try
            {
                SQLiteCommand cmd = db.CreateCommand(createTableString);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Logging.LogText("error while trying to add table into the database " + ex.Message);
            }
        }

        /// <summary>
        /// Add's a table if it does not exist in the database
        /// </summary>
        /// <param name="db">SQLite database connection</param>
        /// <param name="tableName">table name to add</param>
        /// <typeparam name="T">type of the table 'schema'</typeparam>
        public static void AddTableIfNot<T>(this GuideDatabase db, string tableName)
        {
            // This uses the sqlite_master check rather than CheckTableExists, so an exception from
            // the query, including the duplicate-name case, reaches the caller.
            if (TableExists(db, tableName))
            {
                return;
            }

            db.CreateTable<T>();
        }


        /// <summary>
        /// Determines whether the table exists
        /// </summary>
        /// <param name="connection">SQL connection connection</param>
        /// <param name="tableName">Table name to check</param>
        /// <returns></returns>
        public static bool TableExists(SQLiteConnection connection, string tableName)
        {
            // Selects the sqlite_master rows of type 'table' with exactly this name. Zero rows
            // means absent, one means present, and more than one throws.
            List<object> result = connection.Query(new TableMapping(typeof(System.Data.SqlDbType)), @"SELECT * FROM sqlite_master WHERE type = 'table' AND name=? ", tableName);
            switch (result.Count)
            {
                case 0:
                    return false;
                case 1:
                    return true;
                default:
                    throw new Exception("More than one table by the name of " + tableName + " exists in the database.");
            }
        }
    }
}
