// The host's part: it creates the blob store table, then reads one command a line and calls the
// plug-in's FFI entries with the script runtime's types, printing each callback's table as it arrives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BinaryDataManager.Constants;
using BinaryDataManager.FFI;
using Framework;
using Microsoft.Data.Sqlite;

namespace Example
{
    /// <summary>
    /// Reads commands from standard input until it ends. The first word of each line picks the
    /// call, and the later words are its arguments.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Holds the database path from the first argument. Both Sql and every FFI call that takes
        /// a database use it.
        /// </summary>
        static string database;

        static void Main(string[] args)
        {
            // Exactly three arguments are needed: the database file, the server URL used as
            // DOWNLOAD_URL and the scope used as SCOPE_NAME. Any other count prints the usage and
            // exits with code 2.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- DATABASE SERVER_URL SCOPE");
                Environment.Exit(2);
            }
            database = args[0];
            // The script is read from the program's output folder, not the working folder. It runs
            // before the first command is read.
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "BlobStore.sql")));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Empty entries are dropped, so a run of spaces separates words like a single
                // space. A blank line gives no words and is skipped.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length > 0)
                    {
                        // The trimmed line is passed too, so the sql command keeps the spacing of
                        // its statement.
                        Run(words, line.Trim(), args[1], args[2]);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from a command is printed after "!" and the loop goes on. This
                    // includes an index out of range when too few words were given.
                    Console.WriteLine("! " + e.Message);
                }
            }
        }

        static void Run(string[] words, string line, string serverUrl, string scope)
        {
            switch (words[0])
            {
                case "sql":
                    // The statement is the text after "sql", leading space included. For example,
                    // "sql SELECT 1" runs " SELECT 1".
                    Sql(line.Substring("sql".Length));
                    break;
                case "create":
                    // Words 1 to 3 go to CreateTask in order, and word 3 is parsed by Keys. An
                    // optional fifth word sets CHUNK_SIZE, stored as a double.
                    LuaTable config = Table(BinaryConstants.DOWNLOAD_URL, serverUrl, BinaryConstants.SCOPE_NAME, scope);
                    if (words.Length > 4)
                    {
                        config.setTable(BinaryConstants.CHUNK_SIZE, double.Parse(words[4]));
                    }
                    BinaryDataFFI.CreateTask(database, words[1], words[2], Keys(words[3]), config, Print("success"), Print("error"));
                    break;
                case "start":
                    BinaryDataFFI.StartDownload(words[1], Print("success"), Print("error"));
                    break;
                case "pause":
                    BinaryDataFFI.PauseDownload(words[1], Print("success"), Print("error"));
                    break;
                case "resume":
                    BinaryDataFFI.ResumeDownload(words[1], Print("success"), Print("error"));
                    break;
                case "cancel":
                    BinaryDataFFI.CancelDownload(words[1], Print("success"), Print("error"));
                    break;
                case "path":
                    BinaryDataFFI.getBinaryDataFilePath(database, words[1], words[2], Keys(words[3]), Print("success"), Print("error"));
                    break;
                case "delete":
                    // The fifth word becomes shouldDeleteBeforeSyncSession as a string, without
                    // being parsed.
                    BinaryDataFFI.DeleteBinaryObject(database, words[1], words[2], Keys(words[3]),
                        Table("shouldDeleteBeforeSyncSession", words[4]), Print("success"), Print("error"));
                    break;
                case "clear":
                    BinaryDataFFI.ClearBinaryDataManagerState();
                    Console.WriteLine("cleared");
                    break;
                default:
                    Console.WriteLine("commands: sql, create, start, pause, resume, cancel, path, delete, clear");
                    break;
            }
        }

        /// <summary>
        /// Runs a statement on the host's database and prints the rows it returns.
        /// </summary>
        static void Sql(string sql)
        {
            using var connection = new SqliteConnection("Data Source=" + database);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                Console.WriteLine(string.Join(" | ", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i) + "=" + reader.GetValue(i))));
            }
        }

        /// <summary>
        /// A script table of the key and value pairs given in turn.
        /// </summary>
        static LuaTable Table(params object[] keysAndValues)
        {
            // Takes arguments in pairs. With an odd count, reading the last key's value throws,
            // and Main prints that error.
            var table = new LuaTable();
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                table.setTable(keysAndValues[i], keysAndValues[i + 1]);
            }
            return table;
        }

        /// <summary>
        /// The primary key table of KEY=VALUE[,KEY=VALUE].
        /// </summary>
        static LuaTable Keys(string keys)
        {
            // Split with a limit of 2 keeps any later "=" inside the value. For example,
            // "id=7,q=a=b" gives {id=7, q=a=b}, and all values stay strings. A pair without "="
            // adds one item only, which shifts every later pair.
            return Table(keys.Split(',').SelectMany(pair => pair.Split('=', 2)).ToArray<object>());
        }

        static IJSFunction Print(string label)
        {
            return new Printer(label);
        }

        sealed class Printer : IJSFunction
        {
            private readonly string label;

            public Printer(string label)
            {
                this.label = label;
            }

            public void doExecuteClosure(object[] args)
            {
                // Only the first callback argument is printed, after the label that tells success
                // from error.
                Console.WriteLine(label + " " + Format(args[0]));
            }

            static string Format(object value)
            {
                // A non-table value goes through Convert.ToString, which turns null into an empty
                // string. Nested tables are formatted recursively, each inside its own braces.
                if (!(value is LuaTable table))
                {
                    return Convert.ToString(value);
                }
                var entries = new List<string>();
                var iterator = table.getHashEnumerator();
                while (iterator.MoveNext())
                {
                    entries.Add(iterator.Key + "=" + Format(iterator.Value));
                }
                return "{" + string.Join(", ", entries) + "}";
            }
        }
    }
}
