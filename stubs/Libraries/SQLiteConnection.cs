// Stand-in for the SQLitePCL library's connection and statement, which are not served here.
// It runs on Microsoft.Data.Sqlite and holds only the members that DatabaseHandler and SQLiteUtil call.
using System;
using Microsoft.Data.Sqlite;

namespace SQLitePCL
{
    public enum SQLiteResult
    {
        ROW,
        DONE
    }

    /// <summary>
    /// An open connection to one SQLite file.
    /// </summary>
    public class SQLiteConnection : IDisposable
    {
        private readonly SqliteConnection connection;

        public SQLiteConnection(string databasePath)
        {
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
            connection.Open();
        }

        /// <summary>
        /// Prepares a statement whose parameters are written ?1, ?2 … and bound by that number.
        /// </summary>
        public ISQLiteStatement Prepare(string sql)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            return new SQLiteStatement(command);
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }

    public interface ISQLiteStatement : IDisposable
    {
        void Bind(int index, object value);
        SQLiteResult Step();
        /// <summary>The number of columns in the current row; 0 when there is none.</summary>
        int DataCount { get; }
        /// <summary>The current row's value of the named column; null for SQL NULL.</summary>
        object this[string columnName] { get; }
    }

    class SQLiteStatement : ISQLiteStatement
    {
        private readonly SqliteCommand command;
        private SqliteDataReader reader;
        private bool onRow;

        public SQLiteStatement(SqliteCommand command)
        {
            this.command = command;
        }

        public void Bind(int index, object value)
        {
            command.Parameters.AddWithValue("?" + index, value ?? DBNull.Value);
        }

        public SQLiteResult Step()
        {
            if (reader == null)
            {
                reader = command.ExecuteReader();
            }
            onRow = reader.Read();
            return onRow ? SQLiteResult.ROW : SQLiteResult.DONE;
        }

        public int DataCount
        {
            get { return onRow ? reader.FieldCount : 0; }
        }

        public object this[string columnName]
        {
            get
            {
                object value = reader[columnName];
                return value is DBNull ? null : value;
            }
        }

        public void Dispose()
        {
            reader?.Dispose();
            command.Dispose();
        }
    }
}
