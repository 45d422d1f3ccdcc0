/*
 * Runs the SQLite schema and call-storage code against throwaway database files in the temp
 * folder. Each test connects to a new GUID-named file, runs Create.Database, and checks the result
 * with raw SQL counts or the Calls helpers. The finally block deletes the file only after the
 * using block has closed the connection. The tests cover a fresh schema created twice, an upgrade
 * of an older Calls table, and inserting, searching, paging, staging and clearing calls.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Xunit;
using System.Collections.Generic;
using System.Linq;
using CallCollection = Trunking_Recorder.CallCollection;
using RecordingDatabase = Trunking_Recorder.RecordingDatabase;
using talkgroup = Trunking_Recorder.talkgroup;
using CallTarget = Trunking_Recorder.CallTarget;
using Trunking_Recorder.Database.SQLite;

namespace TrunkingRecorder.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Runs a single-value query such as COUNT(*) and converts the result to long for
        /// comparison.
        /// </summary>
        private static long Count(SQLiteConnection Connection, string Sql)
        {
            using (SQLiteCommand Command = new SQLiteCommand(Sql, Connection))
                return Convert.ToInt64(Command.ExecuteScalar());
        }

        [Fact]
        public void SQLiteSchemaIsCreatedAndUpgradedTwiceOnAFreshFile()
        {
            string File = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            try
            {
                using (SQLiteConnection Connection = new Connection().Connect(File))
                {
                    // A file with no schema reports version 0.
                    Assert.Equal(0, Utilities.GetDBVersion(Connection));
                    Create.Database(Connection);
                    // Running the creation a second time on an up-to-date schema must neither fail
                    // nor change the version.
                    Create.Database(Connection);
                    Assert.Equal(Create.CurrentDBVersion, Utilities.GetDBVersion(Connection));
                    // sqlite_sequence is left out of the count because SQLite creates it on its
                    // own for AUTOINCREMENT tables.
                    Assert.Equal(19, Count(Connection, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name <> 'sqlite_sequence'"));
                    Assert.True(Utilities.CheckIfColumnExists("Calls", "Text", Connection));
                    Assert.False(Utilities.CheckIfColumnExists("Calls", "Nothing", Connection));
                    // the unique member index makes a second row for the same talkgroup fail
                    using (SQLiteCommand Command = new SQLiteCommand("INSERT INTO StreamingGroups (Enabled, GroupID, SystemID, QueueSkip, StreamID) VALUES (1, '100', '7', 0, 1)", Connection))
                    {
                        // The first insert must succeed, so the failure that follows comes from
                        // the duplicate row and not from a bad statement.
                        Command.ExecuteNonQuery();
                        Assert.Throws<SQLiteException>(() => Command.ExecuteNonQuery());
                    }
                }
            }
            finally
            {
                // Fully qualified because the local variable File hides System.IO.File.
                System.IO.File.Delete(File);
            }
        }

        [Fact]
        public void SQLiteUpgradeAddsTheTextColumnToAnOldCallsTable()
        {
            string File = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            try
            {
                using (SQLiteConnection Connection = new Connection().Connect(File))
                {
                    // Builds a Calls table with the older column set and no Text column, so
                    // Create.Database has to add the column to an existing table.
                    using (SQLiteCommand Command = new SQLiteCommand("CREATE TABLE Calls (CallID INTEGER PRIMARY KEY AUTOINCREMENT, CallTime INTEGER, Receiver TEXT, LCN TEXT, TargetID TEXT NOT NULL, SourceID TEXT, AudioStartPosition REAL, CallAudioType TEXT, SystemID TEXT, SiteID TEXT, GroupCall INTEGER, CallDuration REAL, CallFilename TEXT, Frequency TEXT)", Connection))
                        Command.ExecuteNonQuery();
                    Create.Database(Connection);
                    Assert.True(Utilities.CheckIfColumnExists("Calls", "Text", Connection));
                }
            }
            finally
            {
                System.IO.File.Delete(File);
            }
        }

        /// <summary>
        /// Builds a call on site 1 with call type 1 and a 2.5 duration. Each patch becomes an extra
        /// CallTarget after the talkgroup's own target.
        /// </summary>
        private static RecordingDatabase NewCall(string Target, string Source, string System, DateTime Start, string File, params string[] Patches)
        {
            talkgroup TG = new talkgroup { sourceid = Source, systemid = System, siteid = "1", calltype = "1" };
            TG.targetid = Target;
            foreach (string Patch in Patches)
                TG.CallTargets.Add(new CallTarget { targetid = Patch });
            return new RecordingDatabase { TalkGroupInfo = TG, StartTime = Start, Filename = File, CallDuration = 2.5 };
        }

        [Fact]
        public void SQLiteCallsAreInsertedSearchedPagedAndPurged()
        {
            string File = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            try
            {
                using (SQLiteConnection Connection = new Connection().Connect(File))
                {
                    Create.Database(Connection);
                    // Old is 40 days back, past the 30-day cutoff passed to Stage later, and Now
                    // is one minute ago.
                    DateTime Old = DateTime.UtcNow.AddDays(-40), Now = DateTime.UtcNow.AddMinutes(-1);
                    // The first call's ID is kept so the test can later check that its patch rows
                    // were removed.
                    long First = Trunking_Recorder.Database.Calls.Insert(Connection, null, NewCall("100", "5", "7", Old, "a.mp3", "200"));
                    Trunking_Recorder.Database.Calls.Insert(Connection, null, NewCall("100", "6", "7", Old, "b.mp3"));
                    Trunking_Recorder.Database.Calls.Insert(Connection, null, NewCall("300", "6", "7", Now, "b.mp3"));
                    Trunking_Recorder.Database.Calls.Insert(Connection, null, NewCall("100", "5", "8", Now, "c.mp3"));
                    // Four calls and one patch give five rows, which implies one row per call for
                    // its own target plus one for patch target 200.
                    Assert.Equal(5, Count(Connection, "SELECT COUNT(*) FROM CallsPatches"));

                    // OR: talkgroup 100 or source 6 = all four; AND: both = one; a patch target matches too
                    Assert.Equal(4, Trunking_Recorder.Database.Calls.Select(Connection, null, new List<string> { "100" }, new List<string> { "6" }, null, null, null, null, null, false, 0, 10).TotalCalls);
                    // With the flag set to true, talkgroup 100 and source 6 must both match: only
                    // the second call (100, 6, 7) does, since call three is talkgroup 300 and call
                    // four is source 5.
                    Assert.Equal(1, Trunking_Recorder.Database.Calls.Select(Connection, null, new List<string> { "100" }, new List<string> { "6" }, null, null, null, null, null, true, 0, 10).TotalCalls);
                    // Talkgroup 200 only matches the first call through its patch.
                    CallCollection Patched = Trunking_Recorder.Database.Calls.Select(Connection, null, new List<string> { "200" }, null, null, null, null, null, null, true, 0, 10);
                    // The found call lists its main target 100 and then its patch 200.
                    Assert.Equal(new[] { "100", "200" }, Patched.SelectedCalls[0].TalkGroupInfo.CallTargets.Select(x => x.targetid));
                    // newest first, paged, time range
                    CallCollection Page = Trunking_Recorder.Database.Calls.Select(Connection, null, null, null, new List<string> { "7" }, null, null, null, null, false, 1, 1);
                    // System 7 matches calls one to three. TotalCalls counts all matches, while a
                    // page size of 1 returns one row.
                    Assert.Equal(3, Page.TotalCalls);
                    Assert.Single(Page.SelectedCalls);
                    // Of the system 7 calls, only the third is newer than one day.
                    Assert.Equal(1, Trunking_Recorder.Database.Calls.Select(Connection, null, null, null, new List<string> { "7" }, null, DateTime.UtcNow.AddDays(-1), null, null, false, 0, 10).TotalCalls);

                    // talkgroup 100 on system 7 older than 30 days: two calls; b.mp3 is still used by a newer call
                    Assert.Equal(2, Trunking_Recorder.Database.Calls.Stage(Connection, null, "7", "100", 30));
                    // Stage counted both old calls, but the file list holds only a.mp3.
                    Assert.Equal(new[] { "a.mp3" }, Trunking_Recorder.Database.Calls.Files(Connection, null));
                    // The staged call's patch rows are already gone before Clear runs.
                    Assert.Equal(0, Count(Connection, "SELECT COUNT(*) FROM CallsPatches WHERE CallID = " + First));
                    Trunking_Recorder.Database.Calls.Clear(Connection, null);
                    // Four calls minus the two staged ones leaves calls three and four.
                    Assert.Equal(2, Count(Connection, "SELECT COUNT(*) FROM Calls"));
                }
            }
            finally
            {
                System.IO.File.Delete(File);
            }
        }
    }
}
