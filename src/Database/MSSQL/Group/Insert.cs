/*
 * Inserts or updates one talkgroup row per call and keeps the in-memory talkgroup list in Manager
 * in step. A static constructor builds one connection and one prepared upsert shared by every
 * caller. Group uses them under a static lock, writing the row first and touching the in-memory
 * list only after the write succeeds.
 */
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Reflection;
using System.Xml.Serialization;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Group
{
  class Insert
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    static SqlConnection Connection;
    static SqlCommand Command;
    const bool DBTracing = false;
    const bool DBTracingTime = false;
    /// <summary>
    /// Internal, so other code in the assembly can take the same lock.
    /// </summary>
    internal static Object DBLock = new Object();

    static Insert()
    {
      Setup();     
    }

    public static bool Setup()
    {
      // Calling Setup again replaces the shared connection and command.
      Connection = new Connection().Connect();
      try
      {
        // The updlock and serializable hints hold a range lock from the UPDATE to the INSERT, so
        // two writers cannot both see zero rows and insert the same ID and SystemID twice. The
        // transaction keeps the lock until the INSERT; XACT_ABORT rolls it back on any error.
        string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
UPDATE [Groups] WITH (updlock, serializable)
SET    [Label] = @Label,
       [Tag] = @Tag
WHERE  [ID] = @ID
       AND [SystemID] = @SystemID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [Groups]
                  ([ID],
                   [Label],
                   [Tag],
                   [SystemID])
      VALUES     (@ID,
                  @Label,
                  @Tag,
                  @SystemID);
  END
COMMIT TRANSACTION;";

        Command = new SqlCommand(sql, Connection);
      }
      catch (Exception err)
      {
        throw new Exception(err.Message);
      }

      return true;
    }

    public static bool Group(CallTarget GroupInfo, string SystemID, string SystemType)
    {       
      lock (DBLock)
      {
        // A null or empty targetid returns false without touching the database or the list.
        if (GroupInfo.targetid != null)
          if (GroupInfo.targetid.Length > 0)
          {
            try
            {
              // A server restart closes the shared connection; it is opened again here.
              if (Connection.State == ConnectionState.Closed)
              {
                Connection.Open();
              }
              Command.Parameters.Clear();
              Command.Parameters.AddWithValue("ID", GroupInfo.targetid ?? (object)DBNull.Value);
              Command.Parameters.AddWithValue("Label", GroupInfo.targetlabel ?? (object)DBNull.Value);
              Command.Parameters.AddWithValue("Tag", GroupInfo.targettag ?? (object)DBNull.Value);
              Command.Parameters.AddWithValue("SystemID", SystemID ?? (object)DBNull.Value);
              Command.ExecuteNonQuery();

              // The list is matched on the same key as the SQL row, targetid plus SystemID. Only
              // an unmatched pair adds an entry, and only a new entry records SystemType.
              int TalkgroupRowID = Manager.AllTalkgroups.FindIndex(x => x.targetid.Equals(GroupInfo.targetid) && x.systemid.Equals(SystemID));

              if (TalkgroupRowID != -1)
              {
                Manager.AllTalkgroups[TalkgroupRowID].targetlabel = GroupInfo.targetlabel;
                Manager.AllTalkgroups[TalkgroupRowID].targettag = GroupInfo.targettag;
              }
              else
              {
                DBTalkgroup NewTalkgroup = new DBTalkgroup();
                NewTalkgroup.targetid = GroupInfo.targetid;
                NewTalkgroup.targetlabel = GroupInfo.targetlabel;
                NewTalkgroup.targettag = GroupInfo.targettag;
                NewTalkgroup.systemid = SystemID;
                NewTalkgroup.systemtype = SystemType;
                Manager.AllTalkgroups.Add(NewTalkgroup);
              }
            }
            catch (Exception err)
            {
              // Errors are not logged here, unlike in the reading classes. The caller gets a new
              // exception carrying only the message, and the list is unchanged if the SQL write
              // failed.
              throw new Exception(err.Message);
            }

            return true;
          }
          else
            return false;
        else
          return false;
      }
    }

  }
}
