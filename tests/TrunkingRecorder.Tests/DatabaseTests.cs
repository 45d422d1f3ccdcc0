using System;
using System.Data.SQLite;
using System.IO;
using Xunit;
using Trunking_Recorder.Database.SQLite;

namespace TrunkingRecorder.Tests
{
	public class DatabaseTests
	{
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
					Assert.Equal(0, Utilities.GetDBVersion(Connection));
					Create.Database(Connection);
					Create.Database(Connection);
					Assert.Equal(Create.CurrentDBVersion, Utilities.GetDBVersion(Connection));
					Assert.Equal(19, Count(Connection, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name <> 'sqlite_sequence'"));
					Assert.True(Utilities.CheckIfColumnExists("Calls", "Text", Connection));
					Assert.False(Utilities.CheckIfColumnExists("Calls", "Nothing", Connection));
					// the unique member index makes a second row for the same talkgroup fail
					using (SQLiteCommand Command = new SQLiteCommand("INSERT INTO StreamingGroups (Enabled, GroupID, SystemID, QueueSkip, StreamID) VALUES (1, '100', '7', 0, 1)", Connection))
					{
						Command.ExecuteNonQuery();
						Assert.Throws<SQLiteException>(() => Command.ExecuteNonQuery());
					}
				}
			}
			finally
			{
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
	}
}
