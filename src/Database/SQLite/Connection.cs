using System.Data.SQLite;
using System.IO;

namespace Trunking_Recorder.Database.SQLite
{
    /// <summary>
    /// Opens connections to the SQLite file TrunkingRecorder.db in Settings.DatabaseOutputFolder, or in the settings
    /// directory when that setting is empty. Settings.DatabaseCacheMem is the page cache in MB (0 keeps SQLite's default).
    /// </summary>
    public class Connection
    {
        public const string FileName = "TrunkingRecorder.db";

        public SQLiteConnection Connect()
        {
            string Folder = Settings.DatabaseOutputFolder == "" ? Settings.SettingsDirectory : Settings.DatabaseOutputFolder;
            SQLiteConnection Connection = Connect(Path.Combine(Folder, FileName));
            if (Settings.DatabaseCacheMem > 0)
            {
                // a negative cache_size is in KiB
                Sql.Execute(Connection, null, "PRAGMA cache_size = " + (-Settings.DatabaseCacheMem * 1024));
            }
            return Connection;
        }

        // Waits up to 30 s for another connection's write lock before failing
        public SQLiteConnection Connect(string File)
        {
            SQLiteConnection Connection = new SQLiteConnection("Data Source=" + File + ";Default Timeout=30");
            Connection.Open();
            return Connection;
        }
    }
}
