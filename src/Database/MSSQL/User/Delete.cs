using System;
using System.Linq;
using System.Data;
using System.Reflection;
using Microsoft.Data.SqlClient;
using log4net;

namespace Trunking_Recorder.Database.MSSQL.User
{
    /// <summary>
    /// Removes radio users no longer referenced by any call and refreshes the in-memory user list
    /// when anything was removed.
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
                // A user is kept if it is the source of a call on its own system, or the target of
                // a non-group call on its own system.
                string sql = "DELETE FROM Users WHERE NOT EXISTS (SELECT 1 FROM Calls as C WHERE (C.SourceID = Users.ID AND C.SystemID = Users.SystemID) OR (C.TargetID = Users.ID and C.GroupCall = 0 AND C.SystemID = Users.SystemID))";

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
            // One shared command per instance, so the lock keeps two purges from rebinding its
            // transaction at the same time.
            lock (DBLock) {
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
                    log.Info(String.Format("Purging removed {0} user(s) that no longer have any calls", deleteResult));
                    sqlTran.Commit();
                    if (deleteResult > 0)
                    {
                        // The list is only reloaded when rows were actually deleted, so a purge
                        // that removes nothing keeps the current cache.
                        // Insert changes the list under its lock, so an insert made meanwhile is not
                        // left in the replaced list.
                        lock (Insert.DBLock)
                        {
                            Manager.AllRadioUsers = new User.Select().Users();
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
                        log.Error(String.Format("Database rollback error in PurgeUsers. '{0}'", rollback.Message));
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
