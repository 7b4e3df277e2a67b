/*
 * Shared plumbing for the FFI tests. Outcome turns the pair of script callbacks that each FFI call
 * takes into a blocking result. FfiTest gives each test instance a new SQLite file with the blob
 * store schema and a photos table. Whichever of an Outcome's closures runs first copies the
 * returned LuaTable into a dictionary and completes the Outcome; Succeeded or Failed waits up to
 * 60 seconds and asserts which closure it was. Sql opens a new connection for each statement, so
 * the tests and the FFI code work on the same file without sharing a connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BinaryDataManager.Constants;
using BinaryDataManager.FFI;
using Framework;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Tests
{
    /// <summary>The script's pair of callbacks for one call, and the table that came back.</summary>
    sealed class Outcome
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps a waiter's continuation off the thread that runs
        /// the callback.
        /// </summary>
        private readonly TaskCompletionSource<(bool success, Dictionary<string, object> table)> done =
            new TaskCompletionSource<(bool, Dictionary<string, object>)>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Each read makes a new closure, and all of them complete this same Outcome.
        /// </summary>
        public IJSFunction Success => new Closure(this, true);
        public IJSFunction Error => new Closure(this, false);

        public Dictionary<string, object> Succeeded() => Await(true);
        public Dictionary<string, object> Failed() => Await(false);

        private Dictionary<string, object> Await(bool success)
        {
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "no callback came");
            // When the wrong callback came, the failure message lists the returned table's
            // entries, such as its errorCode.
            Assert.True(done.Task.Result.success == success, string.Join(", ", done.Task.Result.table));
            return done.Task.Result.table;
        }

        sealed class Closure : IJSFunction
        {
            private readonly Outcome outcome;
            private readonly bool success;
            public Closure(Outcome outcome, bool success) { this.outcome = outcome; this.success = success; }

            public void doExecuteClosure(object[] args)
            {
                var table = new Dictionary<string, object>();
                // args[0] must be a LuaTable whose keys are strings, or the cast throws inside the
                // callback.
                var entries = ((LuaTable)args[0]).getHashEnumerator();
                while (entries.MoveNext()) table[(string)entries.Key] = entries.Value;
                // TrySetResult keeps the first callback's result, so any later call of either
                // closure is ignored.
                outcome.done.TrySetResult((success, table));
            }
        }
    }

    /// <summary>
    /// A fresh host database with the blob store table and a photos table whose binary column is
    /// image; the manager's state and the download folder are cleared first.
    /// </summary>
    public abstract class FfiTest
    {
        protected readonly string Database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        protected FfiTest()
        {
            // The manager's static state and the download folder outlive a test, so each
            // constructor clears both before building the database.
            BinaryDataFFI.ClearBinaryDataManagerState();
            if (Directory.Exists(BinaryConstants.PARENT_DIRECTORY_PATH)) Directory.Delete(BinaryConstants.PARENT_DIRECTORY_PATH, true);
            // BlobStore.sql is read from the folder that holds the test binaries.
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "BlobStore.sql")));
            Sql("CREATE TABLE photos (id INTEGER PRIMARY KEY, name TEXT, blobref_image INTEGER)");
        }

        protected object Sql(string sql)
        {
            using var connection = new SqliteConnection("Data Source=" + Database);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            // ExecuteScalar gives the first column of the first row, or null when there is no row,
            // so one helper serves table creation, updates and single-value queries.
            return command.ExecuteScalar();
        }

        protected static LuaTable Table(params (string key, object value)[] entries)
        {
            var table = new LuaTable();
            foreach (var (key, value) in entries) table.setTable(key, value);
            return table;
        }

        /// <summary>
        /// The record key is passed as text even though id is an integer column.
        /// </summary>
        protected static LuaTable Keys(int id) => Table(("id", id.ToString()));

        /// <summary>Creates the download task for photo id and returns its blob id.</summary>
        protected string Create(int id, string url = "http://127.0.0.1:1/", double chunkSize = 1000)
        {
            var created = new Outcome();
            BinaryDataFFI.CreateTask(Database, "photos", "image", Keys(id),
                Table((BinaryConstants.DOWNLOAD_URL, url), (BinaryConstants.SCOPE_NAME, "scope"), (BinaryConstants.CHUNK_SIZE, chunkSize)),
                created.Success, created.Error);
            // The test fails unless the success table carries a BlobID.
            return (string)created.Succeeded()["BlobID"];
        }

        /// <summary>
        /// Convert.ToInt32 is needed because SQLite returns integers as long.
        /// </summary>
        protected int BlobState(string blobId) => Convert.ToInt32(Sql("SELECT state FROM konysyncBLOBSTOREMANAGER WHERE id = " + blobId));
    }
}
