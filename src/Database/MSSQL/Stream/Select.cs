/*
 * Reads stream settings and their talkgroup lists from SQL Server. Streams walks the settings rows
 * in ID order on Connection and, for each row, calls StreamMembers. StreamMembers reads that
 * stream's stored groups on ConnectionMembers, then appends every known talkgroup that has no
 * stored row as a disabled entry. Errors are logged, and whatever was read so far is returned
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using static Trunking_Recorder.Settings;
using log4net;
using System.Reflection;

namespace Trunking_Recorder.Database.MSSQL.Stream
{
    class Select
    {
        readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        object DBLock = new object();

        SqlConnection Connection;
        SqlConnection ConnectionMembers;
        SqlCommand Command;
        SqlCommand CommandMembers;
        
        private const bool DBTracing = false;
        private const bool DBTracingTime = false;

        public Select()
        {
            Connection = new MSSQL.Connection().Connect();
            // Only Streams uses this connection and opens it again, so a StreamMembers call alone
            // leaves no connection open.
            Connection.Close();
            ConnectionMembers = new MSSQL.Connection().Connect();
            SetupSelect();
        }

        public bool SetupSelect()
        {
            try
            {
                string sql = "SELECT [ID], [Enabled], [Description], [OutputDeviceName], [TalkgroupMode], [CallDelayMin], [MetaDataFile], [MetaDataFormatCall], [MetaDataFormatIdle], [LockoutMin] from StreamingSettings ORDER BY ID";
                Command = new SqlCommand(sql, Connection);

                // The LEFT OUTER JOIN keeps stream groups that have no matching Groups row; their
                // Label and Tag come back as DBNull and become empty strings when read. Casting
                // GroupID to FLOAT sorts IDs numerically, so 9 comes before 10.
                string sqlm = "SELECT SG.ID, SG.Enabled, SG.GroupID, G.Label, G.Tag, SG.SystemID, SG.QueueSkip, SG.StreamID from StreamingGroups as SG LEFT OUTER JOIN Groups as G on SG.GroupID = G.ID and SG.SystemID = G.SystemID WHERE SG.StreamID = @StreamID ORDER BY SG.SystemID, CAST(SG.GroupID AS FLOAT), G.Label";
                CommandMembers = new SqlCommand(sqlm, ConnectionMembers);
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        
        /// <summary>
        /// Returns one CallStreamSetting per row with its StreamingGroups filled in. On error, the
        /// list holds only the streams read before the failure and may be empty.
        /// </summary>
        public List<CallStreamSetting> Streams()
        {
            lock (DBLock)
            {
                List<CallStreamSetting> CallStreams = new List<CallStreamSetting>();
                // The connections are closed at the end of every call, so Streams opens this one
                // (StreamMembers opens its own).
                if (Connection.State == System.Data.ConnectionState.Closed)
                {
                    Connection.Open();
                }
                SqlTransaction trans = Connection.BeginTransaction();

                try
                {
                    Command.Transaction = trans;

                    // The reader stays open for the whole loop, which is why member reads go
                    // through ConnectionMembers instead of this connection.
                    SqlDataReader R = Command.ExecuteReader();
                    while (R.Read())
                    {
                        CallStreamSetting CallStream = new CallStreamSetting();
                        CallStream.ID = Convert.ToInt32(R["ID"]);
                        CallStream.Enabled = Convert.ToBoolean(R["Enabled"]);
                        CallStream.Description = R["Description"].ToString();
                        CallStream.OutputDeviceName = R["OutputDeviceName"].ToString();
                        CallStream.TalkgroupMode = Convert.ToInt32(R["TalkgroupMode"]);
                        CallStream.CallDelayMin = Convert.ToInt32(R["CallDelayMin"]);
                        CallStream.MetaDataFile = R["MetaDataFile"].ToString();
                        CallStream.MetaDataFormatCall = R["MetaDataFormatCall"].ToString();
                        CallStream.MetaDataFormatIdle = R["MetaDataFormatIdle"].ToString();
                        CallStream.LockoutMin = Convert.ToInt32(R["LockoutMin"]);

                        // StreamMembers takes DBLock again. The thread already holds it and lock
                        // is re-entrant, so the nested call does not block. StreamMembers also
                        // closes ConnectionMembers on return, so each stream reopens it.
                        List<DBTalkgroup> Talkgroups = StreamMembers(CallStream.ID);
                        List<DBTalkgroup> members = new List<DBTalkgroup>();
                        foreach (DBTalkgroup tg in Talkgroups) {
                            // Builds a fresh object for each member from the listed fields.
                            members.Add(new DBTalkgroup { targetid = tg.targetid, 
                            targetlabel = tg.targetlabel, 
                            targettag =tg.targettag,
                            systemid = tg.systemid, 
                            enabled = tg.enabled, 
                            queueskip = tg.queueskip, 
                            streamid = tg.streamid, 
                            id = tg.id });
                        }
                        CallStream.StreamingGroups = members;
                        CallStreams.Add(CallStream);
                    }
                    R.Dispose();

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Database error in Select CallStreams. '{0}'", ex.Message));

                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception rollbackEx)
                    {
                        log.Error(string.Format("Database rollback error in Select CallStreams. '{0}'", rollbackEx.Message));
                    }
                    finally
                    {
                        trans.Dispose();
                    }
                    Connection.Close();
                    ConnectionMembers.Close();
                    return CallStreams;
                }
                trans.Dispose();
                Connection.Close();
                ConnectionMembers.Close();

                return CallStreams;
            }
        }

        /// <summary>
        /// Returns the stored groups for one stream, followed by placeholders for every other known
        /// talkgroup. On error, it returns only the rows read so far, without the merge.
        /// </summary>
        public List<DBTalkgroup> StreamMembers(int CallStreamID)
        {
            lock (DBLock)
            {
                List<DBTalkgroup> talkgroups = new List<DBTalkgroup>();
                // Closed at the end of every call, so Streams can call this once per stream.
                if (ConnectionMembers.State == System.Data.ConnectionState.Closed)
                {
                    ConnectionMembers.Open();
                }
                // The transaction is begun so that CommandMembers can be enlisted in it; the reads
                // themselves change nothing.
                SqlTransaction trans = ConnectionMembers.BeginTransaction();

                try
                {
                    CommandMembers.Parameters.Clear();
                    CommandMembers.Parameters.AddWithValue("StreamID", CallStreamID);
                    CommandMembers.Transaction = trans;

                    SqlDataReader R = CommandMembers.ExecuteReader();
                    while (R.Read())
                    {
                        string targetLabel = R["Label"].ToString();
                        string targetID = R["GroupID"].ToString();
                        string targetTag = R["Tag"].ToString();
                        // These columns come from StreamingGroups itself; only Label and Tag can
                        // be missing through the outer join.
                        int queueSkip = Convert.ToInt32(R["QueueSkip"]);
                        int streamID = Convert.ToInt32(R["StreamID"]);
                        string systemID = R["SystemID"].ToString();
                        bool enabled = Convert.ToBoolean(R["Enabled"]);
                        int id = Convert.ToInt32(R["ID"]);

                        DBTalkgroup talkgroup = new DBTalkgroup();
                        talkgroup.targetid = targetID;
                        talkgroup.targetlabel = targetLabel;
                        talkgroup.targettag = targetTag;
                        talkgroup.systemid = systemID;
                        talkgroup.enabled = enabled;
                        talkgroup.queueskip = queueSkip;
                        talkgroup.streamid = streamID;
                        talkgroup.id = id;
                        talkgroups.Add(talkgroup);
                    }

                    R.Dispose();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Database error in  Select CallNotificaitonGroupsMembers. '{0}'", ex.Message));

                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception rollbackEx)
                    {
                        log.Error(string.Format("Database rollback error in Select CallNotificaitonGroupsMembers. '{0}'", rollbackEx.Message));
                    }
                    finally
                    {
                        trans.Dispose();
                    }
                    ConnectionMembers.Close();
                    return talkgroups;
                }

                //Merge in any missing talkgroups from Database table Groups
                List<DBTalkgroup> Talkgroups = Manager.AllTalkgroups;
                // Example: stored rows for group 100 on system 1, with AllTalkgroups holding
                // groups 100 and 200 on system 1, give the stored 100 followed by 200. The 200
                // entry has enabled false, queueskip 0, this stream's ID, and id left at its
                // default.
                for (int i = 0; i < Talkgroups.Count; i++)
                {
                    if (talkgroups != null)
                    {
                        // Matching uses both group ID and system ID, so the same group number on
                        // two systems counts as two talkgroups.
                        var talkgroup = talkgroups.Find(f => f.targetid == Talkgroups[i].targetid && f.systemid == Talkgroups[i].systemid);
                        if (talkgroup == null)
                        {
                            //Add missing talkgroup, as a copy so that no caller changes the shared cache objects
                            talkgroups.Add(new DBTalkgroup { targetid = Talkgroups[i].targetid, targetlabel = Talkgroups[i].targetlabel, targettag = Talkgroups[i].targettag, systemid = Talkgroups[i].systemid, systemtype = Talkgroups[i].systemtype, enabled = false, queueskip = 0, streamid = CallStreamID });
                        }
                    }
                }

                trans.Dispose();
                ConnectionMembers.Close();
                return talkgroups;
            }
        }
    }
}
