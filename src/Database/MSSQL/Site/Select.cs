/*
 * Reads every row of Sites into a new list of Settings.DBSite, ordered by SystemID and then ID.
 * The constructor gets a connection and prepares one command, which every Sites call reuses. Each
 * call opens the connection when needed, runs the query in its own transaction and closes the
 * connection on both success and failure. Site.Delete builds a fresh instance after a purge and
 * assigns the result to Manager.AllSites, which Site.Insert then searches and updates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Microsoft.Data.SqlClient;
using log4net;

namespace Trunking_Recorder.Database.MSSQL.Site
{
    class Select
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private SqlConnection Connection;
        private SqlCommand Command;
        const Boolean DBTracing = false;
        const Boolean DBTracingTime = false;
        /// <summary>
        /// The lock belongs to this instance, so it only orders calls made on one Select object;
        /// callers such as Site.Delete create a new instance for each reload.
        /// </summary>
        private object SelectSitesLock = new object();

        public Select()
        {
            Connection = new MSSQL.Connection().Connect();
            this.SetupSites();
        }
        public Boolean SetupSites()
        {
            try
            {
                string sql = "SELECT ID, Label, SystemID from Sites ORDER BY SystemID, ID";

                Command = new SqlCommand(sql, Connection);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Closes the connection before returning; the next call opens it again. A database error
        /// reaches the caller.
        /// </summary>
        public List<Settings.DBSite> Sites() 
        {
            lock (SelectSitesLock)
            {
                List<Settings.DBSite> output = new List<Settings.DBSite>();

                if (Connection.State == ConnectionState.Closed)
                {
                    Connection.Open();
                }
                // Start a local transaction.
                SqlTransaction sqlTran = Connection.BeginTransaction();
                try
                {
                    Command.Transaction = sqlTran;

                    // Read the rows from the database.
                    SqlDataReader DBRow = Command.ExecuteReader();

                    while (DBRow.Read())
                    {
                        Settings.DBSite DBOutput = new Settings.DBSite();
                        // ToString turns a NULL column into an empty string, so no field of a
                        // returned site is null; a site stored with a NULL Label comes back with
                        // sitelabel "" rather than null.
                        DBOutput.siteid = DBRow["ID"].ToString();
                        DBOutput.sitelabel = DBRow["Label"].ToString();
                        DBOutput.systemid = DBRow["SystemID"].ToString();

                        output.Add(DBOutput);
                    }
                    // The reader has to be closed before Commit, because the transaction cannot be
                    // committed while a reader is still open on the connection.
                    DBRow.Dispose();
                    sqlTran.Commit();

                }
                catch (Exception e)
                {

                    log.Error(String.Format("Database error in SelectSites. '{0}'", e.Message));
                    try
                    {
                        sqlTran.Rollback();
                    }
                    catch (Exception rollback)
                    {
                        log.Error(String.Format("Database rollback error in SelectSites. '{0}'", rollback.Message));
                    }
                    sqlTran.Dispose();
                    Connection.Close();

                    // The bare throw keeps the original exception and its stack trace, where the
                    // Insert and Delete classes wrap the message in a new Exception.
                    throw;
                }
                sqlTran.Dispose();
                Connection.Close();

                return output;
            }
        }
    }
}
