using SQLitePCL;

namespace BinaryDataManager.Util
{
    /// <summary>
    /// One open connection to the host's SQLite database file.
    /// </summary>
    public class DatabaseHandler
    {
        private readonly SQLiteConnection connection;

        public DatabaseHandler(string dbname)
        {
            connection = new SQLiteConnection(dbname);
        }

        public SQLiteConnection getConnection()
        {
            return connection;
        }

        public void close()
        {
            connection.Dispose();
        }
    }
}
