/*
 * Creates a SQL Server database for the recorder, or reattaches its existing files, then builds
 * its tables and indexes through an open SqlConnection that the caller supplies. Database and
 * Attach put caller strings straight into DDL text after escaping bracket and quote characters.
 * Each table method runs a series of statements, and each one first checks INFORMATION_SCHEMA or
 * sys.indexes, so running it again on an existing schema changes nothing. Every statement gets its
 * own transaction, committed before the next begins, so a failure leaves earlier steps in place
 * and throws instead of returning false. Within a method the table comes first, because the index
 * steps after it need that table to exist.
 */
using Microsoft.Data.SqlClient;
using System.Windows;

namespace Trunking_Recorder.Database.MSSQL
{
    /// <summary>
    /// None of the methods open, close or switch the database on the connection. Each acts on
    /// whatever database the connection currently points at, so the caller must open it and select
    /// the target database before calling the table methods.
    /// </summary>
    static class Create
    {
        /// <summary>
        /// Escapes a value for use inside square-bracket identifiers by doubling each closing
        /// bracket, so that the name cannot end the identifier early.
        /// </summary>
        private static string QuoteName(string value)
        {
            // Null becomes an empty string rather than throwing. For example, a]b becomes a]]b,
            // which SQL Server reads back as the single name a]b inside [ ].
            return (value ?? "").Replace("]", "]]");
        }

        /// <summary>
        /// Escapes a value for use inside a single-quoted T-SQL string literal, so that a quote in
        /// a path cannot end the literal.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            // Each ' becomes '', so the folder O'Neil becomes O''Neil inside the FILENAME literal
            // and still names the folder O'Neil on disk.
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Issues CREATE DATABASE named after inputFile. When inputFolder is non-empty, the data
        /// and log files are placed there; otherwise the server's default file locations are used.
        /// </summary>
        public static void Database(string inputFolder, string inputFile, SqlConnection DBCreateConnection)
        {
            string sSQL = "";
            // The same inputFile value is escaped in two ways: as an identifier for the database
            // and logical file names, and as a literal for the physical file names. A value with
            // both ] and ' is therefore safe in both places.
            string name = QuoteName(inputFile);
            string folder = QuoteLiteral(inputFolder);
            string file = QuoteLiteral(inputFile);

            // inputFolder must not be null, because its Length is read directly here. An empty
            // string picks the name-only branch.
            if (inputFolder.Length > 0)
            {
                // With folder D:\db and file Radio, this gives the database [Radio] with the
                // logical files [Radio_Data] and [Radio_Log], stored at D:\db\Radio.mdf and
                // D:\db\Radio_log.ldf. Each starts at 1MB and grows by 10%. The verbatim string
                // keeps the backslash between folder and file as a plain character.
                sSQL =
                    $@"CREATE DATABASE [{name}] ON PRIMARY (NAME = [{name}_Data], FILENAME = '{folder}\{file}.mdf', SIZE = 1MB, FILEGROWTH = 10%) LOG ON (NAME = [{name}_Log], FILENAME = '{folder}\{file}_log.ldf', SIZE = 1MB, FILEGROWTH = 10%)";
            }
            else
            {
                //DB was created with only a name
                sSQL = $@"CREATE DATABASE [{name}]";
            }

            // No transaction is attached here, because SQL Server does not allow CREATE DATABASE
            // inside a user transaction. The statement runs in autocommit mode.
            using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection))
            {
                // Fails with a SqlException if a database of that name or files at those paths
                // already exist. The exception reaches the caller unhandled.
                DBComm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reattaches an existing .mdf/.ldf pair under a database named after inputFile. It uses
        /// the same file layout as Database, so files made by Database with the same folder and
        /// file can be attached again later.
        /// </summary>
        public static void Attach(string inputFolder, string inputFile, SqlConnection DBCreateConnection)
        {
            string sSQL = "";
            string name = QuoteName(inputFile);
            string folder = QuoteLiteral(inputFolder);
            string file = QuoteLiteral(inputFile);
            // When the folder is empty, no attach statement is built and nothing is run.
            if (inputFolder.Length > 0)
            {
                // FOR ATTACH makes the server open the named files instead of creating them, so
                // both files must already exist at those paths. The FILENAME values must match
                // Database exactly for a pair created there.
                sSQL =
                    $@"CREATE DATABASE [{name}] ON PRIMARY (NAME = [{name}_Data], FILENAME = '{folder}\{file}.mdf', SIZE = 1MB, FILEGROWTH = 10%) LOG ON (NAME = [{name}_Log], FILENAME = '{folder}\{file}_log.ldf', SIZE = 1MB, FILEGROWTH = 10%) FOR ATTACH;";
            }
            else
            {
                // Returning leaves the connection untouched and reports nothing back. The caller
                // cannot tell this early return from a successful attach.
                return;
            }

            // As in Database, no transaction is used, because an attach is a CREATE DATABASE
            // statement.
            using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection))
            {
                DBComm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates the Calls table and its secondary indexes, then adds the Text column if it is
        /// missing. The result is always true; any failure surfaces as an exception from the step
        /// that failed.
        /// </summary>
        public static bool CallsTable(SqlConnection DBCreateConnection)
        {
            // CallID is an IDENTITY and the clustered primary key, so new rows get increasing IDs
            // and are stored in that order. TargetID is the only other NOT NULL column, so each
            // insert must supply it.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'Calls')
  BEGIN
      CREATE TABLE [dbo].[Calls]
        (
           [CallID]             [INT] IDENTITY(1, 1) NOT NULL,
           [CallTime]           [INT] NULL,
           [Receiver]           [NVARCHAR](100) NULL,
           [LCN]                [NVARCHAR](100) NULL,
           [TargetID]           [NVARCHAR](100) NOT NULL,
           [SourceID]           [NVARCHAR](100) NULL,
           [AudioStartPosition] [FLOAT] NULL,
           [CallAudioType]      [NVARCHAR](100) NULL,
           [SystemID]           [NVARCHAR](100) NULL,
           [SiteID]             [NVARCHAR](100) NULL,
           [GroupCall]          [INT] NULL,
           [CallDuration]       [FLOAT] NULL,
           [Text]               [NVARCHAR](2500) NULL,
           [CallFilename]       [NVARCHAR](250) NULL,
           [Frequency]          [NVARCHAR](100) NULL,
           CONSTRAINT [PK_Calls] PRIMARY KEY CLUSTERED ( [CallID] ASC )
        )
      ON [PRIMARY]
  END";

            // The connection must be open and have no pending transaction, otherwise
            // BeginTransaction throws. If ExecuteNonQuery throws, disposing the uncommitted
            // transaction rolls it back.
            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                // SqlClient requires a command run on a connection with a pending local
                // transaction to be given that transaction. Without DBTrans, ExecuteNonQuery would
                // throw.
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                // Committing here makes the table permanent before any index step runs. A later
                // failure in this method therefore cannot undo it.
                DBTrans.Commit();
            }

            // Object_id('dbo.Calls') resolves only because the table step above has already
            // committed. The index name in the check must match the name in CREATE INDEX, or the
            // check never finds the index and the second run fails with a duplicate-name error.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.Calls')
                      AND NAME = 'Calls_CallTime')
  BEGIN
      CREATE NONCLUSTERED INDEX [Calls_CallTime]
        ON [dbo].[Calls] ([CallTime]);
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // The INCLUDE columns let a query that filters on GroupCall and reads TargetID and
            // SystemID get its answer from this index alone, without touching the clustered table.
            sSQL = 
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.Calls')
                      AND NAME = 'Calls_GroupCall')
  BEGIN
      CREATE NONCLUSTERED INDEX[Calls_GroupCall]
        ON[dbo].[Calls]([GroupCall])
        include([TargetID], [SystemID]);
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // The key order is SystemID, then CallTime, then GroupCall. It serves an equality
            // filter on SystemID with a CallTime range; it does not help a filter on CallTime
            // alone.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.Calls')
                      AND NAME = 'Calls_SystemID_CallTime')
  BEGIN
      CREATE NONCLUSTERED INDEX[Calls_SystemID_CallTime]
        ON[dbo].[Calls]([SystemID], [CallTime], [GroupCall])
        INCLUDE([TargetID]);
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // This index is keyed on SystemID only, and its included columns cover reads of
            // TargetID, SourceID and GroupCall for one system.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.Calls')
                      AND NAME = 'Calls_SystemID_TargetID')
  BEGIN
            CREATE NONCLUSTERED INDEX[Calls_SystemID_TargetID]
                ON[dbo].[Calls]([SystemID])
                INCLUDE([TargetID],[SourceID],[GroupCall])
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // The composite key supports lookups by SystemID together with SourceID, and by
            // SystemID alone.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.Calls')
                      AND NAME = 'Calls_SystemID_SourceID')
  BEGIN
            CREATE NONCLUSTERED INDEX[Calls_SystemID_SourceID]
                ON[dbo].[Calls]([SystemID],[SourceID])
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // The composite key supports lookups by Receiver with an optional CallTime range.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.Calls')
                      AND NAME = 'Calls_Receiver_CallTime')
  BEGIN
            CREATE NONCLUSTERED INDEX[Calls_Receiver_CallTime]
                ON[dbo].[Calls]([Receiver],[CallTime])
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // On a Calls table created by the statement above, this check finds Text and does
            // nothing. It only alters a Calls table that already existed without the column. The
            // check matches on TABLE_NAME without a schema.
            sSQL =
            @"
IF NOT EXISTS (
  SELECT
    *
  FROM
    INFORMATION_SCHEMA.COLUMNS
  WHERE
    TABLE_NAME = 'Calls' AND COLUMN_NAME = 'Text')
BEGIN
  ALTER TABLE Calls
    ADD Text NVARCHAR(2500) NULL
END;";

            // This runs last so that the new column is added only after the table surely exists.
            // Adding a nullable column leaves the existing rows with NULL in Text.
            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // Reached only when every step has committed.
            return true;
        }

        /// <summary>
        /// Creates CallsPatches and its three indexes. The table maps a CallID to extra
        /// TargetID/SystemID pairs with the CallTime copied next to them.
        /// </summary>
        public static bool CallsPatchesTable(SqlConnection DBCreateConnection)
        {
            // No foreign key is declared, so the database does not check that CallID exists in
            // Calls. Deleting from Calls leaves any CallsPatches rows for that call in place.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'CallsPatches')
  BEGIN
      CREATE TABLE [dbo].[CallsPatches]
        (
           [ID]       [INT] IDENTITY(1, 1) NOT NULL,
           [CallID]   [INT] NOT NULL,
           [TargetID] [NVARCHAR](100) NULL,
	       [CallTime] [int] NULL,
	       [SystemID] [nvarchar](100) NULL,
           CONSTRAINT [PK_CallsPatches] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // This index name is spelled CallPatches_CallID in both the check and the CREATE
            // statement, so it stays consistent. Renaming one without the other breaks the check
            // on the next run.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.CallsPatches')
                      AND NAME = 'CallPatches_CallID')
  BEGIN
      CREATE NONCLUSTERED INDEX [CallPatches_CallID]
        ON [dbo].[CallsPatches] ([CallID]);
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // Keyed on CallTime and including CallID, TargetID and SystemID, so a time-range scan
            // returns all of the table's data columns without lookups.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.CallsPatches')
                      AND NAME = 'CallsPatches_CallTime')
  BEGIN
    CREATE NONCLUSTERED INDEX [CallsPatches_CallTime]
    ON [dbo].[CallsPatches] ([CallTime])
    INCLUDE ([CallID],[TargetID],[SystemID])
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // The key order is TargetID, SystemID, CallTime. A search for one talkgroup in one
            // system over a time window resolves here, and CallID comes from the included column.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.CallsPatches')
                      AND NAME = 'CallsPatches_TargetID')
  BEGIN
    CREATE NONCLUSTERED INDEX [CallsPatches_TargetID]
    ON [dbo].[CallsPatches] ([TargetID],[SystemID],[CallTime])
    INCLUDE ([CallID])
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // Like CallsTable, this returns true only after all four steps commit; a failure
            // throws.
            return true;
        }

        /// <summary>
        /// Creates PurgeCalls with the same columns as Calls except Text, plus indexes on CallTime
        /// and CallFilename.
        /// </summary>
        public static bool PurgeCallsTable(SqlConnection DBCreateConnection)
        {
            // Unlike Calls, CallID here is not an IDENTITY, so every insert must supply it. The
            // primary key rejects a second row with the same CallID.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'PurgeCalls')
  BEGIN
      CREATE TABLE [dbo].[PurgeCalls]
        (
           [CallID]             [INT] NOT NULL,
           [CallTime]           [INT] NULL,
           [Receiver]           [NVARCHAR](100) NULL,
           [LCN]                [NVARCHAR](100) NULL,
           [TargetID]           [NVARCHAR](100) NOT NULL,
           [SourceID]           [NVARCHAR](100) NULL,
           [AudioStartPosition] [FLOAT] NULL,
           [CallAudioType]      [NVARCHAR](100) NULL,
           [SystemID]           [NVARCHAR](100) NULL,
           [SiteID]             [NVARCHAR](100) NULL,
           [GroupCall]          [INT] NULL,
           [CallDuration]       [FLOAT] NULL,
           [CallFilename]       [NVARCHAR](250) NULL,
           [Frequency]          [NVARCHAR](100) NULL,
           CONSTRAINT [PK_PurgeCalls] PRIMARY KEY CLUSTERED ( [CallID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // As in CallsTable, this index check needs the PurgeCalls table committed by the step
            // before it.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.PurgeCalls')
                      AND NAME = 'PurgeCalls_CallTime')
  BEGIN
      CREATE NONCLUSTERED INDEX [PurgeCalls_CallTime]
        ON [dbo].[PurgeCalls] ([CallTime]);
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // Indexing CallFilename lets rows be found by their audio file name. The index is not
            // unique, so several rows may share a file name.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.PurgeCalls')
                      AND NAME = 'PurgeCalls_CallFilename')
  BEGIN
      CREATE NONCLUSTERED INDEX [PurgeCalls_CallFilename]
        ON [dbo].[PurgeCalls] ([CallFilename]);
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            return true;
        }

        /// <summary>
        /// Creates the Groups table only; no secondary index is created.
        /// </summary>
        public static bool GroupsTable(SqlConnection DBCreateConnection)
        {
            // The primary key is (SystemID, ID), so the same ID may appear once per system. For
            // example, ID 100 can exist in both system A and system B, but not twice in A.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'Groups')
  BEGIN
      CREATE TABLE [dbo].[Groups]
        (
           [ID]       [NVARCHAR](100) NOT NULL,
           [Label]    [NVARCHAR](250) NULL,
           [SystemID] [NVARCHAR](100) NOT NULL,
           [Tag]      [NVARCHAR](250) NULL
           CONSTRAINT [PK_Groups] PRIMARY KEY CLUSTERED ( [SystemID] ASC, [ID]
           ASC
           )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            return true;
        }

        /// <summary>
        /// Creates the Sites table, keyed per system in the same way as Groups but without a Tag
        /// column.
        /// </summary>
        public static bool SitesTable(SqlConnection DBCreateConnection)
        {
            // The composite key (SystemID, ID) allows equal site IDs under different systems while
            // rejecting duplicates within one system.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'Sites')
  BEGIN
      CREATE TABLE [dbo].[Sites]
        (
           [ID]       [NVARCHAR](100) NOT NULL,
           [Label]    [NVARCHAR](250) NULL,
           [SystemID] [NVARCHAR](100) NOT NULL,
           CONSTRAINT [PK_Sites] PRIMARY KEY CLUSTERED ( [SystemID] ASC, [ID]
           ASC
           )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            return true;
        }

        /// <summary>
        /// Creates FavoriteGroups and its member table in two separate transactions. If the second
        /// step fails, the first table remains.
        /// </summary>
        public static bool FavoriteTables(SqlConnection DBCreateConnection)
        {
            // The IDENTITY ID generated here is the value that FavoriteGroupsMembers rows store in
            // FavoriteGroupsID.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'FavoriteGroups')
  BEGIN
      CREATE TABLE [dbo].[FavoriteGroups]
        (
           [ID]    [INT] IDENTITY(1,1) NOT NULL,
           [Label] [NVARCHAR](250) NULL,
           CONSTRAINT [PK_FavoriteGroups] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // No unique index or foreign key is created for the member table, so the database
            // accepts the same group and system twice under one FavoriteGroupsID. It also accepts
            // an ID that does not exist in FavoriteGroups.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'FavoriteGroupsMembers')
  BEGIN
      CREATE TABLE [dbo].[FavoriteGroupsMembers]
        (
           [ID]               [INT] IDENTITY(1,1) NOT NULL,
           [FavoriteGroupsID] [INT] NOT NULL,
           [GroupID]          [NVARCHAR](100) NOT NULL,
           [SystemID]         [NVARCHAR](100) NOT NULL,
           CONSTRAINT [PK_FavoriteGroupsMembers] PRIMARY KEY CLUSTERED ( [ID]
           ASC
           )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            return true;
        }

        /// <summary>
        /// Creates the Users table, with the same per-system key as Groups.
        /// </summary>
        public static bool UsersTable(SqlConnection DBCreateConnection)
        {
            // The primary key is (SystemID, ID), so user IDs only need to be unique within a
            // system.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'Users')
  BEGIN
      CREATE TABLE [dbo].[Users]
        (
           [ID]       [NVARCHAR](100) NOT NULL,
           [Label]    [NVARCHAR](250) NULL,
           [SystemID] [NVARCHAR](100) NOT NULL,
           [Tag]      [NVARCHAR](250) NULL,
           CONSTRAINT [PK_Users] PRIMARY KEY CLUSTERED ( [SystemID] ASC, [ID]
           ASC
           )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            return true;
        }

        /// <summary>
        /// Creates the Systems table, keyed by ID alone.
        /// </summary>
        public static bool SystemsTable(SqlConnection DBCreateConnection)
        {
            // ID here is NVARCHAR(250), while the SystemID columns in the other tables are
            // declared with different lengths. Values copied between them must fit the narrower
            // column.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'Systems')
  BEGIN
      CREATE TABLE [dbo].[Systems]
        (
           [ID]    [NVARCHAR](250) NOT NULL,
           [Label] [NVARCHAR](250) NULL,
           [Type]  [NVARCHAR](250) NULL
           CONSTRAINT [PK_Systems] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            return true;
        }

        /// <summary>
        /// Creates CallNotifications, its member table and a unique index on the members. The three
        /// steps commit one by one.
        /// </summary>
        public static bool CallNotificationsTables(SqlConnection DBCreateConnection)
        {
            // Enabled, AttachCall and IncludeLink are NOT NULL bits with no default, so every
            // insert must give a value for each of them.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'CallNotifications')
  BEGIN
      CREATE TABLE [dbo].[CallNotifications]
        (
           [ID]            [INT] IDENTITY(1, 1) NOT NULL,
           [Enabled]       [BIT] NOT NULL,
           [ToAddressName] [NVARCHAR](250) NULL,
           [ToAddress]     [NVARCHAR](250) NULL,
           [ToAddressType] [INT] NULL,
           [HoldTime]      [INT] NULL,
           [LastSentTime]  [INT] NULL,
           [AttachCall]    [BIT] NOT NULL,
           [IncludeLink]   [BIT] NOT NULL,
           [CallMinTime]   [INT] NULL
           CONSTRAINT [PK_CallNotifications] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // Each member row links a notification, through CallNotificationID, to a group and an
            // optional system. The link is not enforced by a foreign key.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'CallNotificationsMembers')
  BEGIN
      CREATE TABLE [dbo].[CallNotificationsMembers]
        (
           [ID]                 [INT] IDENTITY(1, 1) NOT NULL,
           [CallNotificationID] [INT] NOT NULL,
           [GroupID]            [NVARCHAR](100) NOT NULL,
           [SystemID]           [NVARCHAR](100) NULL
           CONSTRAINT [PK_CallNotificationsMembers] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // SQL Server treats NULLs as equal in a unique index. Only one member row per
            // notification and group may therefore have a NULL SystemID; a second such row is
            // rejected. Creating the index also fails if duplicates already exist.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.CallNotificationsMembers')
                      AND NAME = 'CallNotificationsUnique')
  BEGIN
      CREATE UNIQUE NONCLUSTERED INDEX[CallNotificationsUnique]
        ON [dbo].[CallNotificationsMembers]([CallNotificationID], [GroupID], [SystemID]);
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            return true;
        }

        /// <summary>
        /// Creates StreamingGroups, its unique index and StreamingSettings, each in its own
        /// committed transaction.
        /// </summary>
        public static bool StreamingTables(SqlConnection DBCreateConnection)
        {
            // QueueSkip and StreamID are NOT NULL with no default, so every insert must supply
            // both.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'StreamingGroups')
  BEGIN
      CREATE TABLE [dbo].[StreamingGroups]
        (
           [ID]        [INT] IDENTITY(1, 1) NOT NULL,
           [Enabled]   [BIT] NOT NULL,
           [GroupID]   [NVARCHAR](100) NOT NULL,
           [SystemID]  [NVARCHAR](1000) NULL,
           [QueueSkip] [INT] NOT NULL,
           [StreamID]  [INT] NOT NULL,
           CONSTRAINT [PK_StreamingGroups] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // The unique key (GroupID, SystemID, StreamID) stops the same group from being listed
            // twice for one stream. A NULL SystemID counts as a single value for this check.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.StreamingGroups')
                      AND NAME = 'StreamingGroupsUnique')
  BEGIN
      CREATE UNIQUE NONCLUSTERED INDEX[StreamingGroupsUnique]
        ON [dbo].[StreamingGroups]([GroupID], [SystemID], [StreamID]);
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // LockoutMin defaults to 60 only when an insert leaves the column out. An explicit
            // NULL is stored as NULL.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'StreamingSettings')
  BEGIN
      CREATE TABLE [dbo].[StreamingSettings]
        (
           [ID]                 [INT] IDENTITY(1, 1) NOT NULL,
           [Enabled]            [BIT] NOT NULL,
           [Description]        [NVARCHAR](250) NULL,
           [OutputDeviceName]   [NVARCHAR](250) NULL,
           [TalkgroupMode]      [INT] NULL,
           [CallDelayMin]       [INT] NULL,
           [MetaDataFile]       [NVARCHAR](250) NULL,
           [MetaDataFormatCall] [NVARCHAR](250) NULL,
           [MetaDataFormatIdle] [NVARCHAR](250) NULL,
           [LockoutMin]         [INT] NULL DEFAULT 60,
           CONSTRAINT [PK_StreamingSettings] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            return true;
        }

        /// <summary>
        /// Creates CallUploadGroups, its unique index and CallUploadSettings, following the same
        /// check-then-create steps as StreamingTables.
        /// </summary>
        public static bool CallUploadTables(SqlConnection DBCreateConnection)
        {
            // CallUploadID is nullable here. Rows with a NULL CallUploadID still take part in the
            // unique index below, where NULLs compare as equal.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'CallUploadGroups')
  BEGIN
      CREATE TABLE [dbo].[CallUploadGroups]
        (
           [ID]           [INT] IDENTITY(1, 1) NOT NULL,
           [Enabled]      [BIT] NOT NULL,
           [GroupID]      [NVARCHAR](100) NOT NULL,
           [SystemID]     [NVARCHAR](100) NULL,
           [QueueSkip]    [INT] NOT NULL,
           [CallUploadID] [INT] NULL,
           CONSTRAINT [PK_CallUploadGroups] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // The unique key (GroupID, SystemID, CallUploadID) rejects a repeat of the same group
            // for the same upload entry, including repeats where SystemID or CallUploadID is NULL.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.CallUploadGroups')
                      AND NAME = 'CallUploadGroupsUnique')
  BEGIN
      CREATE UNIQUE NONCLUSTERED INDEX[CallUploadGroupsUnique]
        ON [dbo].[CallUploadGroups]([GroupID], [SystemID], [CallUploadID]);
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // Type is NOT NULL with no default, while the other settings columns are nullable. An
            // insert must therefore provide at least Enabled and Type.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'CallUploadSettings')
  BEGIN
      CREATE TABLE [dbo].[CallUploadSettings]
        (
           [ID]            [INT] IDENTITY(1, 1) NOT NULL,
           [Enabled]       [BIT] NOT NULL,
           [Description]   [NVARCHAR](250) NULL,
           [Type]          [INT] NOT NULL,
           [TalkgroupMode] [INT] NULL,
           [CallDelayMin]  [INT] NULL,
           [LockoutMin]    [INT] NULL,
           [AuthKey]       [NVARCHAR](250) NULL,
           [AuthID]        [NVARCHAR](250) NULL,
           [SystemID]      [NVARCHAR](100) NULL,
           [SiteID]        [NVARCHAR](100) NULL,
           [ServerURL]     [NVARCHAR](250) NULL,
           CONSTRAINT [PK_CallUploadSettings] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            return true;
        }

        /// <summary>
        /// Creates CallTranscribe, its member table and a unique index over the members, in three
        /// committed steps.
        /// </summary>
        public static bool CallTranscribeTables(SqlConnection DBCreateConnection)
        {
            // The table holds only Enabled and Type. The IDENTITY ID is what member rows store in
            // CallTranscribeID.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'CallTranscribe')
  BEGIN
      CREATE TABLE [dbo].[CallTranscribe]
        (
           [ID]            [INT] IDENTITY(1, 1) NOT NULL,
           [Enabled]       [BIT] NOT NULL,
           [Type]          [INT] NOT NULL
           CONSTRAINT [PK_CallTranscribe] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // Enabled and QueueSkip are NOT NULL with no default for each member row. SystemID is
            // the only nullable column besides the identity.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'CallTranscribeMembers')
  BEGIN
      CREATE TABLE [dbo].[CallTranscribeMembers]
        (
           [ID]                 [INT] IDENTITY(1, 1) NOT NULL,
           [CallTranscribeID]   [INT] NOT NULL,
           [Enabled]            [BIT] NOT NULL,
           [GroupID]            [NVARCHAR](100) NOT NULL,
           [SystemID]           [NVARCHAR](100) NULL,
           [QueueSkip]          [INT] NOT NULL
           CONSTRAINT [PK_CallTranscribeMembers] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // Unique on (CallTranscribeID, GroupID, SystemID), so a group is listed at most once
            // per entry and system. Creating the index fails if duplicates already exist.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.CallTranscribeMembers')
                      AND NAME = 'CallTranscribeUnique')
  BEGIN
      CREATE UNIQUE NONCLUSTERED INDEX[CallTranscribeUnique]
        ON [dbo].[CallTranscribeMembers]([CallTranscribeID], [GroupID], [SystemID]);
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            return true;
        }

        /// <summary>
        /// Creates CallPurge, its member table and a unique index over the members, following the
        /// same pattern as CallTranscribeTables.
        /// </summary>
        public static bool CallPurgeTables(SqlConnection DBCreateConnection)
        {
            // The IDENTITY ID here is the value that CallPurgeMembers rows reference through
            // CallPurgeID. No foreign key ties them together.
            var sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'CallPurge')
  BEGIN
      CREATE TABLE [dbo].[CallPurge]
        (
           [ID]            [INT] IDENTITY(1, 1) NOT NULL,
           [Enabled]       [BIT] NOT NULL,
           [Type]          [INT] NOT NULL
           CONSTRAINT [PK_CallPurge] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // DaystoKeep is NOT NULL with no default, so every member row must state it. The
            // column name is spelled DaystoKeep exactly.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   information_schema.TABLES
               WHERE  TABLE_SCHEMA = 'dbo'
                      AND TABLE_NAME = 'CallPurgeMembers')
  BEGIN
      CREATE TABLE [dbo].[CallPurgeMembers]
        (
           [ID]                 [INT] IDENTITY(1, 1) NOT NULL,
           [CallPurgeID]   [INT] NOT NULL,
           [Enabled]            [BIT] NOT NULL,
           [GroupID]            [NVARCHAR](100) NOT NULL,
           [SystemID]           [NVARCHAR](100) NULL,
           [DaystoKeep]          [INT] NOT NULL
           CONSTRAINT [PK_CallPurgeMembers] PRIMARY KEY CLUSTERED ( [ID] ASC )
        )
      ON [PRIMARY]
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // Unique on (CallPurgeID, GroupID, SystemID). As with the other unique indexes, a NULL
            // SystemID counts as one value, so a second NULL row for the same purge and group is
            // rejected.
            sSQL =
            @"
IF NOT EXISTS (SELECT 0
               FROM   sys.indexes
               WHERE  object_id = Object_id('dbo.CallPurgeMembers')
                      AND NAME = 'CallPurgeUnique')
  BEGIN
      CREATE UNIQUE NONCLUSTERED INDEX[CallPurgeUnique]
        ON [dbo].[CallPurgeMembers]([CallPurgeID], [GroupID], [SystemID]);
  END";

            using (SqlTransaction DBTrans = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBComm = new SqlCommand(sSQL, DBCreateConnection, DBTrans))
                {
                    DBComm.ExecuteNonQuery();
                }

                DBTrans.Commit();
            }

            // Returns true once all three steps have committed; any earlier failure throws
            // instead.
            return true;
        }
    }
}
