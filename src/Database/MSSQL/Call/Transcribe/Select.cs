/*
 * Reads call-transcription settings from SQL Server, each with its list of talkgroup members, and
 * pads every member list with all known talkgroups. Transcribes reads the CallTranscribe rows over
 * one connection and, while that reader is still open, calls TranscribeMembers for each row, which
 * queries CallTranscribeMembers over a second connection. Both methods take DBLock, and
 * Transcribes already holds it when it calls TranscribeMembers; this works because C# locks are
 * re-entrant on the same thread. The commands are built once in SetupSelect and reused on every
 * call. Each method opens its connection on entry and closes it before returning, on both the
 * success and the error path.
 */
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Call.Transcribe
{
    class Select
    {
        private Microsoft.Data.SqlClient.SqlConnection Connection;
        /// <summary>
        /// Kept separate from Connection so the members query can run while the settings reader on
        /// Connection is still open.
        /// </summary>
        private Microsoft.Data.SqlClient.SqlConnection ConnectionMembers;
        private Microsoft.Data.SqlClient.SqlCommand Command;
        private Microsoft.Data.SqlClient.SqlCommand CommandMembers;
        private const Boolean DBTracing = false;
        private const Boolean DBTracingTime = false;
        // log4net resource
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        // allows one thread to talk with teh database at a time or instead of  being random during multiple events
        private object DBLock = new object();

        public Select()
        {
            this.Connection = new Connection().Connect();
            // Only Transcribes uses this connection and opens it again, so a TranscribeMembers call
            // alone leaves no connection open.
            this.Connection.Close();
            this.ConnectionMembers = new Connection().Connect();
            // Must run after both connections are assigned, because each command is bound to its
            // connection when it is created.
            this.SetupSelect();
        }

        public Boolean SetupSelect()
        {
            try
            {
                string CommandText = "SELECT [ID], [Enabled], [Type] from CallTranscribe ORDER BY ID";
                Command = new Microsoft.Data.SqlClient.SqlCommand(CommandText, Connection);

                // The join matches on SystemID as well as GroupID, so a group ID that exists on
                // several systems takes the label of the right system. LEFT OUTER keeps members
                // that have no Groups row, and their Label comes back as DBNull. The CAST sorts
                // group IDs as numbers within a system, so "9" comes before "10".
                string CommandTextMembers = "SELECT CT.ID, CT.GroupID, G.Label, CT.SystemID, CT.Enabled, CT.QueueSkip from CallTranscribeMembers as CT LEFT OUTER JOIN Groups as G on CT.GroupID = G.ID and CT.SystemID = G.SystemID WHERE CT.CallTranscribeID = @CallTranscribeID ORDER BY CT.SystemID, CAST(CT.GroupID AS FLOAT), G.Label";
                this.CommandMembers = new Microsoft.Data.SqlClient.SqlCommand(CommandTextMembers, ConnectionMembers);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception that carries only the original
                // message, so the constructor fails with it.
                throw new Exception(ex.Message);
            }
        }

        // This is the main portion of the class
        public List<CallTranscribeSetting> Transcribes()
        {
            lock (DBLock)
            {
                List<CallTranscribeSetting> ReturnResults = new List<CallTranscribeSetting>();
                SqlTransaction transaction;

                // The connections are closed at the end of every call, so Transcribes opens this
                // one (TranscribeMembers opens its own).
                if (this.Connection.State == System.Data.ConnectionState.Closed)
                {
                    this.Connection.Open();
                }
                // The transaction belongs to Connection and has to be attached to Command before
                // ExecuteReader.
                transaction = this.Connection.BeginTransaction();

                try
                {
                    Command.Transaction = transaction;
                    SqlDataReader rdr = Command.ExecuteReader();

                    while (rdr.Read())
                    {
                        CallTranscribeSetting CallTranscribe = new CallTranscribeSetting();

                        CallTranscribe.ID = Convert.ToInt32(rdr["ID"]);
                        CallTranscribe.Enabled = Convert.ToBoolean(rdr["Enabled"]);
                        CallTranscribe.Type = Convert.ToInt32(rdr["Type"]);

                        // Runs while rdr is still open on Connection, since the members query uses
                        // ConnectionMembers. Each call closes ConnectionMembers again, and the
                        // next call reopens it.
                        List<DBTalkgroup> Groups = TranscribeMembers(CallTranscribe.ID);

                        List<DBTalkgroup> GroupsFinal = new List<DBTalkgroup>();

                        // Each member is copied field by field into a new DBTalkgroup before it is
                        // stored on the setting.
                        foreach (DBTalkgroup i in Groups)
                        {
                            GroupsFinal.Add(new DBTalkgroup()
                            { 
                                targetid = i.targetid,
                                targetlabel = i.targetlabel,
                                targettag = i.targettag,   
                                systemid = i.systemid,
                                enabled = i.enabled,
                                queueskip = i.queueskip,
                                streamid = i.streamid,
                                id = i.id
                            });
                        }
                        
                        CallTranscribe.GroupMembers = GroupsFinal;

                        ReturnResults.Add(CallTranscribe);
                    }

                    // The reader is disposed before Commit, because the connection cannot commit
                    // while a reader is still open on it.
                    rdr.Dispose();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // No exception leaves this method. The caller gets the settings read before
                    // the failure, so an error looks the same as a shorter list.
                    log.Error(string.Format("Database error in Select CallTranscribes. '{0}'", ex.Message));

                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception rollback)
                    {
                        log.Error(string.Format("Database rollback error in Select CallTranscribes. '{0}'", rollback.Message));
                    }

                    transaction.Dispose();
                    this.Connection.Close();
                    this.ConnectionMembers.Close();

                    return ReturnResults;
                }

                transaction.Dispose();
                this.Connection.Close();
                this.ConnectionMembers.Close();

                return ReturnResults;
            }
        }

        public List<DBTalkgroup> TranscribeMembers(int CallTranscribeID)
        {
            lock (DBLock)
            {
                List<DBTalkgroup> ReturnResults = new List<DBTalkgroup>();
                SqlTransaction transaction;

                // Closed at the end of every call, so Transcribes can call this once per setting.
                if (this.ConnectionMembers.State == System.Data.ConnectionState.Closed)
                {
                    this.ConnectionMembers.Open();
                }
                transaction = this.ConnectionMembers.BeginTransaction();
                
                try
                {
                    // The command is reused on every call, so the previous @CallTranscribeID value
                    // is removed first. Without this, a second parameter of the same name would be
                    // added.
                    CommandMembers.Parameters.Clear();
                    CommandMembers.Parameters.AddWithValue("CallTranscribeID", CallTranscribeID);
                    CommandMembers.Transaction = transaction;
                    SqlDataReader rdr = CommandMembers.ExecuteReader();

                    while (rdr.Read())
                    {
                        // DBNull.ToString() returns an empty string, so a member with no matching
                        // Groups row gets an empty label.
                        string label = rdr["Label"].ToString();
                        string id = rdr["GroupID"].ToString();
                        string systemid = rdr["SystemID"].ToString();
                        // Convert.ToInt32 and Convert.ToBoolean throw on DBNull, so a NULL in
                        // QueueSkip or Enabled ends the read and goes to the catch below.
                        int queueskip = Convert.ToInt32(rdr["QueueSkip"]);
                        bool enabled = Convert.ToBoolean(rdr["Enabled"]);
                        int dbid = Convert.ToInt32(rdr["ID"]);

                        DBTalkgroup DBEntryGroup = new DBTalkgroup();

                        DBEntryGroup.targetid = id;
                        DBEntryGroup.targetlabel = label;
                        DBEntryGroup.systemid = systemid;
                        DBEntryGroup.enabled = enabled;
                        DBEntryGroup.queueskip = queueskip;
                        DBEntryGroup.id = dbid;
                        
                        ReturnResults.Add(DBEntryGroup);
                    }

                    rdr.Dispose();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // This path returns before the padding step further down, so the list holds
                    // only the rows read before the failure.
                    log.Error(string.Format("Database error in  Select CallNotificaitonGroupsMembers. '{0}'", ex.Message));

                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception rollback)
                    {
                        log.Error(string.Format("Database rollback error in Select CallNotificaitonGroupsMembers. '{0}'", rollback.Message));
                    }

                    transaction.Dispose();
                    this.ConnectionMembers.Close();

                    return ReturnResults;
                }

                // check to see if talkgroup exists
                List<DBTalkgroup> Talkgroups = Manager.AllTalkgroups;

                // Every talkgroup in Manager.AllTalkgroups that has no member row with the same
                // targetid and systemid is appended as disabled, with queueskip 0 and streamid set
                // to the setting ID. For example, if the database has a row for group 100 on
                // system 1 and AllTalkgroups holds 100/1 and 200/1, the result is the database
                // entry for 100/1 followed by a disabled 200/1.
                for (int i = 0; i < Talkgroups.Count; i++)
                {
                    if (ReturnResults != null)
                    {
                        DBTalkgroup result = ReturnResults.Find(f => f.targetid == Talkgroups[i].targetid && f.systemid == Talkgroups[i].systemid);

                        if (result == null)
                        {
                            // A copy, so that no caller changes the shared Manager.AllTalkgroups objects
                            ReturnResults.Add(new DBTalkgroup { targetid = Talkgroups[i].targetid, targetlabel = Talkgroups[i].targetlabel, targettag = Talkgroups[i].targettag, systemid = Talkgroups[i].systemid, systemtype = Talkgroups[i].systemtype, enabled = false, queueskip = 0, streamid = CallTranscribeID });
                        }
                    }
                }

                // The transaction was already committed above. It stays undisposed until the
                // padding is finished.
                transaction.Dispose();
                this.ConnectionMembers.Close();
                return ReturnResults;
            }
        }
    }
}
