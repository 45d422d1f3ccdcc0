/*
 * Groups returns every favorite group ordered by label. GroupMembers returns the talkgroups stored
 * under one group ID, joined to the Groups table for label and tag. Both run a prepared query
 * inside a short read transaction under the instance lock. On any error they log it and return
 * whatever rows were read before the failure, so an empty list can mean either no rows or a failed
 * query.
 */
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Favorites;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Favorite
{
  /// <summary>
  /// Reads favorite groups and their members. The connection is closed at the end of every call, as
  /// in the Delete and Update classes, and opened again by the next call.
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
        string sql = "SELECT ID, Label from FavoriteGroups ORDER BY Label";
        Command = new SqlCommand(sql, Connection);

        // The LEFT OUTER JOIN keeps members whose GroupID and SystemID have no Groups row; their
        // Label and Tag come back as DBNull and become empty strings below. CAST(FG.GroupID AS
        // FLOAT) orders IDs numerically within a system, so 9 sorts before 10. A GroupID that
        // cannot be cast makes the query fail into the error path below.
        sql = "SELECT FG.GroupID, G.Label, G.Tag, FG.SystemID from FavoriteGroupsMembers as FG LEFT OUTER JOIN Groups as G on FG.GroupID = G.ID and FG.SystemID = G.SystemID WHERE FG.FavoriteGroupsID = @FavoriteGroupID ORDER BY FG.SystemID, CAST(FG.GroupID AS FLOAT), G.Label";
        CommandMembers = new SqlCommand(sql, Connection);
      }
      catch (Exception err)
      {
        throw new Exception(err.Message);
      }

      return true;
    }

    public List<Favorites.Group> Groups()
    {
      lock (DBLock)
      {
        List<Favorites.Group> FavGroups = new List<Favorites.Group>();

        if (Connection.State == System.Data.ConnectionState.Closed)
        {
          Connection.Open();
        }
        SqlTransaction Transaction = Connection.BeginTransaction();
        try
        {
          Command.Transaction = Transaction;
          SqlDataReader DataReader = Command.ExecuteReader();

          while (DataReader.Read())
          {
            // Convert.ToInt32 throws on a NULL ID, which ends the read through the catch below. A
            // NULL Label becomes an empty string.
            Favorites.Group FavGroup = new Favorites.Group
            {
              ID = Convert.ToInt32(DataReader["ID"]),
              Label = DataReader["Label"].ToString()
            };

            // Contains uses Favorites.Group's own equality, so a group is skipped only when it
            // compares equal to one already in the list.
            if (!FavGroups.Contains(FavGroup))
              FavGroups.Add(FavGroup);
          }

          // The reader is closed before Commit so it no longer holds the connection when the
          // transaction ends.
          DataReader.Dispose();
          Transaction.Commit();
        }
        catch (Exception err)
        {
          log.Error(string.Format("Database error in Select FavoriteGroups. '{0}'", err.Message));
          try { Transaction.Rollback(); } catch (Exception e) { log.Error(string.Format("Database rollback error in Select FavoriteGroups. '{0}'", e.Message)); }
          Transaction.Dispose();
          Connection.Close();
          return FavGroups;
        }

        Transaction.Dispose();
        Connection.Close();
        return FavGroups;
      }
    }

    public List<DBTalkgroup> GroupMembers(int FavGroupID)
    {
      lock (DBLock)
      {
        List<DBTalkgroup> DBTalkgroupList = new List<DBTalkgroup>();

        if (Connection.State == System.Data.ConnectionState.Closed)
        {
          Connection.Open();
        }
        SqlTransaction Transaction = Connection.BeginTransaction();
        try
        {
          // Cleared first, so a second call on the same instance does not add a second
          // FavoriteGroupID parameter.
          CommandMembers.Parameters.Clear();
          CommandMembers.Parameters.AddWithValue("FavoriteGroupID", FavGroupID);
          CommandMembers.Transaction = Transaction;
          SqlDataReader DataReader = CommandMembers.ExecuteReader();

          while (DataReader.Read())
          {
            string label = DataReader["Label"].ToString();
            string tag = DataReader["Tag"].ToString();
            string groupid = DataReader["GroupID"].ToString();
            string systemid = DataReader["SystemID"].ToString();            

            // Every member read back is marked enabled. Update compares a caller's list against
            // this one: it treats a stored member as present and removes it only when the caller's
            // copy is disabled.
            DBTalkgroup DBTalkgroup = new DBTalkgroup
            {
              targetid = groupid,
              targetlabel = label,
              targettag = tag,
              systemid = systemid,
              enabled = true
            };

            DBTalkgroupList.Add(DBTalkgroup);
          }

          DataReader.Dispose();
          Transaction.Commit();
        }
        catch (Exception err)
        {
          log.Error(string.Format("Database error in  Select FavoriteGroupsMembers. '{0}'", err.Message));
          try { Transaction.Rollback(); } catch (Exception e) { log.Error(string.Format("Database rollback error in Select FavoriteGroupsMembers. '{0}'", e.Message)); }
          Transaction.Dispose();
          Connection.Close();
          return DBTalkgroupList;
        }

        Transaction.Dispose();
        Connection.Close();

        return DBTalkgroupList ;
      }
    }
  }
  
}
