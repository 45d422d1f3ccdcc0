/*
 * Returns every stored radio user, sorted by Label and then ID, as Settings.DBUser objects. The
 * constructor gets a connection and prepares the query once. Each Users call opens the connection
 * when it is closed, reads all rows inside a transaction and closes the connection again.
 * User.Delete calls this on a new instance after a purge and puts the result in
 * Manager.AllRadioUsers while holding User.Insert.DBLock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Microsoft.Data.SqlClient;
using log4net;

namespace Trunking_Recorder.Database.MSSQL.User
{
    class Select
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private SqlConnection Connection;
        private SqlCommand Command;
        const Boolean DBTracing = false;
        const Boolean DBTracingTime = false;
        /// <summary>
        /// Only serializes Users calls made on this instance; each new Select has its own lock,
        /// connection and command.
        /// </summary>
        private object SelectUsersLock = new object();

        public Select()
        {
            Connection = new MSSQL.Connection().Connect();
            this.SetupUsers();
        }
        public Boolean SetupUsers()
        {
            try
            {
                string sql = "SELECT ID, Label, Tag, SystemID from Users ORDER BY Label, ID";

                Command = new SqlCommand(sql, Connection);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Always closes the connection before returning; the next call opens it again. A database
        /// error reaches the caller.
        /// </summary>
        public List<Settings.DBUser> Users() 
        {
            lock (SelectUsersLock)
            {
                List<Settings.DBUser> output = new List<Settings.DBUser>();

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
                        Settings.DBUser DBOutput = new Settings.DBUser();
                        // A NULL column becomes an empty string. User.Insert matches cached users
                        // with == on sourceid and systemid, so a reloaded user with SystemID ""
                        // only matches an incoming user whose systemid is also "", not null.
                        DBOutput.sourceid = DBRow["ID"].ToString();
                        DBOutput.sourcelabel = DBRow["Label"].ToString();
                        DBOutput.sourcetag = DBRow["Tag"].ToString();
                        DBOutput.systemid = DBRow["SystemID"].ToString();

                        output.Add(DBOutput);
                    }
                    // Closed before Commit, because the transaction cannot be committed while the
                    // reader still holds the connection.
                    DBRow.Dispose();
                    sqlTran.Commit();

                }
                catch (Exception e)
                {

                    log.Error(String.Format("Database error in SelectUsers. '{0}'", e.Message));
                    try
                    {
                        // A failed rollback is only logged, so the first error is the one rethrown
                        // below.
                        sqlTran.Rollback();
                    }
                    catch (Exception rollback)
                    {
                        log.Error(String.Format("Database rollback error in SelectUsers. '{0}'", rollback.Message));
                    }
                    sqlTran.Dispose();
                    Connection.Close();

                    throw;
                }
                sqlTran.Dispose();
                Connection.Close();

                return output;
            }
        }
    }
}
