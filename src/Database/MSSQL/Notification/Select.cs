/*
 * Notifications returns every rule ordered by ID, mapping each column into a CallNotification.
 * NotificationMembers returns one rule's talkgroups, joined to Groups for their labels and stamped
 * with the rule's ID. Each call runs a prepared query in a read transaction under the instance
 * lock. On error the reader is closed, the transaction is rolled back, and the rows read so far
 * are returned.
 */
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using static Trunking_Recorder.Notifications;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Notification
{
  /// <summary>
  /// Reads notification rules and the talkgroups attached to each one. The connection is closed at
  /// the end of each call and opened again by the next.
  /// </summary>
  class Select
  {
    private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    readonly SqlConnection Connection;
    SqlCommand Command;
    SqlCommand CommandMembers;
    const bool DBTracing = false;
    const bool DBTracingTime = false;
    private object DBLock = new Object();

    public Select()
    {
      Connection = new Connection().Connect();
      SetupSelect();
    }

    public bool SetupSelect()
    {
      try
      {
        string sql = "SELECT [ID], [Enabled], [ToAddressName], [ToAddress], [ToAddressType], [HoldTime], [CallMinTime], [LastSentTime], [AttachCall], [IncludeLink] from CallNotifications ORDER BY ID";
        Command = new SqlCommand(sql, Connection);

        // The LEFT OUTER JOIN keeps members with no Groups row, whose label becomes an empty
        // string. CAST(CN.GroupID AS FLOAT) sorts IDs numerically within a system, so 9 comes
        // before 10. A GroupID that cannot be cast fails the query into the error path.
        sql = "SELECT CN.GroupID, G.Label, CN.SystemID from CallNotificationsMembers as CN LEFT OUTER JOIN Groups as G on CN.GroupID = G.ID and CN.SystemID = G.SystemID WHERE CN.CallNotificationID = @CallNotificationID ORDER BY CN.SystemID, CAST(CN.GroupID AS FLOAT), G.Label";
        CommandMembers = new SqlCommand(sql, Connection);
      }
      catch (Exception err)
      {
        throw new Exception(err.Message);
      }

      return true;
    }

    public List<CallNotification> Notifications()
    {
      lock (DBLock)
      {
        List<CallNotification> CallNotifications = new List<CallNotification>();

        if (Connection.State == ConnectionState.Closed)
        {
          Connection.Open();
        }
        SqlTransaction Transaction = Connection.BeginTransaction();
        // Declared outside the try so the catch can close a reader that is still open before
        // rolling back.
        SqlDataReader DataReader = null;
        try
        {
          Command.Transaction = Transaction;
          DataReader = Command.ExecuteReader();

          while (DataReader.Read())
          {
            CallNotification CallNotification = new CallNotification();
            // Convert.ToInt32 and Convert.ToBoolean throw on a NULL column, which ends the read
            // through the catch. The text columns turn NULL into empty strings.
            CallNotification.ID = Convert.ToInt32(DataReader["ID"]);
            CallNotification.Enabled = Convert.ToBoolean(DataReader["Enabled"]);
            CallNotification.ToAddressName = DataReader["ToAddressName"].ToString();
            CallNotification.ToAddress = DataReader["ToAddress"].ToString();
            CallNotification.ToAddressType = Convert.ToInt32(DataReader["ToAddressType"]);
            CallNotification.HoldTime = Convert.ToInt32(DataReader["HoldTime"]);
            CallNotification.CallMinTime = Convert.ToInt32(DataReader["CallMinTime"]);
            CallNotification.LastSentTime = Convert.ToInt32(DataReader["LastSentTime"]);
            CallNotification.AttachCall = Convert.ToBoolean(DataReader["AttachCall"]);
            CallNotification.IncludeLink = Convert.ToBoolean(DataReader["IncludeLink"]);

            // Contains relies on CallNotification's own equality, so a rule is dropped only when
            // it compares equal to one already added.
            if (!CallNotifications.Contains(CallNotification))
              CallNotifications.Add(CallNotification);
          }

          DataReader.Dispose();
          Transaction.Commit();
        }
        catch (Exception err)
        {
          log.Error(string.Format("Database error in Select CallNotificaitonGroups. '{0}'", err.Message));
          // The null check covers a failure that happens before ExecuteReader returned.
          DataReader?.Dispose();
          try { Transaction.Rollback(); } catch (Exception e) { log.Error(string.Format("Database rollback error in Select CallNotificaitonGroups. '{0}'", e.Message)); }
          Transaction.Dispose();
          Connection.Close();
          return CallNotifications;
        }

        Transaction.Dispose();
        Connection.Close();
        return CallNotifications;
      }
    }

    public List<DBTalkgroup> NotificationMembers(int CallNotificationID)
    {
      lock (DBLock)
      {
        List<DBTalkgroup> DBTalkgroupList = new List<DBTalkgroup>();

        if (Connection.State == ConnectionState.Closed)
        {
          Connection.Open();
        }
        SqlTransaction Transaction = Connection.BeginTransaction();
        SqlDataReader DataReader = null;
        try
        {
          // Cleared first so repeated calls on this instance do not add a second
          // CallNotificationID parameter.
          CommandMembers.Parameters.Clear();
          CommandMembers.Parameters.AddWithValue("CallNotificationID", CallNotificationID);
          CommandMembers.Transaction = Transaction;
          DataReader = CommandMembers.ExecuteReader();

          while (DataReader.Read())
          {
            string label = DataReader["Label"].ToString();
            string groupid = DataReader["GroupID"].ToString();
            string systemid = DataReader["SystemID"].ToString();

            // Each member is marked enabled and carries the rule's ID in id. Unlike the favorite
            // member query, no tag is read.
            DBTalkgroup DBTalkgroup = new DBTalkgroup
            {
              targetid = groupid,
              targetlabel = label,
              systemid = systemid,
              enabled = true,
              id = CallNotificationID
            };

            DBTalkgroupList.Add(DBTalkgroup);
          }

          DataReader.Dispose();
          Transaction.Commit();
        }
        catch (Exception err)
        {
          log.Error(string.Format("Database error in  Select CallNotificaitonGroupsMembers. '{0}'", err.Message));
          DataReader?.Dispose();
          try { Transaction.Rollback(); } catch (Exception e) { log.Error(string.Format("Database rollback error in Select CallNotificaitonGroupsMembers. '{0}'", e.Message)); }
          Transaction.Dispose();
          Connection.Close();
          // An empty list can mean either no members or a failed query.
          return DBTalkgroupList;
        }

        Transaction.Dispose();
        Connection.Close();

        return DBTalkgroupList;
      }
    }

  }  
}
