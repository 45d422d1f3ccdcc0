/*
 * Saves favorite groups and their members to SQL Server. Groups first reads the stored groups
 * through a separate Select. For each group it then upserts the group row on one connection and,
 * when the caller supplied members, applies member inserts and deletes on a second connection in a
 * per-group transaction. Group rows commit once at the end, while each group's member changes
 * commit as soon as that group is done. An error on a later group therefore rolls back the group
 * rows but not member changes already committed, and is logged and reported as false.
 */
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static Trunking_Recorder.Favorites;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Favorite
{
  class Update
  {
    private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    readonly SqlConnection Connection, ConnectionMembers;
    SqlCommand Command, CommandMembers, CommandMembersDelete;
    const bool DBTracing = false;
    const bool DBTracingTime = false;
    private object DBLock = new object();

    public Update()
    {
      Connection = new Connection().Connect();
      ConnectionMembers = new Connection().Connect();
      SetupUpdate();
    }

    public bool SetupUpdate()
    {
      try
      {
        // This is an upsert. The UPDATE under updlock and serializable changes the label of an
        // existing ID; if no row matched, the INSERT creates one and OUTPUT returns the new ID as
        // the scalar result. A NULL @ID matches no row, so it leads to an insert.
        string sql = @"
UPDATE [FavoriteGroups] WITH (updlock, serializable)
SET    [Label] = @Label
WHERE  [ID] = @ID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [FavoriteGroups]
                  ([Label])
      OUTPUT      inserted.ID
      VALUES     (@Label);
  END";

        Command = new SqlCommand(sql, Connection);

        // The UPDATE sets columns to the same values it matched on, so it changes no data. It only
        // decides through @@ROWCOUNT whether the member row already exists, and the INSERT runs
        // only when it does not.
        sql = @"
UPDATE [FavoriteGroupsMembers] WITH (updlock, serializable)
SET    [GroupID] = @GroupID,
       [SystemID] = @SystemID
WHERE  [FavoriteGroupsID] = @FavoriteGroupsID AND [GroupID] = @GroupID AND [SystemID] = @SystemID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [FavoriteGroupsMembers]
                  ([FavoriteGroupsID],
                   [GroupID],
                   [SystemID])
      VALUES     (@FavoriteGroupsID,
                  @GroupID,
                  @SystemID);
  END";
        CommandMembers = new SqlCommand(sql, ConnectionMembers);

        sql = "DELETE FROM [FavoriteGroupsMembers] WHERE FavoriteGroupsID = @FavoriteGroupsID and GroupID = @GroupID and SystemID = @SystemID";
        CommandMembersDelete = new SqlCommand(sql, ConnectionMembers);
      }
      catch (Exception err)
      {
        throw new Exception(err.Message);
      }

      return true;
    }

    public bool Groups(List<Favorites.Group> FavGroups)
    {
      lock (DBLock)
      {
        // The connections are closed at the end of every call, so a later call on this instance
        // opens them again.
        if (Connection.State == System.Data.ConnectionState.Closed)
        {
          Connection.Open();
        }
        if (ConnectionMembers.State == System.Data.ConnectionState.Closed)
        {
          ConnectionMembers.Open();
        }
        SqlTransaction Transaction = Connection.BeginTransaction();
        SqlTransaction MTransaction = null;

        try
        {
          // A separate Select reads the stored groups on its own connection, outside this
          // transaction, to decide per group whether to update or insert.
          List<Favorites.Group> groups = new Select().Groups();

          Command.Transaction = Transaction;

          foreach (Favorites.Group FGroup in FavGroups)
          {
            Command.Parameters.Clear();

            if (FGroup.ID > 0)
              Command.Parameters.AddWithValue("ID", FGroup.ID);
            else
              Command.Parameters.AddWithValue("ID", DBNull.Value);

            Command.Parameters.AddWithValue("Label", FGroup.Label ?? (object)DBNull.Value);

            // Example: a group with ID 0 is sent with a NULL ID, is not found in the stored list,
            // and takes the insert branch, which writes the new identity back into the caller's
            // object. A stored group whose label is unchanged sends nothing.
            Favorites.Group FGroupWithID = groups.FirstOrDefault(x => x.ID == FGroup.ID);

            if (FGroupWithID != null)
            {
              if (FGroupWithID.Label != FGroup.Label)
                Command.ExecuteScalar();
            }
            else
            {
              var newid = Command.ExecuteScalar();
              // ExecuteScalar returns null when only the UPDATE ran, so the ID is overwritten only
              // after an insert.
              if (newid != null)
                FGroup.ID = (int)newid;
            }

            // Members are read after the upsert, using the ID the group has at this point, so a
            // newly inserted group is looked up by its new ID.
            List<DBTalkgroup> DBTGrpMembers = new Select().GroupMembers(FGroup.ID);

            // A null member list leaves the stored members untouched. An empty list begins and
            // commits a member transaction but changes nothing, since only listed members are
            // compared.
            if (FGroup.GroupMembers != null)
            {
              MTransaction = ConnectionMembers.BeginTransaction();

              CommandMembers.Transaction = MTransaction;
              CommandMembersDelete.Transaction = MTransaction;

              foreach (DBTalkgroup FGroupMember in FGroup.GroupMembers)
              {
                // Members are matched by targetid and systemid. Example: with stored (101, 1) and
                // incoming (101, 1, disabled) and (202, 1, enabled), 101 is deleted and 202
                // inserted. A stored member that is still enabled, or an unstored one that is
                // disabled, is left alone.
                DBTalkgroup DBTGrpMember = DBTGrpMembers.FirstOrDefault(x => x.targetid == FGroupMember.targetid && x.systemid == FGroupMember.systemid);
                if (DBTGrpMember != null)
                {
                  if (!FGroupMember.enabled)
                  {
                    CommandMembersDelete.Parameters.Clear();
                    CommandMembersDelete.Parameters.AddWithValue("FavoriteGroupsID", FGroup.ID);
                    CommandMembersDelete.Parameters.AddWithValue("GroupID", FGroupMember.targetid ?? (object)DBNull.Value);
                    CommandMembersDelete.Parameters.AddWithValue("SystemID", FGroupMember.systemid ?? (object)DBNull.Value);
                    CommandMembersDelete.ExecuteNonQuery();
                  }
                }
                else
                  if (FGroupMember.enabled)
                  {
                    CommandMembers.Parameters.Clear();
                    CommandMembers.Parameters.AddWithValue("FavoriteGroupsID", FGroup.ID);
                    CommandMembers.Parameters.AddWithValue("GroupID", FGroupMember.targetid);
                    CommandMembers.Parameters.AddWithValue("SystemID", FGroupMember.systemid);
                    CommandMembers.ExecuteNonQuery();
                  }
              }
              MTransaction.Commit();
            }

          }

          Transaction.Commit();
        }
        catch (Exception err)
        {          
          log.Error(string.Format("Database error in Update FavoriteGroups. '{0}'", err.Message));
          try { Transaction.Rollback(); } catch (Exception e) { log.Error(string.Format("Database rollback error in Update FavoriteGroups. '{0}'", e.Message)); }
          Transaction.Dispose();
          // Disposing a member transaction that was not committed rolls it back.
          if (MTransaction != null)
          {
            MTransaction.Dispose();
          }
          Connection.Close();
          ConnectionMembers.Close();
          return false;
        }

        Transaction.Dispose();
        Connection.Close();
        ConnectionMembers.Close();

        return true;
      }
    }
  }
}
