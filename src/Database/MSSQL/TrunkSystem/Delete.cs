using System;
using System.Linq;
using System.Data;
using System.Reflection;
using Microsoft.Data.SqlClient;
using log4net;

namespace Trunking_Recorder.Database.MSSQL.TrunkSystem
{
    /// <summary>
    /// Removes systems that no call references and reloads Manager.AllSystems when anything was
    /// removed.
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
                // A system survives if any call carries its ID, regardless of site or talk group.
                string sql = "DELETE FROM Systems WHERE NOT EXISTS (SELECT 1 FROM Calls as C WHERE C.SystemID = Systems.ID)";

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
            // The lock serialises purges through the one shared command and connection of this
            // instance.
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
                    log.Info(String.Format("Purging removed {0} system(s) that no longer have any calls", deleteResult));
                    sqlTran.Commit();
                    // The reload uses a fresh Select because Select closes its connection after
                    // each read.
                    if (deleteResult>0) 
                    {
                        // Insert changes the list under its lock, so an insert made meanwhile is not
                        // left in the replaced list.
                        lock (Insert.DBLock)
                        {
                            Manager.AllSystems = new MSSQL.TrunkSystem.Select().Systems();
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
                        log.Error(String.Format("Database rollback error in PurgeSystems. '{0}'", rollback.Message));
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
