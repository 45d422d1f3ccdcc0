/*
 * Removes favorite groups and their member rows from SQL Server. Groups runs two prepared deletes
 * per group inside one transaction on this instance's own connection. The whole list is either
 * removed or, on any error, rolled back and reported as false. The lock keeps concurrent callers
 * from sharing the command parameters and the transaction at the same time.
 */
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Trunking_Recorder.Database.MSSQL.Favorite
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
        // A group row is deleted only when both its ID and its Label match. A caller holding an
        // out-of-date label therefore leaves the row in place, and the next statement then leaves
        // its members in place too.
        string sql = "DELETE FROM [FavoriteGroups] WHERE ID = @ID and Label = @Label";
        Command = new SqlCommand(sql, Connection);

        sql = "DELETE FROM [FavoriteGroupsMembers] WHERE FavoriteGroupsID = @ID AND NOT EXISTS (SELECT 1 FROM [FavoriteGroups] WHERE ID = @ID)";
        CommandMembers = new SqlCommand(sql, Connection);
      }
      catch (Exception err)
      {
        // Only the message is carried over, so the original exception type and stack trace are not
        // kept.
        throw new Exception(err.Message);
      }

      return true;
    }

    public bool Groups(List<Favorites.Group> FavGroups)
    {
      lock (DBLock)
      {
        // The connection is closed at the end of every call, so a later call on this instance
        // opens it again.
        if (Connection.State == System.Data.ConnectionState.Closed)
        {
          Connection.Open();
        }
        // One transaction covers every group in the list. An empty list commits nothing and
        // returns true.
        SqlTransaction Transaction = Connection.BeginTransaction();

        try
        {
          Command.Transaction = Transaction;

          foreach (Favorites.Group FGroup in FavGroups)
          {
            Command.Parameters.Clear();
            Command.Parameters.AddWithValue("ID", FGroup.ID);
            Command.Parameters.AddWithValue("Label", FGroup.Label ?? (object)DBNull.Value);
            Command.ExecuteNonQuery();

            // Member rows are keyed only by the favorite group id and are removed only when the
            // group row is gone.
            CommandMembers.Parameters.Clear();
            CommandMembers.Parameters.AddWithValue("ID", FGroup.ID);
            CommandMembers.Transaction = Transaction;
            CommandMembers.ExecuteNonQuery();
          }

          // True means every delete ran, not that any row matched, because the affected-row counts
          // are not checked.
          Transaction.Commit();
        }
        catch (Exception err)
        {
          log.Error(string.Format("Database error in Delete FavoriteGroups. '{0}'", err.Message));
          try { Transaction.Rollback(); } catch (Exception e) { log.Error(string.Format("Database rollback error in  Delete FavoriteGroups. '{0}'", e.Message)); }
          Transaction.Dispose();
          Connection.Close();
          return false;
        }

        Transaction.Dispose();
        Connection.Close();

        return true;
      }
    }

  }
}
