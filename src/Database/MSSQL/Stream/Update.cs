/*
 * Saves stream settings and each stream's talkgroup choices to SQL Server, writing only values
 * that differ from what Select currently returns. Streams upserts each changed or new stream on
 * Connection inside one transaction. For streams that carry a group list, it compares each group
 * with the StreamMembers view and updates, inserts or deletes rows on ConnectionMembers,
 * committing once per stream. Commands are prepared once by SetupUpdate and reused with fresh
 * parameters under DBLock, and errors are reported as false.
 */
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Stream
{
    class Update
    {
        private SqlConnection Connection;
        private SqlConnection ConnectionMembers;
        private SqlCommand Command;
        private SqlCommand CommandMembers;
        private SqlCommand CommandMembersDelete;

        readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private object DBLock = new object();

        private const bool DBTracing = false;
        private const bool DBTracingTime = false;

        public Update()
        {
            Connection = new Connection().Connect();
            ConnectionMembers = new Connection().Connect();
            SetupUpdate();
        }

        /// <summary>
        /// Builds the three reusable commands. A failure is rethrown carrying just the original
        /// message.
        /// </summary>
        public Boolean SetupUpdate()
        {
            try
            {
                // Upsert logic: when @ID is NULL or matches no row, the UPDATE changes nothing,
                // @@ROWCOUNT is 0, and the INSERT returns the new ID as the only result. The
                // updlock and serializable hints hold the key range so no other session can insert
                // between the two statements.
                string sql = @"
UPDATE [StreamingSettings] WITH (updlock, serializable)
SET    [Enabled] = @Enabled,
       [Description] = @Description,
       [OutputDeviceName] = @OutputDeviceName,
       [TalkgroupMode] = @TalkgroupMode,
       [CallDelayMin] = @CallDelayMin,
       [MetaDataFile] = @MetaDataFile,
       [MetaDataFormatCall] = @MetaDataFormatCall,
       [MetaDataFormatIdle] = @MetaDataFormatIdle,
       [LockoutMin] = @LockoutMin
WHERE  [ID] = @ID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [StreamingSettings]
                  ([Enabled],
                   [Description],
                   [OutputDeviceName],
                   [TalkgroupMode],
                   [CallDelayMin],
                   [MetaDataFile],
                   [MetaDataFormatCall],
                   [MetaDataFormatIdle],
                   [LockoutMin])
      output      inserted.ID
      VALUES      (@Enabled,
                   @Description,
                   @OutputDeviceName,
                   @TalkgroupMode,
                   @CallDelayMin,
                   @MetaDataFile,
                   @MetaDataFormatCall,
                   @MetaDataFormatIdle,
                   @LockoutMin);
  END 
";

                Command = new SqlCommand(sql, Connection);

                // Group upsert keyed on group, system and stream. An existing row gets new Enabled
                // and QueueSkip values; a missing one is inserted.
                string sqlm = @"
UPDATE [StreamingGroups] WITH (updlock, serializable)
SET    [Enabled] = @Enabled,
       [QueueSkip] = @QueueSkip
WHERE  [GroupID] = @GroupID
       AND [SystemID] = @SystemID
       AND [StreamID] = @StreamID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [StreamingGroups]
                  ([GroupID],
                   [SystemID],
                   [StreamID],
                   [Enabled],
                   [QueueSkip])
      VALUES     (@GroupID,
                  @SystemID,
                  @StreamID,
                  @Enabled,
                  @QueueSkip);
  END";

                CommandMembers = new SqlCommand(sqlm, ConnectionMembers);

                // Deletes by the stored row ID, scoped to one stream.
                string sqlmembersdelete = "DELETE FROM [StreamingGroups] WHERE StreamID = @StreamID and ID = @ID";

                CommandMembersDelete = new SqlCommand(sqlmembersdelete, ConnectionMembers);

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns true when all streams and groups were written, and false after logging any
        /// error. An empty list commits an empty transaction and returns true. Streams not in the
        /// list are left as they are.
        /// </summary>
        public Boolean Streams(List<CallStreamSetting> UpdatedCallStreams)
        {
            lock (DBLock)
            {
                // The connections are closed at the end of every call, so a later call on this
                // instance opens them again.
                if (Connection.State == System.Data.ConnectionState.Closed)
                {
                    Connection.Open();
                }
                if (ConnectionMembers.State == System.Data.ConnectionState.Closed)
                {
                    ConnectionMembers.Open();
                }
                var DBTransaction = Connection.BeginTransaction();
                SqlTransaction DBTransactionMembers = null;

                try
                {

                    // Snapshot of the stored streams and their groups. It is read through separate
                    // Select connections before any write and used only for change detection.
                    var CurrentCallStreams = new Select().Streams();

                    Command.Transaction = DBTransaction;

                    foreach (CallStreamSetting CallStream in UpdatedCallStreams)
                    {

                        Command.Parameters.Clear();

                        // An ID of 0 or less is sent as NULL, which forces the INSERT branch.
                        if (CallStream.ID > 0)
                        {
                            Command.Parameters.AddWithValue("ID", CallStream.ID);
                        }
                        else
                        {
                            Command.Parameters.AddWithValue("ID", System.DBNull.Value);
                        }

                        Command.Parameters.AddWithValue("Enabled", CallStream.Enabled);
                        Command.Parameters.AddWithValue("OutputDeviceName", (object)CallStream.OutputDeviceName ?? System.DBNull.Value);
                        Command.Parameters.AddWithValue("Description", (object)CallStream.Description ?? System.DBNull.Value);
                        Command.Parameters.AddWithValue("TalkgroupMode", CallStream.TalkgroupMode);
                        Command.Parameters.AddWithValue("CallDelayMin", CallStream.CallDelayMin);
                        Command.Parameters.AddWithValue("MetaDataFile", (object)CallStream.MetaDataFile ?? System.DBNull.Value);
                        Command.Parameters.AddWithValue("MetaDataFormatCall", (object)CallStream.MetaDataFormatCall ?? System.DBNull.Value);
                        Command.Parameters.AddWithValue("MetaDataFormatIdle", (object)CallStream.MetaDataFormatIdle ?? System.DBNull.Value);
                        Command.Parameters.AddWithValue("LockoutMin", CallStream.LockoutMin);

                        // A stream whose ID has no stored match, such as a new one with ID 0,
                        // counts as new; an unchanged existing stream runs no statement.
                        var CurrentStream = CurrentCallStreams.FirstOrDefault(x => x.ID == CallStream.ID);
                        Object InsertedStreamID;

                        // changed?
                        if (CurrentStream != null && !(
                            CurrentStream.Enabled == CallStream.Enabled
                            && CurrentStream.OutputDeviceName == CallStream.OutputDeviceName
                            && CurrentStream.Description == CallStream.Description
                            && CurrentStream.TalkgroupMode == CallStream.TalkgroupMode
                            && CurrentStream.CallDelayMin == CallStream.CallDelayMin
                            && CurrentStream.MetaDataFile == CallStream.MetaDataFile
                            && CurrentStream.MetaDataFormatCall == CallStream.MetaDataFormatCall
                            && CurrentStream.MetaDataFormatIdle == CallStream.MetaDataFormatIdle
                            && CurrentStream.LockoutMin == CallStream.LockoutMin))
                        {
                            // For a changed existing stream the UPDATE branch runs and the scalar
                            // is null, so the value is not used.
                            InsertedStreamID = Command.ExecuteScalar();
                        }
                        else if (CurrentStream == null)
                        {
                            InsertedStreamID = Command.ExecuteScalar();

                            // Only a stream sent with ID 0 takes the new ID; the group rows below
                            // then use it.
                            if (InsertedStreamID != null && CallStream.ID == 0)
                            {
                                CallStream.ID = (int)InsertedStreamID;
                            }
                        }

                        // Read after any insert so that a new stream's ID is used. The result
                        // includes a disabled placeholder for every known talkgroup without a
                        // stored row, so a group being enabled for the first time still finds a
                        // match below.
                        var CurrentStreamMembers = new Select().StreamMembers(CallStream.ID);

                        // A null group list leaves the stored groups as they are.
                        if (CallStream.StreamingGroups != null)
                        {
                            DBTransactionMembers = ConnectionMembers.BeginTransaction();

                            CommandMembers.Transaction = DBTransactionMembers;
                            CommandMembersDelete.Transaction = DBTransactionMembers;

                            foreach (var member in CallStream.StreamingGroups)
                            {
                                // A group with no match in the current view is skipped, and so is
                                // one whose compared fields all equal the current values.
                                var CurrentGroup = CurrentStreamMembers.FirstOrDefault(x => x.targetid == member.targetid && x.systemid == member.systemid);

                                // Example: a placeholder (enabled false, id 0) sent back with
                                // enabled true differs on enabled, so the upsert below runs, finds
                                // no row, and inserts one.
                                if (CurrentGroup != null && !(
                                    CurrentGroup.enabled == member.enabled
                                    && CurrentGroup.targetid == member.targetid
                                    && CurrentGroup.targetlabel == member.targetlabel
                                    && CurrentGroup.systemid == member.systemid
                                    && CurrentGroup.queueskip == member.queueskip
                                    && CurrentGroup.streamid == member.streamid
                                    ))
                                {
                                    // A disabled member is removed rather than stored as disabled.
                                    // The delete uses the id of the stored row, as a member enabled
                                    // and saved in this session still carries id 0.
                                    if (member.enabled == false)
                                    {
                                        CommandMembersDelete.Parameters.Clear();
                                        CommandMembersDelete.Parameters.AddWithValue("ID", CurrentGroup.id);
                                        CommandMembersDelete.Parameters.AddWithValue("StreamID", CallStream.ID);

                                        CommandMembersDelete.ExecuteNonQuery();

                                        continue;
                                    }

                                    CommandMembers.Parameters.Clear();
                                    CommandMembers.Parameters.AddWithValue("GroupID", (object)member.targetid ?? System.DBNull.Value);
                                    CommandMembers.Parameters.AddWithValue("SystemID", (object)member.systemid ?? System.DBNull.Value);
                                    CommandMembers.Parameters.AddWithValue("QueueSkip", member.queueskip);
                                    CommandMembers.Parameters.AddWithValue("Enabled", member.enabled);
                                    CommandMembers.Parameters.AddWithValue("StreamID", CallStream.ID);

                                    // For a stored row this updates Enabled and QueueSkip; for a
                                    // placeholder it inserts the row.
                                    CommandMembers.ExecuteNonQuery();
                                }
                            }

                            // Commits this stream's groups before moving on, so a later failure
                            // does not undo them.
                            DBTransactionMembers.Commit();
                        }
                    }
                    // Commits the stream rows for the whole list together.
                    DBTransaction.Commit();
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Database error in Update CallStreamGroups. '{0}'", ex.Message));

                    try
                    {
                        // Undoes the stream row writes only; group changes already committed for
                        // earlier streams stay.
                        DBTransaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.Error(string.Format("Database rollback error in Update CallStreamGroups. '{0}'", ex2.Message));
                    }

                    DBTransaction.Dispose();
                    // Disposing a member transaction that was not committed rolls it back.
                    if (DBTransactionMembers != null)
                    {
                        DBTransactionMembers.Dispose();
                    }

                    Connection.Close();
                    ConnectionMembers.Close();

                    return false;
                }

                DBTransaction.Dispose();
                Connection.Close();
                ConnectionMembers.Close();

                return true;
            }
        }
    }
}
