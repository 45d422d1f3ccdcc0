/*
 * Builds the SQLite schema: Database calls one method per table group, and each passes a script of
 * CREATE TABLE and CREATE INDEX IF NOT EXISTS statements to Run, which executes it in its own
 * transaction and commits. Because every script can be repeated without effect, the whole sequence
 * can run on each start. The only change made to an existing table is adding Calls.Text when it is
 * missing. The version number is written last, after every table step has returned, so an
 * exception in any step leaves the stored version as it was.
 */
using System.Data.SQLite;

namespace Trunking_Recorder.Database.SQLite
{
    /// <summary>
    /// The SQL Server schema of MSSQL.Create in SQLite form: identity keys are INTEGER PRIMARY KEY AUTOINCREMENT,
    /// NVARCHAR is TEXT, FLOAT is REAL, BIT is INTEGER 0/1, INCLUDE columns are appended to the index keys. Every step
    /// is IF NOT EXISTS, so it runs on a new or an existing file.
    /// </summary>
    static class Create
    {
        /// <summary>
        /// Compared with the value from Utilities.GetDBVersion after all tables exist, and written
        /// only when the two differ.
        /// </summary>
        public const int CurrentDBVersion = 1;

        /// <summary>
        /// Creates or upgrades every table and index, then sets the version.
        /// </summary>
        public static void Database(SQLiteConnection Connection)
        {
            // No script declares a foreign key, so SQLite does not need these steps in any
            // particular order; Calls still runs first so its column check finishes before the
            // other tables.
            CallsTable(Connection);
            CallsPatchesTable(Connection);
            PurgeCallsTable(Connection);
            GroupsTable(Connection);
            SitesTable(Connection);
            UsersTable(Connection);
            SystemsTable(Connection);
            FavoriteTables(Connection);
            CallNotificationsTables(Connection);
            StreamingTables(Connection);
            CallUploadTables(Connection);
            CallTranscribeTables(Connection);
            CallPurgeTables(Connection);
            // Any differing number is written, in either direction: a stored 0 becomes 1, a stored
            // 2 also becomes 1, and a stored 1 causes no write.
            if (Utilities.GetDBVersion(Connection) != CurrentDBVersion)
            {
                Utilities.UpdateDBVersion(CurrentDBVersion, Connection);
            }
        }

        /// <summary>
        /// If Sql.Execute throws, the using block disposes the transaction without Commit, which
        /// rolls back that script's statements, and the exception reaches the caller. When the
        /// method does return, it returns true, so callers see failures only as exceptions.
        /// </summary>
        private static bool Run(SQLiteConnection Connection, string Script)
        {
            using (SQLiteTransaction Transaction = Connection.BeginTransaction())
            {
                Sql.Execute(Connection, Transaction, Script);
                Transaction.Commit();
            }
            return true;
        }

        public static bool CallsTable(SQLiteConnection Connection)
        {
            // Text is in the CREATE so a new file gets it. CREATE TABLE IF NOT EXISTS leaves an
            // existing Calls table unchanged, so the column check below is still needed for an
            // older file.
            Run(Connection, @"
CREATE TABLE IF NOT EXISTS Calls (CallID INTEGER PRIMARY KEY AUTOINCREMENT, CallTime INTEGER, Receiver TEXT, LCN TEXT, TargetID TEXT NOT NULL, SourceID TEXT,
    AudioStartPosition REAL, CallAudioType TEXT, SystemID TEXT, SiteID TEXT, GroupCall INTEGER, CallDuration REAL, Text TEXT, CallFilename TEXT, Frequency TEXT);
CREATE INDEX IF NOT EXISTS Calls_CallTime ON Calls (CallTime);
CREATE INDEX IF NOT EXISTS Calls_GroupCall ON Calls (GroupCall, TargetID, SystemID);
CREATE INDEX IF NOT EXISTS Calls_SystemID_CallTime ON Calls (SystemID, CallTime, GroupCall, TargetID);
CREATE INDEX IF NOT EXISTS Calls_SystemID_TargetID ON Calls (SystemID, TargetID, SourceID, GroupCall);
CREATE INDEX IF NOT EXISTS Calls_SystemID_SourceID ON Calls (SystemID, SourceID);
CREATE INDEX IF NOT EXISTS Calls_Receiver_CallTime ON Calls (Receiver, CallTime);");
            // older databases lack the text column
            if (!Utilities.CheckIfColumnExists("Calls", "Text", Connection))
            {
                // Runs in a separate transaction after the CREATE script has committed. On a new
                // file the column already exists, the check skips this line, and ALTER never tries
                // to add a duplicate column.
                Run(Connection, "ALTER TABLE Calls ADD COLUMN Text TEXT");
            }
            return true;
        }

        public static bool CallsPatchesTable(SQLiteConnection Connection)
        {
            // Rows refer to Calls only through the CallID value. No foreign key is declared, so
            // SQLite does not remove these rows when a call row is deleted.
            return Run(Connection, @"
CREATE TABLE IF NOT EXISTS CallsPatches (ID INTEGER PRIMARY KEY AUTOINCREMENT, CallID INTEGER NOT NULL, TargetID TEXT, CallTime INTEGER, SystemID TEXT);
CREATE INDEX IF NOT EXISTS CallPatches_CallID ON CallsPatches (CallID);
CREATE INDEX IF NOT EXISTS CallsPatches_CallTime ON CallsPatches (CallTime, CallID, TargetID, SystemID);
CREATE INDEX IF NOT EXISTS CallsPatches_TargetID ON CallsPatches (TargetID, SystemID, CallTime, CallID);");
        }

        public static bool PurgeCallsTable(SQLiteConnection Connection)
        {
            // Has the same columns as Calls except Text. CallID is a plain INTEGER PRIMARY KEY
            // without AUTOINCREMENT, and lookups are indexed by CallTime and CallFilename.
            return Run(Connection, @"
CREATE TABLE IF NOT EXISTS PurgeCalls (CallID INTEGER NOT NULL PRIMARY KEY, CallTime INTEGER, Receiver TEXT, LCN TEXT, TargetID TEXT NOT NULL, SourceID TEXT,
    AudioStartPosition REAL, CallAudioType TEXT, SystemID TEXT, SiteID TEXT, GroupCall INTEGER, CallDuration REAL, CallFilename TEXT, Frequency TEXT);
CREATE INDEX IF NOT EXISTS PurgeCalls_CallTime ON PurgeCalls (CallTime);
CREATE INDEX IF NOT EXISTS PurgeCalls_CallFilename ON PurgeCalls (CallFilename);");
        }

        public static bool GroupsTable(SQLiteConnection Connection)
        {
            // The (SystemID, ID) primary key is the conflict target used by the upsert in
            // Group.Insert, and the same ID may exist under several systems. Sites and Users below
            // use the same key for their own upserts.
            return Run(Connection, "CREATE TABLE IF NOT EXISTS Groups (ID TEXT NOT NULL, Label TEXT, SystemID TEXT NOT NULL, Tag TEXT, PRIMARY KEY (SystemID, ID));");
        }

        public static bool SitesTable(SQLiteConnection Connection)
        {
            return Run(Connection, "CREATE TABLE IF NOT EXISTS Sites (ID TEXT NOT NULL, Label TEXT, SystemID TEXT NOT NULL, PRIMARY KEY (SystemID, ID));");
        }

        public static bool UsersTable(SQLiteConnection Connection)
        {
            return Run(Connection, "CREATE TABLE IF NOT EXISTS Users (ID TEXT NOT NULL, Label TEXT, SystemID TEXT NOT NULL, Tag TEXT, PRIMARY KEY (SystemID, ID));");
        }

        public static bool SystemsTable(SQLiteConnection Connection)
        {
            // ID alone is the key here, which matches ON CONFLICT(ID) in TrunkSystem.Insert.
            return Run(Connection, "CREATE TABLE IF NOT EXISTS Systems (ID TEXT NOT NULL PRIMARY KEY, Label TEXT, Type TEXT);");
        }

        public static bool FavoriteTables(SQLiteConnection Connection)
        {
            // Members have no unique index, so the same GroupID and SystemID can be added to one
            // favourite group more than once.
            return Run(Connection, @"
CREATE TABLE IF NOT EXISTS FavoriteGroups (ID INTEGER PRIMARY KEY AUTOINCREMENT, Label TEXT);
CREATE TABLE IF NOT EXISTS FavoriteGroupsMembers (ID INTEGER PRIMARY KEY AUTOINCREMENT, FavoriteGroupsID INTEGER NOT NULL, GroupID TEXT NOT NULL, SystemID TEXT NOT NULL);");
        }

        public static bool CallNotificationsTables(SQLiteConnection Connection)
        {
            // The unique index rejects a second member row with the same rule, group and system.
            // SQLite treats NULLs as distinct in unique indexes, so rows whose SystemID is NULL
            // are not matched against each other.
            return Run(Connection, @"
CREATE TABLE IF NOT EXISTS CallNotifications (ID INTEGER PRIMARY KEY AUTOINCREMENT, Enabled INTEGER NOT NULL, ToAddressName TEXT, ToAddress TEXT, ToAddressType INTEGER,
    HoldTime INTEGER, LastSentTime INTEGER, AttachCall INTEGER NOT NULL, IncludeLink INTEGER NOT NULL, CallMinTime INTEGER);
CREATE TABLE IF NOT EXISTS CallNotificationsMembers (ID INTEGER PRIMARY KEY AUTOINCREMENT, CallNotificationID INTEGER NOT NULL, GroupID TEXT NOT NULL, SystemID TEXT);
CREATE UNIQUE INDEX IF NOT EXISTS CallNotificationsUnique ON CallNotificationsMembers (CallNotificationID, GroupID, SystemID);");
        }

        public static bool StreamingTables(SQLiteConnection Connection)
        {
            // StreamID is NOT NULL, so every streaming group row names its stream. LockoutMin
            // takes 60 only when an insert leaves that column out.
            return Run(Connection, @"
CREATE TABLE IF NOT EXISTS StreamingGroups (ID INTEGER PRIMARY KEY AUTOINCREMENT, Enabled INTEGER NOT NULL, GroupID TEXT NOT NULL, SystemID TEXT, QueueSkip INTEGER NOT NULL, StreamID INTEGER NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS StreamingGroupsUnique ON StreamingGroups (GroupID, SystemID, StreamID);
CREATE TABLE IF NOT EXISTS StreamingSettings (ID INTEGER PRIMARY KEY AUTOINCREMENT, Enabled INTEGER NOT NULL, Description TEXT, OutputDeviceName TEXT, TalkgroupMode INTEGER,
    CallDelayMin INTEGER, MetaDataFile TEXT, MetaDataFormatCall TEXT, MetaDataFormatIdle TEXT, LockoutMin INTEGER DEFAULT 60);");
        }

        public static bool CallUploadTables(SQLiteConnection Connection)
        {
            // Unlike StreamID, CallUploadID may be NULL. Under the same NULL rule, such rows are
            // not checked against each other by the unique index.
            return Run(Connection, @"
CREATE TABLE IF NOT EXISTS CallUploadGroups (ID INTEGER PRIMARY KEY AUTOINCREMENT, Enabled INTEGER NOT NULL, GroupID TEXT NOT NULL, SystemID TEXT, QueueSkip INTEGER NOT NULL, CallUploadID INTEGER);
CREATE UNIQUE INDEX IF NOT EXISTS CallUploadGroupsUnique ON CallUploadGroups (GroupID, SystemID, CallUploadID);
CREATE TABLE IF NOT EXISTS CallUploadSettings (ID INTEGER PRIMARY KEY AUTOINCREMENT, Enabled INTEGER NOT NULL, Description TEXT, Type INTEGER NOT NULL, TalkgroupMode INTEGER,
    CallDelayMin INTEGER, LockoutMin INTEGER, AuthKey TEXT, AuthID TEXT, SystemID TEXT, SiteID TEXT, ServerURL TEXT);");
        }

        public static bool CallTranscribeTables(SQLiteConnection Connection)
        {
            return Run(Connection, @"
CREATE TABLE IF NOT EXISTS CallTranscribe (ID INTEGER PRIMARY KEY AUTOINCREMENT, Enabled INTEGER NOT NULL, Type INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS CallTranscribeMembers (ID INTEGER PRIMARY KEY AUTOINCREMENT, CallTranscribeID INTEGER NOT NULL, Enabled INTEGER NOT NULL, GroupID TEXT NOT NULL, SystemID TEXT, QueueSkip INTEGER NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS CallTranscribeUnique ON CallTranscribeMembers (CallTranscribeID, GroupID, SystemID);");
        }

        public static bool CallPurgeTables(SQLiteConnection Connection)
        {
            // DaystoKeep is required on every member row. The unique index works on (CallPurgeID,
            // GroupID, SystemID), like the one on CallTranscribeMembers.
            return Run(Connection, @"
CREATE TABLE IF NOT EXISTS CallPurge (ID INTEGER PRIMARY KEY AUTOINCREMENT, Enabled INTEGER NOT NULL, Type INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS CallPurgeMembers (ID INTEGER PRIMARY KEY AUTOINCREMENT, CallPurgeID INTEGER NOT NULL, Enabled INTEGER NOT NULL, GroupID TEXT NOT NULL, SystemID TEXT, DaystoKeep INTEGER NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS CallPurgeUnique ON CallPurgeMembers (CallPurgeID, GroupID, SystemID);");
        }
    }
}
