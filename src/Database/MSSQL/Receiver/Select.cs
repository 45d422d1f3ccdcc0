/*
 * Reads the distinct receiver values stored in the Calls table and turns each into a DBReceiver
 * with an id and a display label. The constructor opens a connection and prepares the query once.
 * Receivers then reuses that command under a lock: it opens the connection if it is closed, reads
 * inside a transaction and closes the connection again. On a database error it logs, rolls back
 * and returns the rows read up to that point.
 */
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Receiver
{
    class Select
    {
        private SqlConnection Connection;
        private SqlCommand Command;

        readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Serializes Receivers calls, because they all share one connection and one command
        /// object.
        /// </summary>
        private object SelectReceiversLock = new object();
        private const bool DBTracing = false;
        private const bool DBTracingTime = false;

        public Select()
        {
            Connection = new Connection().Connect();
            SetupReceivers();
        }

        /// <summary>
        /// Only builds the command and does not run it; Receivers depends on it having run first,
        /// which the constructor ensures.
        /// </summary>
        public Boolean SetupReceivers()
        {
            try
            {
                string sql = "SELECT DISTINCT(Receiver) from Calls ORDER BY Receiver";

                Command = new SqlCommand(sql, Connection);
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public List<DBReceiver> Receivers()
        {
            lock (SelectReceiversLock)
            {
                var result = new List<DBReceiver>();
                if (Connection.State == ConnectionState.Closed)
                {
                    Connection.Open();
                }
                var DBTransaction = Connection.BeginTransaction();

                try
                {
                    // SqlClient refuses to execute a command on a connection with a pending local
                    // transaction unless the command is enlisted in it.
                    Command.Transaction = DBTransaction;

                    SqlDataReader reader = Command.ExecuteReader();

                    while (reader.Read())
                    {
                        DBReceiver dBReceiver = new DBReceiver();

                        dBReceiver.receiverid = reader["Receiver"].ToString();
                        dBReceiver.receiverlabel = reader["Receiver"].ToString();

                        // For example, "North-0" keeps "North-0" as its id but gets the label
                        // "North", while "North-01" stays unchanged.
                        if (dBReceiver.receiverlabel.EndsWith("-0"))
                        {
                            dBReceiver.receiverlabel = dBReceiver.receiverlabel.Substring(0, dBReceiver.receiverlabel.LastIndexOf("-0"));
                        }

                        result.Add(dBReceiver);
                    }

                    // The reader must be closed before Commit, which fails while a reader is still
                    // open on the connection.
                    reader.Dispose();
                    DBTransaction.Commit();

                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Database error in SelectReceivers. '{0}'", ex.Message));

                    try
                    {
                        DBTransaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.Error(string.Format("Database rollback error in SelectReceivers. '{0}'", ex2.Message));
                    }

                    // The error path cleans up the same way as the success path but returns the
                    // list built so far, which may be partial.
                    DBTransaction.Dispose();

                    Connection.Close();
                    return result;
                }

                DBTransaction.Dispose();
                // Closed after every call; the next call opens it again.
                Connection.Close();

                return result;
            }
        }
    }
}
