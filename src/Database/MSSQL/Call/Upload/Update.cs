/*
 * Writes the call upload settings back to the database, writing only what differs from the stored
 * state. Uploads reads the stored settings through Select and upserts each new or changed settings
 * row in a transaction on the first connection. When a row is inserted, it writes the new ID back
 * into the passed object. It then reads the stored members of that upload and, on a second
 * connection with its own transaction per upload, deletes unchecked members and upserts changed
 * ones. SetupUpdate builds the commands once, and Uploads reuses them under a lock.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Call.Upload
{
    class Update
    {
        Microsoft.Data.SqlClient.SqlConnection Connection;
        /// <summary>
        /// A separate connection for the member commands, so group changes run in their own
        /// transaction, apart from the settings transaction.
        /// </summary>
        Microsoft.Data.SqlClient.SqlConnection ConnectionMembers;
        Microsoft.Data.SqlClient.SqlCommand Command;
        Microsoft.Data.SqlClient.SqlCommand CommandMembers;
        Microsoft.Data.SqlClient.SqlCommand CommandMembersDelete;

        const bool DBTracing = false;
        const bool DBTracingTime = false;

        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Serializes Uploads calls, because the shared commands have their parameters cleared and
        /// refilled for each row.
        /// </summary>
        private object DBLock = new object();

        /// <summary>
        /// Each connection comes from its own Connect call, and both must exist before SetupUpdate
        /// binds commands to them.
        /// </summary>
        public Update()
        {
            this.Connection = new Connection().Connect();
            ConnectionMembers = new Connection().Connect();
            SetupUpdate();
        }

        /// <summary>
        /// Failures here surface as a plain Exception that carries only the original message.
        /// </summary>
        public bool SetupUpdate()
        {
            try
            {
                // Example: with @ID NULL, WHERE [ID] = NULL matches nothing, @@ROWCOUNT is 0, and
                // the INSERT outputs the new ID as the only result. With @ID 5 on an existing row,
                // the UPDATE matches and no result set is returned. Because of updlock and
                // serializable, the key range stays locked until the transaction ends.
                string SQLInsertCmd = @"
UPDATE [CallUploadSettings] WITH (updlock, serializable)
SET    [Enabled] = @Enabled,
       [Description] = @Description,
       [Type] = @Type,
       [TalkgroupMode] = @TalkgroupMode,
       [CallDelayMin] = @CallDelayMin,
       [LockoutMin] = @LockoutMin,
       [AuthKey] = @AuthKey,
       [AuthID] = @AuthID,
       [SystemID] = @SystemID,
       [SiteID] = @SiteID,
       [ServerURL] = @ServerURL
WHERE  [ID] = @ID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [CallUploadSettings]
                  ([Enabled],
                   [Description],
                   [Type],
                   [TalkgroupMode],
                   [CallDelayMin],
                   [LockoutMin],
                   [AuthKey],
                   [AuthID],
                   [SystemID],
                   [SiteID],
                   [ServerURL])
      output      inserted.ID
      VALUES      (@Enabled,
                   @Description,
                   @Type,
                   @TalkgroupMode,
                   @CallDelayMin,
                   @LockoutMin,
                   @AuthKey,
                   @AuthID,
                   @SystemID,
                   @SiteID,
                   @ServerURL);
  END";
                this.Command = new Microsoft.Data.SqlClient.SqlCommand(SQLInsertCmd, this.Connection);

                // Matching on talkgroup, system and upload (the unique index) updates an existing
                // row's enabled flag and queue skip.
                string SQLUpdateCmdMember = @"
UPDATE [CallUploadGroups] WITH (updlock, serializable)
SET    [Enabled] = @Enabled,
       [QueueSkip] = @QueueSkip
WHERE  [GroupID] = @GroupID
       AND [SystemID] = @SystemID
       AND [CallUploadID] = @CallUploadID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [CallUploadGroups]
                  ([Enabled],
                   [GroupID],
                   [SystemID],
                   [QueueSkip],
                   [CallUploadID])
      VALUES      (@Enabled,
                   @GroupID,
                   @SystemID,
                   @QueueSkip,
                   @CallUploadID);
  END";
                // The member delete matches both the upload ID and the row ID, so a row that
                // belongs to another upload is never removed.
                CommandMembers = new Microsoft.Data.SqlClient.SqlCommand(SQLUpdateCmdMember, ConnectionMembers);
                string SQLDeleteCmdMember = "DELETE FROM [CallUploadGroups] WHERE CallUploadID = @CallUploadID and ID = @ID";
                CommandMembersDelete = new Microsoft.Data.SqlClient.SqlCommand(SQLDeleteCmdMember, ConnectionMembers);

                return true;
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        // We are using a transaction model because it will be faster unless
        // there is a list of 100,000+ groups in the future

        // 1) Compare the groups in Settings daisplayed in grid to whats in the DB
        // 2) If someting changed then update the DB
        public bool Uploads(List<CallUploadSetting> UpdatedCallUploads)
        {
            lock (DBLock)
            {
                // The connections are closed at the end of every call, so a later call on this
                // instance opens them again.
                if (this.Connection.State == System.Data.ConnectionState.Closed)
                {
                    this.Connection.Open();
                }
                if (this.ConnectionMembers.State == System.Data.ConnectionState.Closed)
                {
                    this.ConnectionMembers.Open();
                }
                // Open and BeginTransaction run before the try, so a failure here goes to the
                // caller and the connections stay open.
                Microsoft.Data.SqlClient.SqlTransaction tran = this.Connection.BeginTransaction();
                Microsoft.Data.SqlClient.SqlTransaction tranmembers = null;

                try
                {
                    // Get whats current in the DB
                    List<CallUploadSetting> DBCallUploads = new Select().Uploads();

                    // Settings are compared against the snapshot read just above, which is taken
                    // before any write in this call.
                    Command.Transaction = tran;

                    // 1
                    foreach (CallUploadSetting CallUpload in UpdatedCallUploads)
                    {
                        // An ID of 0 or below is bound as NULL, which sends the batch into its
                        // INSERT branch.
                        Command.Parameters.Clear();
                        // this allows you to return the ID for a new insert
                        if (CallUpload.ID > 0)
                        {
                            Command.Parameters.AddWithValue("ID", CallUpload.ID);
                        }
                        else
                        {
                            Command.Parameters.AddWithValue("ID", System.DBNull.Value);
                        }
                        Command.Parameters.AddWithValue("Enabled", CallUpload.Enabled);
                        // Null strings are bound as DBNull, because a parameter given a null value
                        // counts as not supplied and the command fails.
                        Command.Parameters.AddWithValue("Description", (object)CallUpload.Description ?? System.DBNull.Value);
                        Command.Parameters.AddWithValue("Type", CallUpload.Type);
                        Command.Parameters.AddWithValue("TalkgroupMode", CallUpload.TalkgroupMode);
                        Command.Parameters.AddWithValue("CallDelayMin", CallUpload.CallDelayMin);
                        Command.Parameters.AddWithValue("LockoutMin", CallUpload.LockoutMin);

                        Command.Parameters.AddWithValue("AuthKey", (object)CallUpload.AuthKey ?? System.DBNull.Value);
                        Command.Parameters.AddWithValue("AuthID", (object)CallUpload.AuthID ?? System.DBNull.Value);
                        Command.Parameters.AddWithValue("SystemID", (object)CallUpload.SystemID ?? System.DBNull.Value);
                        Command.Parameters.AddWithValue("SiteID", (object)CallUpload.SiteID ?? System.DBNull.Value);
                        Command.Parameters.AddWithValue("ServerURL", (object)CallUpload.ServerURL ?? System.DBNull.Value);

                        // Find the DB CallUpload row by FirstOrDefault. If we find it, it means its an update. 
                        // If we dont find it, its a new insert.
                        CallUploadSetting DBCallUpload = DBCallUploads.FirstOrDefault(x => x.ID.Equals(CallUpload.ID));

                        // A row found in the snapshot is written only when a compared field
                        // differs. Strings compare with ==, so null versus an empty string counts
                        // as a change.
                        if (DBCallUpload != null)
                        {
                            // check if setting something changed. If it did then we update this row
                            if (DBCallUpload.Enabled != CallUpload.Enabled ||
                                DBCallUpload.Description != CallUpload.Description ||
                                DBCallUpload.Type != CallUpload.Type ||
                                DBCallUpload.TalkgroupMode != CallUpload.TalkgroupMode ||
                                DBCallUpload.CallDelayMin != CallUpload.CallDelayMin ||
                                DBCallUpload.LockoutMin != CallUpload.LockoutMin ||
                                DBCallUpload.AuthKey != CallUpload.AuthKey ||
                                DBCallUpload.AuthID != CallUpload.AuthID ||
                                DBCallUpload.SystemID != CallUpload.SystemID ||
                                DBCallUpload.SiteID != CallUpload.SiteID ||
                                DBCallUpload.ServerURL != CallUpload.ServerURL)
                            {
                                // The UPDATE matches here, so the batch returns no ID and the
                                // result is discarded.
                                Command.ExecuteScalar();
                            }
                        }
                        else
                        {
                            // new insert
                            object NewlyCreatedID;
                            // For ID 0, ExecuteScalar returns the output ID, say 17, and the
                            // setting takes 17, so the member lookup and the member rows use 17.
                            NewlyCreatedID = Command.ExecuteScalar();
                            if (NewlyCreatedID != null)
                            {
                                // Only an ID of exactly 0 is replaced. A negative ID is inserted
                                // as NULL but keeps its value in memory.
                                if (CallUpload.ID == 0)
                                {
                                    CallUpload.ID = (Int32)NewlyCreatedID;
                                }
                            }
                        }

                        // get the members
                        List<DBTalkgroup> CallUploadMembers = new Select().UploadMembers(CallUpload.ID, CallUpload.SystemID);

                        // The member lookup just above runs after the settings write, so a new
                        // upload is queried with its new ID. A null group list skips the member
                        // transaction.
                        if (CallUpload.CallUploadGroups != null)    // we might have Sysystem without groups, only errors
                        {
                            // Each upload begins its own member transaction and commits it when
                            // its members are done, apart from the settings transaction. If a
                            // later upload fails, member changes from earlier uploads stay
                            // committed.
                            tranmembers = this.ConnectionMembers.BeginTransaction();
                            CommandMembers.Transaction = tranmembers;
                            CommandMembersDelete.Transaction = tranmembers;

                            foreach (DBTalkgroup CallUploadMember in CallUpload.CallUploadGroups)
                            {
                                // Members are paired with stored rows by targetid and systemid. A
                                // member with no match is not written here.
                                DBTalkgroup DBCallUploadMember = CallUploadMembers.FirstOrDefault(x => (
                                x.targetid == CallUploadMember.targetid &&
                                x.systemid == CallUploadMember.systemid));

                                if (DBCallUploadMember != null)
                                {
                                    // The match already fixes targetid and systemid, so a change
                                    // in enabled, targetlabel, queueskip or streamid triggers a
                                    // write. The upsert stores only Enabled and QueueSkip.
                                    if (DBCallUploadMember.enabled != CallUploadMember.enabled ||
                                        DBCallUploadMember.targetid != CallUploadMember.targetid ||
                                        DBCallUploadMember.targetlabel != CallUploadMember.targetlabel ||
                                        DBCallUploadMember.systemid != CallUploadMember.systemid ||
                                        DBCallUploadMember.queueskip != CallUploadMember.queueskip ||
                                        DBCallUploadMember.streamid != CallUploadMember.streamid)
                                    {
                                        // Unchecking a member deletes it by the id of its stored row, as
                                        // a member checked and saved in this session still carries id 0.
                                        // The row is not kept as a disabled row.
                                        if (CallUploadMember.enabled == false)  // the user unchecked the box so we are deleting this member
                                        {
                                            CommandMembersDelete.Parameters.Clear();
                                            CommandMembersDelete.Parameters.AddWithValue("ID", DBCallUploadMember.id);
                                            CommandMembersDelete.Parameters.AddWithValue("CallUploadID", CallUpload.ID);
                                            CommandMembersDelete.ExecuteNonQuery();
                                        }
                                        else
                                        {
                                            // This is an upsert keyed on GroupID, SystemID and
                                            // CallUploadID. Its range locks last until the member
                                            // transaction ends.
                                            CommandMembers.Parameters.Clear();
                                            CommandMembers.Parameters.AddWithValue("GroupID", (object)CallUploadMember.targetid ?? System.DBNull.Value);
                                            CommandMembers.Parameters.AddWithValue("SystemID", (object)CallUploadMember.systemid ?? System.DBNull.Value);
                                            CommandMembers.Parameters.AddWithValue("QueueSkip", CallUploadMember.queueskip);
                                            CommandMembers.Parameters.AddWithValue("Enabled", CallUploadMember.enabled);
                                            CommandMembers.Parameters.AddWithValue("CallUploadID", CallUpload.ID);
                                            CommandMembers.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                            tranmembers.Commit();
                        }

                    }
                    // The settings are committed only after every upload is processed. An empty
                    // list commits nothing and returns true.
                    tran.Commit();
                }

                catch (Exception ex)
                {
                    log.Error(String.Format("Database error in Update CallUploadGroups. '{0}'", ex.Message));

                    try
                    {
                        // This rollback covers only the settings writes. Member transactions that
                        // were already committed are not undone.
                        tran.Rollback();
                    }
                    catch (Exception exRollback)
                    {
                        log.Error(String.Format("Database rollback error in Update CallUploadGroups. '{0}'", exRollback.Message)); ;
                    }
                    // The connections are closed after every call, whether it succeeds or fails.
                    // The next call opens them again before BeginTransaction.
                    tran.Dispose();
                    // Disposing a member transaction that was not committed rolls it back.
                    if (tranmembers != null)
                    {
                        // This holds the most recent member transaction that was begun. Disposing
                        // one that is already committed changes nothing.
                        tranmembers.Dispose();
                    }
                    this.Connection.Close();
                    this.ConnectionMembers.Close();
                    return false;
                }

                tran.Dispose();
                this.Connection.Close();
                this.ConnectionMembers.Close();
                return true;
            }
        }
    }
}
