/*
 * Writes a trunk system's label and type to the Systems table and keeps Manager.AllSystems in step
 * with it. The static constructor runs Setup once, before first use, and creates the one
 * connection and upsert command that all callers share. TrunkSystem first looks up the ID in the
 * cached list and returns without a database round trip when nothing would change. Otherwise it
 * fills the parameters, runs the upsert and then patches or extends the cache. DBLock covers all
 * of this, and TrunkSystem.Delete takes the same lock while it replaces the whole list.
 */
using System;
using System.Data;
using System.Reflection;
using Microsoft.Data.SqlClient;
using log4net;

namespace Trunking_Recorder.Database.MSSQL.TrunkSystem
{
    /// <summary>
    /// Static upsert of trunk systems with a write-through cache in Manager.AllSystems; the
    /// database is only hit when the cached entry is new or differs.
    /// </summary>
    class Insert
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static SqlConnection Connection;
        private static SqlCommand Command;
        const Boolean DBTracing = false;
        const Boolean DBTracingTime = false;
        /// <summary>
        /// Guards the shared Command, whose parameters are cleared and refilled on each call, and
        /// the cached Manager.AllSystems list.
        /// </summary>
        internal static object DBLock = new object();

        static Insert()
        {
            Setup();
        }

        public static Boolean Setup()
        {

            Connection = new MSSQL.Connection().Connect();

            try
            {
                // Systems are keyed by ID alone, unlike users and sites which also key on
                // SystemID. The transaction keeps the updlock/serializable lock until the INSERT;
                // XACT_ABORT rolls it back on any error.
                string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
UPDATE [Systems] WITH (updlock, serializable)
SET    [Label] = @Label,
       [Type] = @Type
WHERE  [ID] = @ID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [Systems]
                  ([ID],
                   [Label],
                   [Type])
      VALUES     (@ID,
                  @Label,
                  @Type);
  END
COMMIT TRANSACTION;";
                Command = new SqlCommand(sql, Connection);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public static Boolean TrunkSystem(RecordingDatabase CallInfo)
        {
            int sysRowID;
            lock (DBLock)
            {
                if (CallInfo.TalkGroupInfo.systemid != null)
                {
                    if (CallInfo.TalkGroupInfo.systemid.Length > 0)
                    {
                        // No cached systemid is null: entries added below are only added after the
                        // null check, and Select turns a NULL ID into an empty string.
                        sysRowID = Manager.AllSystems.FindIndex((Settings.DBSystem x) => x.systemid.Equals(CallInfo.TalkGroupInfo.systemid));
                        if (sysRowID != -1)
                        {
                            if ((Manager.AllSystems[sysRowID].systemlabel == CallInfo.TalkGroupInfo.systemlabel) && (Manager.AllSystems[sysRowID].systemtype == CallInfo.TalkGroupInfo.systemtype))
                            {
                                return true;
                            }
                            else if (CallInfo.TalkGroupInfo.systemlabel == null && CallInfo.TalkGroupInfo.systemtype == null)
                            {
                                return true;
                            }
                        }

                        try
                        {
                            // A server restart closes the shared connection; it is opened again here.
                            if (Connection.State == ConnectionState.Closed)
                            {
                                Connection.Open();
                            }
                            Command.Parameters.Clear();
                            Command.Parameters.AddWithValue("ID", CallInfo.TalkGroupInfo.systemid);
                            Command.Parameters.AddWithValue("Label", CallInfo.TalkGroupInfo.systemlabel is null ? (object)DBNull.Value : CallInfo.TalkGroupInfo.systemlabel);
                            Command.Parameters.AddWithValue("Type", CallInfo.TalkGroupInfo.systemtype is null ? (object)DBNull.Value : CallInfo.TalkGroupInfo.systemtype);

                            Command.ExecuteNonQuery();

                            // The cache is updated only after the write succeeded, so a failed write
                            // is tried again with the next call.
                            if (sysRowID != -1)
                            {
                                Manager.AllSystems[sysRowID].systemlabel = CallInfo.TalkGroupInfo.systemlabel;
                                Manager.AllSystems[sysRowID].systemtype = CallInfo.TalkGroupInfo.systemtype;
                            }
                            else
                            {
                                Manager.AllSystems.Add(new Settings.DBSystem { systemid = CallInfo.TalkGroupInfo.systemid, systemlabel = CallInfo.TalkGroupInfo.systemlabel, systemtype = CallInfo.TalkGroupInfo.systemtype });
                            }

                        }
                        catch (Exception e)
                        {
                            // The rethrow keeps only the message; the original exception type and
                            // stack trace are not passed on. The lock is released as the exception
                            // leaves.
                            throw new Exception(e.Message);
                        }
                        return true;
                    }
                    // False is returned only for a null or empty systemid, and then the database
                    // and the cache are not touched; every other path that completes returns true,
                    // whether it wrote or matched the cache.
                    return false;
                }
                return false;
            }
        }
    }
}
