using System;
using System.Data.SQLite;

namespace Trunking_Recorder.Database.SQLite
{
    /// <summary>
    /// The database version is PRAGMA user_version (0 for a new file).
    /// </summary>
    static class Utilities
    {
        public static int GetDBVersion(SQLiteConnection Connection)
        {
            return Convert.ToInt32(Sql.Scalar(Connection, null, "PRAGMA user_version"));
        }

        public static void UpdateDBVersion(int Version, SQLiteConnection Connection)
        {
            Sql.Execute(Connection, null, "PRAGMA user_version = " + Version);
        }

        public static bool CheckIfColumnExists(string TableName, string ColumnName, SQLiteConnection Connection)
        {
            return Convert.ToInt32(Sql.Scalar(Connection, null, "SELECT COUNT(*) FROM pragma_table_info(@Table) WHERE name = @Column", "Table", TableName, "Column", ColumnName)) > 0;
        }
    }
}
