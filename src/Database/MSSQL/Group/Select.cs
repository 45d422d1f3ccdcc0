/*
 * Loads every stored talkgroup with its system type from SQL Server. Talkgroups runs one prepared
 * join inside a read transaction under the instance lock, then closes the connection. On error it
 * logs and returns the rows read so far.
 */
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Group
{
  class Select
  {
    private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    readonly SqlConnection Connection;
    SqlCommand Command;
    const bool DBTracing = false;
    const bool DBTracingTime = false;
    private object SelectTalkgroupsLock = new object();

    public Select()
    {
      Connection = new Connection().Connect();
      SetupTalkgroups();
    }

    public bool SetupTalkgroups()
    {
      try
      {
        // The LEFT OUTER JOIN keeps talkgroups whose SystemID has no Systems row. Their Type is
        // DBNull and becomes an empty systemtype below.
        string sql = "SELECT G.ID, G.Label, G.Tag, G.SystemID, S.Type from Groups as G LEFT OUTER JOIN Systems as S on G.SystemID = S.ID ORDER BY G.SystemID, G.ID, G.Label";
        Command = new SqlCommand(sql, Connection);
      }
      catch (Exception err)
      {
        throw new Exception(err.Message);
      }

      return true;
    }

    public List<DBTalkgroup> Talkgroups()
    {
      lock (SelectTalkgroupsLock)
      {
        List<DBTalkgroup> DBTalkgroupList = new List<DBTalkgroup>();

        // The connection is closed after each call, success or failure, so it is opened again here
        // before the next BeginTransaction.
        if (Connection.State == ConnectionState.Closed)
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
            // Every column goes through ToString, so NULL values arrive as empty strings rather
            // than null.
            DBTalkgroup DBTalkgroup = new DBTalkgroup
            {
              targetid = DataReader["ID"].ToString(),
              targetlabel = DataReader["Label"].ToString(),
              targettag = DataReader["Tag"].ToString(),
              systemid = DataReader["SystemID"].ToString(),
              systemtype = DataReader["Type"].ToString()
            };

            DBTalkgroupList.Add(DBTalkgroup);
          }

          // Closed before Commit so the reader no longer holds the connection when the transaction
          // ends.
          DataReader.Dispose();
          Transaction.Commit();
        }
        catch (Exception err)
        {
          log.Error(string.Format("Database error in SelectTalkgroups. '{0}'", err.Message));
          try { Transaction.Rollback(); } catch (Exception e) { log.Error(string.Format("Database rollback error in SelectTalkgroups. '{0}'", e.Message)); }
          Transaction.Dispose();
          Connection.Close();
          // The caller cannot tell a failed read from a partial or empty table by the result
          // alone.
          return DBTalkgroupList;
        }

        Transaction.Dispose();
        Connection.Close();

        return DBTalkgroupList;
      }
    }

  }
}
