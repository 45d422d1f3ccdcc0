/*
 * Loads the whole Systems table, sorted by Label, as a list of Settings.DBSystem. One command is
 * prepared when an instance is built and reused by every Systems call. Each call opens the
 * connection if needed, reads inside a transaction and closes the connection whether the read
 * succeeds or fails. TrunkSystem.Delete uses a fresh instance to rebuild Manager.AllSystems after
 * a purge that removed rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Microsoft.Data.SqlClient;
using log4net;

namespace Trunking_Recorder.Database.MSSQL.TrunkSystem
{
    class Select
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private SqlConnection Connection;
        private SqlCommand Command;
        const Boolean DBTracing = false;
        const Boolean DBTracingTime = false;
        /// <summary>
        /// The lock belongs to the instance, so it only keeps overlapping calls on the same object
        /// from sharing the command and connection at once.
        /// </summary>
        private object SelectSystemsLock = new object();

        public Select()
        {
            Connection = new MSSQL.Connection().Connect();
            this.SetupSystems();
        }
        public Boolean SetupSystems()
        {
            try
            {
                string sql = "SELECT ID, Label, Type from Systems ORDER BY Label";

                Command = new SqlCommand(sql, Connection);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Closes the connection when done; the next call opens it again. A database error reaches
        /// the caller.
        /// </summary>
        public List<Settings.DBSystem> Systems() 
        {
            lock (SelectSystemsLock)
            {
                List<Settings.DBSystem> output = new List<Settings.DBSystem>();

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
                        Settings.DBSystem DBOutput = new Settings.DBSystem();
                        // NULL columns read as empty strings through ToString. A system saved with
                        // a NULL Type therefore comes back with systemtype "", which
                        // TrunkSystem.Insert does not treat as equal to an incoming null type.
                        DBOutput.systemid = DBRow["ID"].ToString();
                        DBOutput.systemlabel = DBRow["Label"].ToString();
                        DBOutput.systemtype = DBRow["Type"].ToString();

                        output.Add(DBOutput);
                    }
                    // The reader is disposed first because Commit fails while a data reader is
                    // still open on the connection.
                    DBRow.Dispose();
                    sqlTran.Commit();

                }
                catch (Exception e)
                {

                    log.Error(String.Format("Database error in SelectSystems. '{0}'", e.Message));
                    try
                    {
                        sqlTran.Rollback();
                    }
                    catch (Exception rollback)
                    {
                        log.Error(String.Format("Database rollback error in SelectSystems. '{0}'", rollback.Message));
                    }
                    sqlTran.Dispose();
                    Connection.Close();

                    // Rethrown unchanged after the cleanup, so the caller sees the same exception
                    // type and stack trace.
                    throw;
                }
                sqlTran.Dispose();
                Connection.Close();

                return output;
            }
        }
    }
}
