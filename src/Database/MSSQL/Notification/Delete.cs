/*
 * Deletes call notifications and their member rows from SQL Server. Notifications runs two
 * prepared deletes per notification inside one transaction on the instance's connection, under the
 * instance lock. The whole list is either removed or rolled back and reported as false.
 */
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Trunking_Recorder.Database.MSSQL.Notification
{
  class Delete
  {
    private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    readonly SqlConnection Connection;
    SqlCommand Command;
    SqlCommand CommandMembers;
    const bool DBTracing = false;
    const bool DBTracingTime = false;
    private object DBLock = new Object();

    public Delete()
    {
      Connection = new Connection().Connect();
      SetupDelete();
    }

    public bool SetupDelete()
    {
      try
      {
        string sql = "DELETE FROM [CallNotifications] WHERE ID = @ID;";
        Command = new SqlCommand(sql, Connection);

        // Unlike the favorite member delete, member rows are removed by ID alone, with no check
        // that the parent row is gone.
        sql = "DELETE FROM [CallNotificationsMembers] WHERE CallNotificationID = @ID";
        CommandMembers = new SqlCommand(sql, Connection);
      }
      catch (Exception err)
      {
        throw new Exception(err.Message);
      }

      return true;
    }

    public bool Notifications(List<Notifications.CallNotification> CallNotifications)
    {
      lock (DBLock)
      {
        // The connection is closed at the end of each call, so a later call opens it again.
        if (Connection.State == ConnectionState.Closed)
        {
          Connection.Open();
        }
        // One transaction covers the whole list. An empty list commits nothing and returns true.
        SqlTransaction Transaction = Connection.BeginTransaction();

        try
        {
          Command.Transaction = Transaction;

          foreach (Notifications.CallNotification Notification in CallNotifications)
          {
            Command.Parameters.Clear();
            Command.Parameters.AddWithValue("ID", Notification.ID);
            Command.ExecuteNonQuery();

            CommandMembers.Parameters.Clear();
            CommandMembers.Parameters.AddWithValue("ID", Notification.ID);
            // The parent row is deleted before its members. Since both run in this transaction,
            // neither delete stays if either fails.
            CommandMembers.Transaction = Transaction;
            CommandMembers.ExecuteNonQuery();
          }

          Transaction.Commit();
        }
        catch (Exception err)
        {
          log.Error(string.Format("Database error in Delete CallNotificationGroups. '{0}'", err.Message));
          try { Transaction.Rollback(); } catch (Exception e) { log.Error(string.Format("Database rollback error in  Delete CallNotificationGroups. '{0}'", e.Message)); }
          Transaction.Dispose();
          Connection.Close();
          return false;
        }

        Transaction.Dispose();
        Connection.Close();

        // True means each delete ran, not that any row matched.
        return true;
      }
    }

  }
}
