using System;
using System.Linq;
using System.Data;
using System.Reflection;
using Microsoft.Data.SqlClient;
using log4net;

namespace Trunking_Recorder.Database.MSSQL.Group
{
    /// <summary>
    /// Removes talk groups with no entry in CallsPatches for the same ID and system, and reloads
    /// Manager.AllTalkgroups when anything was removed.
    /// </summary>
    class Delete
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private SqlConnection Connection;
        private SqlCommand Command;
        const Boolean DBTracing = false;
        const Boolean DBTracingTime = false;
        object DBLock = new object();

        public Delete()
        {
            Connection = new MSSQL.Connection().Connect();
            this.SetupPurge();
        }
        public Boolean SetupPurge()
        {
            try
            {
                // Membership is checked against CallsPatches rather than Calls, so a group kept
                // only by calls with no patch row there is deleted.
                string sql = "DELETE FROM Groups WHERE NOT EXISTS (SELECT 1 FROM CallsPatches as CP WHERE CP.TargetID = Groups.ID AND CP.SystemID = Groups.SystemID)";

                Command = new SqlCommand(sql, Connection);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public int Purge()
        {
            // The lock serialises purges through this instance's single command and connection.
            lock (DBLock)
            {
                int deleteResult;
                // The connection is closed at the end of each purge, so a later purge opens it again.
                if (Connection.State == ConnectionState.Closed)
                {
                    Connection.Open();
                }
                // Start a local transaction.
                SqlTransaction sqlTran = Connection.BeginTransaction();
                try
                {
                    Command.Transaction = sqlTran;
                    deleteResult = Command.ExecuteNonQuery();
                    log.Info(String.Format("Purging removed {0} group(s) that no longer have any calls", deleteResult));
                    sqlTran.Commit();
                    if (deleteResult > 0)
                    {
                        // The reload only happens after commit and only when rows were deleted.
                        // Insert changes the list under its lock, so an insert made meanwhile is not
                        // left in the replaced list.
                        lock (Insert.DBLock)
                        {
                            Manager.AllTalkgroups = new Group.Select().Talkgroups();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // When the reload fails after the commit, the rollback throws too; the original
                    // error is the one passed on.
                    try
                    {
                        sqlTran.Rollback();
                    }
                    catch (Exception rollback)
                    {
                        log.Error(String.Format("Database rollback error in PurgeGroups. '{0}'", rollback.Message));
                    }
                    throw new Exception(ex.Message);
                }
                finally
                {
                    sqlTran.Dispose();
                    Connection.Close();
                }
                return deleteResult;
            }
        }
    }
}
