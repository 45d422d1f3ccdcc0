/*
 * Deletes stream settings rows, and the group rows tied to them, from SQL Server in one
 * transaction, so either every listed stream is removed or none is. The two DELETE commands are
 * prepared once by SetupDelete and share one connection under DBLock. Streams logs any error and
 * returns false rather than throwing.
 */
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Stream
{
    class Delete
    {
        readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        object DBLock = new object();

        SqlConnection Connection;
        SqlCommand Command;
        SqlCommand CommandMembers;

        private const bool DBTracing = false;
        private const bool DBTracingTime = false;

        public Delete()
        {
            Connection = new MSSQL.Connection().Connect();
            SetupDelete();
        }

        /// <summary>
        /// Prepares both statements on the same connection so they can join one transaction. A
        /// failure is rethrown carrying just the original message.
        /// </summary>
        public bool SetupDelete()
        {
            try
            {
                string sql = "DELETE FROM [StreamingSettings] WHERE ID = @ID;";

                Command = new SqlCommand(sql, Connection);

                string sqlm = "DELETE FROM [StreamingGroups] WHERE StreamID = @ID";

                CommandMembers = new SqlCommand(sqlm, Connection);
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Only each stream's ID is used. An empty list commits an empty transaction and returns
        /// true. An ID with no matching row deletes nothing and does not count as an error.
        /// </summary>
        public bool Streams(List<CallStreamSetting> CallStreams)
        {
            lock (DBLock)
            {
                // The connection is closed at the end of every call, so a later call on this
                // instance opens it again.
                if (Connection.State == System.Data.ConnectionState.Closed)
                {
                    Connection.Open();
                }
                SqlTransaction trans = Connection.BeginTransaction();

                try
                {
                    Command.Transaction = trans;

                    foreach (CallStreamSetting CallStream in CallStreams)
                    {
                        Command.Parameters.Clear();
                        Command.Parameters.AddWithValue("ID", CallStream.ID);
                        Command.ExecuteNonQuery();

                        //Clean up orphaned groups. 
                        CommandMembers.Parameters.Clear();
                        CommandMembers.Parameters.AddWithValue("ID", CallStream.ID);
                        // The group delete must join the same transaction as the settings delete.
                        // SqlClient rejects a command on a connection that has a pending
                        // transaction the command is not enlisted in.
                        CommandMembers.Transaction = trans;
                        CommandMembers.ExecuteNonQuery();
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Database error in Delete CallStream. '{0}'", ex.Message));

                    try
                    {
                        // Undoes every delete made so far in the list. A rollback failure is
                        // logged, and the connection is still closed.
                        trans.Rollback();
                    }
                    catch (Exception rollbackEx)
                    {
                        log.Error(string.Format("Database rollback error in  Delete CallStream. '{0}'", rollbackEx.Message));
                    }
                    finally
                    {
                        trans.Dispose();
                        Connection.Close();
                    }
                    return false;
                }
                trans.Dispose();
                Connection.Close();
                return true;
            }
        }
    }
}
