/*
 * Saves a list of call notification settings and their talkgroup memberships to SQL Server,
 * writing only what differs from the stored state. Notifications first reads the current rows
 * through Select. For each entry it runs the prepared upsert on Connection under one transaction,
 * then applies member inserts and deletes on ConnectionMembers under a separate transaction for
 * each entry. The three commands are built once by SetupUpdate, which the constructor calls, and
 * are reused with fresh parameters on every pass. Errors are logged and reported as false rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using static Trunking_Recorder.Notifications;
using static Trunking_Recorder.Settings;
using log4net;
using System.Reflection;

namespace Trunking_Recorder.Database.MSSQL.Notification
{
    /// <summary>
    /// Holds two connections so that member writes can run in their own transaction while the
    /// notification transaction on Connection is still open.
    /// </summary>
    class Update
    {
        readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Guards the shared connections and commands, since the commands are reused. Without it,
        /// two threads could overwrite each other's parameters or transactions on the same command.
        /// </summary>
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
            SetupUpdate();
        }

        /// <summary>
        /// Prepares the three statements. The notification statement updates by ID and, when no row
        /// matched, inserts a row and returns the new ID as a single value, so ExecuteScalar yields
        /// an ID only on insert. Any failure is rethrown carrying just the original message.
        /// </summary>
        public bool SetupUpdate()
        {
            try
            {
                // The updlock and serializable hints keep the matched key range locked until the
                // transaction ends, so another session cannot insert the same row between the
                // UPDATE and the INSERT. Example: an @ID of NULL matches no row, because ID = NULL
                // is never true, so @@ROWCOUNT is 0 and a new row is inserted.
                string sql = @"
UPDATE [CallNotifications] WITH (updlock, serializable)
SET    [Enabled] = @Enabled,
       [ToAddressName] = @ToAddressName,
       [ToAddress] = @ToAddress,
       [ToAddressType] = @ToAddressType,
       [HoldTime] = @HoldTime,
       [CallMinTime] = @CallMinTime,
       [LastSentTime] = @LastSentTime,
       [AttachCall] = @AttachCall,
       [IncludeLink] = @IncludeLink
WHERE  [ID] = @ID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [CallNotifications]
                  ([Enabled],
                   [ToAddressName],
                   [ToAddress],
                   [ToAddressType],
                   [HoldTime],
                   [CallMinTime],
                   [LastSentTime],
                   [AttachCall],
                   [IncludeLink])
      output      inserted.ID
      VALUES      (@Enabled,
                   @ToAddressName,
                   @ToAddress,
                   @ToAddressType,
                   @HoldTime,
                   @CallMinTime,
                   @LastSentTime,
                   @AttachCall,
                   @IncludeLink);
  END";

                Command = new SqlCommand(sql, Connection);

                // Membership upsert keyed on notification, group and system. The SET only rewrites
                // the key columns with their own values, so an existing row stays as it is and a
                // missing one is inserted.
                string sqlm = @"
UPDATE [CallNotificationsMembers] WITH (updlock, serializable)
SET    [GroupID] = @GroupID,
       [SystemID] = @SystemID
WHERE  [CallNotificationID] = @CallNotificationID AND [GroupID] = @GroupID AND [SystemID] = @SystemID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [CallNotificationsMembers]
                  ([CallNotificationID],
                   [GroupID],
                   [SystemID])
      VALUES     (@CallNotificationID,
                  @GroupID,
                  @SystemID);
  END";

                CommandMembers = new SqlCommand(sqlm, ConnectionMembers);

                // Removes one membership by the same three-part key.
                string sqlmd = "DELETE FROM [CallNotificationsMembers] WHERE CallNotificationID = @CallNotificationID and GroupID = @GroupID and SystemID = @SystemID";
                CommandMembersDelete = new SqlCommand(sqlmd, ConnectionMembers);
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns true when every entry and its members were written and the outer transaction
        /// committed, and false after logging any error. An empty list still opens and commits a
        /// transaction and returns true.
        /// </summary>
        public bool Notifications(List<CallNotification> CallNotifications)
        {
            lock (DBLock)
            {
                // Both connections are closed at the end of each call, so a later call opens them again.
                if (Connection.State == ConnectionState.Closed)
                {
                    Connection.Open();
                }
                if (ConnectionMembers.State == ConnectionState.Closed)
                {
                    ConnectionMembers.Open();
                }
                // Notification writes for the whole list share this transaction. Member writes run
                // on ConnectionMembers and commit once per entry, so they are not undone when this
                // transaction rolls back.
                SqlTransaction trans = Connection.BeginTransaction();

                try
                {
                    // Snapshot of the stored notifications, read before any write and used only to
                    // decide which entries changed.
                    List<CallNotification> CallNotificationsDBList = new Select().Notifications();

                    Command.Transaction = trans;

                    foreach (CallNotification CallNotification in CallNotifications)
                    {
                        Command.Parameters.Clear();

                        // An ID of 0 or less is sent as NULL, so the UPDATE matches nothing and
                        // the INSERT branch runs.
                        if (CallNotification.ID > 0) { Command.Parameters.AddWithValue("ID", CallNotification.ID); }
                        else { Command.Parameters.AddWithValue("ID", DBNull.Value); }
                        Command.Parameters.AddWithValue("Enabled", CallNotification.Enabled);
                        Command.Parameters.AddWithValue("ToAddressName", CallNotification.ToAddressName ?? (object)DBNull.Value);
                        Command.Parameters.AddWithValue("ToAddress", CallNotification.ToAddress ?? (object)DBNull.Value);
                        Command.Parameters.AddWithValue("ToAddressType", CallNotification.ToAddressType);
                        Command.Parameters.AddWithValue("HoldTime", CallNotification.HoldTime);
                        Command.Parameters.AddWithValue("CallMinTime", CallNotification.CallMinTime);
                        Command.Parameters.AddWithValue("LastSentTime", CallNotification.LastSentTime);
                        Command.Parameters.AddWithValue("AttachCall", CallNotification.AttachCall);
                        Command.Parameters.AddWithValue("IncludeLink", CallNotification.IncludeLink);

                        // Entries are matched to stored rows by ID; a new entry with ID 0 normally
                        // finds no stored row and goes to the insert branch.
                        CallNotification CallNotificationDB = CallNotificationsDBList.FirstOrDefault(x => x.ID == CallNotification.ID);

                        // An existing entry is written only when at least one compared field
                        // differs from the stored one; otherwise no statement runs for it.
                        if (CallNotificationDB != null)
                        {
                            if (CallNotificationDB.Enabled != CallNotification.Enabled ||
                                CallNotificationDB.ToAddressName != CallNotification.ToAddressName ||
                                CallNotificationDB.ToAddress != CallNotification.ToAddress ||
                                CallNotificationDB.ToAddressType != CallNotification.ToAddressType ||
                                CallNotificationDB.HoldTime != CallNotification.HoldTime ||
                                CallNotificationDB.CallMinTime != CallNotification.CallMinTime ||
                                CallNotificationDB.LastSentTime != CallNotification.LastSentTime ||
                                CallNotificationDB.AttachCall != CallNotification.AttachCall ||
                                CallNotificationDB.IncludeLink != CallNotification.IncludeLink)
                            {
                                // The UPDATE path returns no result set, so the scalar is
                                // discarded.
                                _ = Command.ExecuteScalar();
                            }
                        }
                        else
                        {
                            // The scalar holds the new ID when the INSERT branch ran and is null
                            // when the UPDATE matched a row. Example: an entry with ID 0 that is
                            // inserted as row 42 gets ID 42, which the member writes below then
                            // use.
                            object nID = Command.ExecuteScalar();
                            if (nID != null)
                            {
                                // Only an entry without an assigned ID takes the returned one.
                                if (CallNotification.ID <= 0)
                                {
                                    CallNotification.ID = (int)nID;
                                }
                            }
                        }

                        // Stored memberships for this entry, read after any insert so that the new
                        // ID is used.
                        List<DBTalkgroup> CallNotificationGroupsMembers = new Select().NotificationMembers(CallNotification.ID);

                        // A null member list leaves the stored memberships untouched.
                        if (CallNotification.GroupMembers != null)
                        {
                            SqlTransaction transm = ConnectionMembers.BeginTransaction();
                            CommandMembers.Transaction = transm;
                            CommandMembersDelete.Transaction = transm;
                            foreach (DBTalkgroup CallNotificationMember in CallNotification.GroupMembers)
                            {
                                // A member is matched to a stored one by both group ID and system
                                // ID.
                                DBTalkgroup groupDB = CallNotificationGroupsMembers.FirstOrDefault(x => x.targetid == CallNotificationMember.targetid && x.systemid == CallNotificationMember.systemid);
                                // Only two cases write anything. A stored member that is no longer
                                // enabled is deleted, and an unstored member that is now enabled
                                // is inserted. An enabled stored member and a disabled unstored
                                // one are both left alone.
                                if (groupDB != null)
                                {
                                    if (CallNotificationMember.enabled != true)
                                    {
                                        CommandMembersDelete.Parameters.Clear();
                                        CommandMembersDelete.Parameters.AddWithValue("CallNotificationID", CallNotification.ID);
                                        CommandMembersDelete.Parameters.AddWithValue("GroupID", CallNotificationMember.targetid ?? (object)DBNull.Value);
                                        CommandMembersDelete.Parameters.AddWithValue("SystemID", CallNotificationMember.systemid ?? (object)DBNull.Value);
                                        CommandMembersDelete.ExecuteNonQuery();
                                    }
                                }
                                else
                                {
                                    if (CallNotificationMember.enabled == true)
                                    {
                                        CommandMembers.Parameters.Clear();
                                        CommandMembers.Parameters.AddWithValue("CallNotificationID", CallNotification.ID);
                                        CommandMembers.Parameters.AddWithValue("GroupID", CallNotificationMember.targetid);
                                        CommandMembers.Parameters.AddWithValue("SystemID", CallNotificationMember.systemid);
                                        CommandMembers.ExecuteNonQuery();
                                    }
                                }
                            }
                            // Commits this entry's memberships before moving to the next entry;
                            // they stay committed even if a later entry fails.
                            transm.Commit();
                        }
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Logs the error and returns false instead of throwing, so callers must check
                    // the result.
                    log.Error(string.Format("Database error in Update CallNotificationGroups. '{0}'", ex.Message));

                    try
                    {
                        // Rollback can itself fail, for example on a broken connection, so its
                        // error is logged separately and the cleanup in finally still runs.
                        trans.Rollback();
                    }
                    catch (Exception rollbackEx)
                    {
                        log.Error(string.Format("Database rollback error in Update CallNotificationGroups. '{0}'", rollbackEx.Message));
                    }
                    finally
                    {
                        trans.Dispose();
                        Connection.Close();
                        ConnectionMembers.Close();
                    }
                    return false;
                }

                trans.Dispose();
                Connection.Close();
                ConnectionMembers.Close();
                return true;
            }
        }
    }
}
