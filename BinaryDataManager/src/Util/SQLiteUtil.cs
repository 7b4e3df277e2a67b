using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SQLitePCL;

namespace BinaryDataManager.Util
{
    /// <summary>
    /// Builds and runs the plug-in's queries, one at a time across its threads. Table and column
    /// names go into the SQL; every value is bound as a parameter.
    /// </summary>
    public static class SQLiteUtil
    {
        public static readonly Mutex mutex = new Mutex();

        /// <summary>
        /// Runs the select and returns the statement on its first row (DataCount is 0 when there is
        /// none). The mutex stays held: the caller disposes the statement, then releases it.
        /// </summary>
        public static ISQLiteStatement ExecuteSelect(SQLiteConnection connection, string table, List<string> columns, Dictionary<string, string> whereClause)
        {
            List<string> values = new List<string>();
            string sql = string.Format("SELECT {0} FROM {1}{2}", columns == null ? "*" : string.Join(", ", columns), table, Where(whereClause, values));
            mutex.WaitOne();
            try
            {
                ISQLiteStatement statement = Prepare(connection, sql, values);
                statement.Step();
                return statement;
            }
            catch
            {
                mutex.ReleaseMutex();
                throw;
            }
        }

        /// <summary>
        /// Returns the new row's id, or -1 when the insert fails.
        /// </summary>
        public static long ExecuteInsert(SQLiteConnection connection, string table, Dictionary<string, string> values)
        {
            List<string> parameters = values.Values.ToList();
            string placeholders = string.Join(", ", values.Keys.Select((key, index) => "?" + (index + 1)));
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table, string.Join(", ", values.Keys), placeholders);
            try
            {
                return Execute(connection, sql, parameters, "SELECT last_insert_rowid() AS result");
            }
            catch (System.Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns the number of rows changed.
        /// </summary>
        public static int ExecuteUpdate(SQLiteConnection connection, string table, Dictionary<string, string> values, Dictionary<string, string> whereClause)
        {
            List<string> parameters = values.Values.ToList();
            string assignments = string.Join(", ", values.Keys.Select((key, index) => key + " = ?" + (index + 1)));
            string sql = string.Format("UPDATE {0} SET {1}{2}", table, assignments, Where(whereClause, parameters));
            return (int)Execute(connection, sql, parameters, "SELECT changes() AS result");
        }

        /// <summary>
        /// Returns the number of rows deleted.
        /// </summary>
        public static int ExecuteDelete(SQLiteConnection connection, string table, Dictionary<string, string> whereClause)
        {
            List<string> parameters = new List<string>();
            string sql = string.Format("DELETE FROM {0}{1}", table, Where(whereClause, parameters));
            return (int)Execute(connection, sql, parameters, "SELECT changes() AS result");
        }

        /// <summary>
        /// Adds the where clause's values to the parameters and returns its SQL, empty for none.
        /// </summary>
        private static string Where(Dictionary<string, string> whereClause, List<string> parameters)
        {
            if (whereClause == null || whereClause.Count == 0)
            {
                return "";
            }
            List<string> conditions = new List<string>();
            foreach (KeyValuePair<string, string> condition in whereClause)
            {
                parameters.Add(condition.Value);
                conditions.Add(condition.Key + " = ?" + parameters.Count);
            }
            return " WHERE " + string.Join(" AND ", conditions);
        }

        private static ISQLiteStatement Prepare(SQLiteConnection connection, string sql, List<string> values)
        {
            ISQLiteStatement statement = connection.Prepare(sql);
            for (int index = 0; index < values.Count; index++)
            {
                statement.Bind(index + 1, values[index]);
            }
            return statement;
        }

        /// <summary>
        /// Runs the statement, then the query that reads its result, both under the mutex.
        /// </summary>
        private static long Execute(SQLiteConnection connection, string sql, List<string> values, string resultQuery)
        {
            mutex.WaitOne();
            try
            {
                using (ISQLiteStatement statement = Prepare(connection, sql, values))
                {
                    statement.Step();
                }
                using (ISQLiteStatement result = connection.Prepare(resultQuery))
                {
                    result.Step();
                    return (long)result["result"];
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }
}
