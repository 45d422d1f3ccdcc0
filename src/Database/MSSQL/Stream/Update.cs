using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Trunking_Recorder.Settings;
using System.Linq;
using log4net;
using System.Reflection;

namespace Trunking_Recorder.Database.MSSQL.Stream
{
    /// <summary>
    /// Saves stream outputs and their talkgroup rows, writing only what changed.
    /// </summary>
    class Update
    {
        readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        object DBLock = new object();

        SqlConnection Connection;
        SqlConnection ConnectionMembers;
        SqlCommand Command;
        SqlCommand CommandMembers;
        SqlCommand CommandMembersDelete;

        private const bool DBTracing = false;
        private const bool DBTracingTime = false;

        public Update()
        {
            Connection = new MSSQL.Connection().Connect();
            ConnectionMembers = new MSSQL.Connection().Connect();
            SetupSelect();
        }

        /// <summary>
        /// The hints and the insert fallback work as in the notification upsert; a new stream gets
        /// its ID from the OUTPUT clause.
        /// </summary>
        public bool SetupSelect()
        {
            try
            {
                string sql = @"
UPDATE [StreamingSettings] WITH (updlock, serializable)
SET    [Enabled] = @Enabled, 
       [Description] = @Description, 
       [OutputDeviceName] = @OutputDeviceName, 
       [MetaDataFile] = @MetaDataFile, 
       [MetaDataFormatCall] = @MetaDataFormatCall,
	   [MetaDataFormatIdle] = @MetaDataFormatIdle,
       [TalkgroupMode] = @TalkgroupMode,
	   [CallDelayMin] = @CallDelayMin,
	   [LockoutMin] = @LockoutMin
WHERE  [ID] = @ID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [StreamingSettings]
                  ([Enabled],
                   [Description],
                   [OutputDeviceName],
                   [MetaDataFile],
                   [MetaDataFormatCall],
				   [MetaDataFormatIdle],
			       [TalkgroupMode],
				   [CallDelayMin],
				   [LockoutMin]
                  )
      output      inserted.ID
      VALUES      (@Enabled,
                   @Description,
                   @OutputDeviceName,
                   @MetaDataFile,
                   @MetaDataFormatCall,
				   @MetaDataFormatIdle,
			       @TalkgroupMode,
				   @CallDelayMin,
				   @LockoutMin
				   );
  END";

                Command = new SqlCommand(sql, Connection);

                // Matching on talkgroup, system and stream makes each pair unique per stream; an
                // existing row gets its enabled flag and queue skip updated.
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

                string sqlmd = "DELETE FROM [StreamingGroups] WHERE StreamID = @ID and GroupID = @GroupID and SystemID = @SystemID";
                CommandMembersDelete = new SqlCommand(sqlmd, ConnectionMembers);
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public bool Streams(List<CallStreamSetting> CallStreams)
        {
            lock (DBLock)
            {
                SqlTransaction trans = Connection.BeginTransaction();

                try
                {
                    // Stored streams are read first so unchanged rows are skipped.
                    List<CallStreamSetting> CallStreamsDBList = new Select().Streams();

                    Command.Transaction = trans;

                    foreach (CallStreamSetting CallStream in CallStreams)
                    {
                        Command.Parameters.Clear();
                        Command.Parameters.AddWithValue("ID", CallStream.ID);
                        Command.Parameters.AddWithValue("Enabled", CallStream.Enabled);
                        Command.Parameters.AddWithValue("Description", CallStream.Description);
                        Command.Parameters.AddWithValue("OutputDeviceName", CallStream.OutputDeviceName);
                        Command.Parameters.AddWithValue("MetaDataFile", CallStream.MetaDataFile ?? (object)DBNull.Value);
                        Command.Parameters.AddWithValue("MetaDataFormatCall", CallStream.MetaDataFormatCall);
                        Command.Parameters.AddWithValue("MetaDataFormatIdle", CallStream.MetaDataFormatIdle);
                        
                        Command.Parameters.AddWithValue("TalkgroupMode", CallStream.TalkgroupMode);
                        Command.Parameters.AddWithValue("CallDelayMin", CallStream.CallDelayMin);
                        Command.Parameters.AddWithValue("LockoutMin", CallStream.LockoutMin);

                        CallStreamSetting CallStreamDB = CallStreamsDBList.FirstOrDefault(x => x.ID == CallStream.ID);

                        if (CallStreamDB != null)
                        {
                            // This comparison must list every column the upsert writes, or changes
                            // to a missing column are never saved.
                            if (CallStreamDB.Enabled != CallStream.Enabled || 
                                CallStreamDB.Description != CallStream.Description ||
                                CallStreamDB.OutputDeviceName != CallStream.OutputDeviceName ||
                                CallStreamDB.TalkgroupMode != CallStream.TalkgroupMode ||
                                CallStreamDB.CallDelayMin != CallStream.CallDelayMin ||
                                CallStreamDB.MetaDataFile != CallStream.MetaDataFile ||
                                CallStreamDB.MetaDataFormatCall != CallStream.MetaDataFormatCall ||
                                CallStreamDB.MetaDataFormatIdle != CallStream.MetaDataFormatIdle ||
                                CallStreamDB.LockoutMin != CallStream.LockoutMin)
                            {
                                Command.ExecuteScalar();
                            }
                        }
                        else
                        {
                            object nID = Command.ExecuteScalar();
                            if (nID != null)
                            {
                                if (CallStream.ID == 0)
                                {
                                    CallStream.ID = (int)nID;
                                }
                            }
                        }

                        // This list includes talkgroups added by the merge in StreamMembers, so a
                        // talkgroup with no stored row still matches and is never inserted here.
                        List<DBTalkgroup> StreamingMembers = new Select().StreamMembers(CallStream.ID);

                        // A null group list leaves the stored groups as they are.
                        if (CallStream.StreamingGroups != null) 
                        {
                            // Group writes commit per stream, separately from the settings
                            // transaction.
                            SqlTransaction transm = ConnectionMembers.BeginTransaction();

                            CommandMembers.Transaction = transm;
                            CommandMembersDelete.Transaction = transm;
                            foreach (DBTalkgroup StreamingMember in CallStream.StreamingGroups)
                            {
                                DBTalkgroup StreamingMemberDB = StreamingMembers.FirstOrDefault(x => x.targetid == StreamingMember.targetid && x.systemid == StreamingMember.systemid);
                                if (StreamingMemberDB != null)
                                {
                                    // A matched group that is now disabled is deleted instead of
                                    // being kept with Enabled false.
                                    if (StreamingMember.enabled != true)
                                    {
                                        CommandMembersDelete.Parameters.Clear();
                                        CommandMembersDelete.Parameters.AddWithValue("ID", CallStream.ID);
                                        CommandMembersDelete.Parameters.AddWithValue("GroupID", StreamingMember.targetid);
                                        CommandMembersDelete.Parameters.AddWithValue("SystemID", StreamingMember.systemid);
                                        CommandMembersDelete.ExecuteNonQuery();
                                    }
                                }
                                else
                                {
                                    if (StreamingMember.enabled == true)
                                    {
                                        CommandMembers.Parameters.Clear();
                                        CommandMembers.Parameters.AddWithValue("StreamID", CallStream.ID);
                                        CommandMembers.Parameters.AddWithValue("GroupID", StreamingMember.targetid);
                                        CommandMembers.Parameters.AddWithValue("SystemID", StreamingMember.systemid);
                                        CommandMembers.Parameters.AddWithValue("Enabled", StreamingMember.enabled);
                                        CommandMembers.Parameters.AddWithValue("QueueSkip", StreamingMember.queueskip);
                                        CommandMembers.ExecuteNonQuery();
                                    }
                                }
                            }
                            transm.Commit();
                        }
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Unlike the notification save, these connections stay open after failure.
                    log.Error(string.Format("Database error in Update CallStreams. '{0}'", ex.Message));

                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception rollbackEx)
                    {
                        log.Error(string.Format("Database rollback error in Update CallStreams. '{0}'", rollbackEx.Message));
                    }
                    finally
                    {
                        trans.Dispose();
                    }
                    return false;
                }
                
                trans.Dispose();
                return true;
            }
        }
    }
}
