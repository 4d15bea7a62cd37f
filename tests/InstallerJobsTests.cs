/*
 * Exercises the database steps against the real Service.db beside the test assembly. Each test
 * therefore first empties Settings with ClearDB, so rows left by the other test or by earlier runs
 * cannot affect it. Rows reads the table back through its own connection, optionally after running
 * raw SQL first.
 */
using System.Collections.Generic;
using System.IO;

using Mono.Data.Sqlite;
using Service;
using SQLiteManager;
using Xunit;

namespace Tests
{
    // The database steps of ProjectInstaller's Install and Uninstall, through the same calls
    public class InstallerJobsTests
    {
        // Runs SQL on the service's database (the file beside Service.exe) and returns its rows afterwards
        private static Dictionary<string, string> Rows(string query = null)
        {
            Dictionary<string, string> rows = new Dictionary<string, string>();
            string dir = Path.GetDirectoryName(typeof(SQLiteDataBase).Assembly.Location);
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(dir, "Service.db")))
            {
                connection.Open();
                if (query != null)
                {
                    // Runs before the SELECT so the returned rows reflect the change. The tests
                    // use it to seed a Key row, which no SQLiteDataBase method writes.
                    new SqliteCommand(query, connection).ExecuteNonQuery();
                }
                using (SqliteCommand command = new SqliteCommand("SELECT Name, Value FROM Settings", connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows[reader.GetString(0)] = reader.GetString(1);
                    }
                }
            }
            return rows;
        }

        [Fact]
        public void InstallRecordsTheInstallFolderAndASecondInstallReplacesIt()
        {
            new SQLiteDataBase().ClearDB();

            new SQLiteDataBase().AddInstallDir(@"C:\Program Files\WelreRel");
            // The second write replaces the first through INSERT OR REPLACE on the primary key,
            // leaving one row.
            new SQLiteDataBase().AddInstallDir(@"D:\WelreRel");

            Assert.Equal(new Dictionary<string, string> { { "InstallDir", @"D:\WelreRel" } }, Rows());
        }

        [Fact]
        public void UninstallInvalidatesTheKeyThenClearsTheDatabase()
        {
            SQLiteDataBase sql = new SQLiteDataBase();
            sql.ClearDB();
            sql.AddInstallDir(@"C:\Program Files\WelreRel");
            Rows("INSERT INTO Settings (Name, Value) VALUES ('Key', 'secret')");

            new EvdezaService().invalidateKey();
            // Only the Key row is removed, and InstallDir stays until ClearDB runs.
            Assert.Equal(new Dictionary<string, string> { { "InstallDir", @"C:\Program Files\WelreRel" } }, Rows());

            sql.ClearDB();
            // ClearDB deletes every row but keeps the table, so the SELECT in Rows still succeeds
            // and returns nothing.
            Assert.Empty(Rows());
        }
    }
}
