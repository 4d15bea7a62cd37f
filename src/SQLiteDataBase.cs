/*
 * Stores name/value settings in Service.db beside the loaded assembly. Each public method runs one
 * statement through Execute, which opens and closes its own connection, so an instance holds only
 * the connection string.
 */
using System.IO;

using Mono.Data.Sqlite;

namespace SQLiteManager
{
    // The service's database: one name/value table in an SQLite file beside the assembly (the install folder)
    public class SQLiteDataBase
    {
        private string connectionString;

        public SQLiteDataBase()
        {
            string dir = Path.GetDirectoryName(typeof(SQLiteDataBase).Assembly.Location);
            connectionString = "Data Source=" + Path.Combine(dir, "Service.db");
            // Runs on every construction. IF NOT EXISTS makes repeats harmless, so every other
            // method can assume the table exists.
            Execute("CREATE TABLE IF NOT EXISTS Settings (Name TEXT PRIMARY KEY, Value TEXT)", null, null);
        }

        public void AddInstallDir(string dir)
        {
            // Name is the primary key, so a later call replaces the row: writing C:\A and then
            // D:\B leaves only D:\B.
            Execute("INSERT OR REPLACE INTO Settings (Name, Value) VALUES ('InstallDir', @value)", "@value", dir);
        }

        public void RemoveKey()
        {
            Execute("DELETE FROM Settings WHERE Name = 'Key'", null, null);
        }

        public void ClearDB()
        {
            Execute("DELETE FROM Settings", null, null);
        }

        private void Execute(string query, string name, string value)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(query, connection))
                {
                    // A null name means the query takes no parameter, and value is bound only when
                    // a name is given.
                    if (name != null)
                    {
                        command.Parameters.AddWithValue(name, value);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
