using System;
using System.Data.SQLite;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModalityWorklistViewer.Tests
{
    /// <summary>
    /// Makes a new, empty worklist database from the schema in db/ for each test.
    /// </summary>
    public static class WorklistDatabase
    {
        public static string Schema(string name)
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db", name));
        }

        /// <summary>Returns the connection string of a new SQLite file made from mwl_sqlite.sql.</summary>
        public static string NewSqlite()
        {
            string path = Path.Combine(Path.GetTempPath(), "mwl-test-" + Guid.NewGuid().ToString("N") + ".db");
            string connectionString = "Data Source=" + path + ";Version=3";
            ExecuteSqlite(connectionString, Schema("mwl_sqlite.sql"));
            return connectionString;
        }

        public static void ExecuteSqlite(string connectionString, string sql)
        {
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                new SQLiteCommand(sql, connection).ExecuteNonQuery();
            }
        }
    }
}
