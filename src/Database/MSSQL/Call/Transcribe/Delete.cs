/*
 * Deletes call transcribe settings in one transaction. For each entry it removes the
 * CallTranscribe row with that ID, then every CallTranscribeMembers row that points at the same
 * ID. The constructor takes a connection, and SetupDelete prepares both commands once. Transcribes
 * reuses those commands under a lock and binds only the ID for each entry. It opens the connection
 * for each call and closes it before returning true or false.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Call.Transcribe
{
    class Delete
    {
        Microsoft.Data.SqlClient.SqlConnection Connection;
        Microsoft.Data.SqlClient.SqlCommand Command;
        Microsoft.Data.SqlClient.SqlCommand CommandMembers;

        const bool DBTracing = false;
        const bool DBTracingTime = false;

        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Serializes Transcribes calls on one instance, because both commands share one connection
        /// and their parameters are cleared and refilled for each entry.
        /// </summary>
        private object DBLock = new object();

        public Delete()
        {
            this.Connection = new Connection().Connect();

            SetupDelete();
        }

        /// <summary>
        /// Binds both commands to the shared connection and leaves the ID to be set for each entry.
        /// Callers see any failure here as a plain Exception that carries only the original
        /// message.
        /// </summary>
        public bool SetupDelete()
        {
            try
            {
                // ID is the primary key of the row to delete

                string SQLDeleteCmd = @"DELETE FROM [CallTranscribe] WHERE ID = @ID;";
                this.Command = new Microsoft.Data.SqlClient.SqlCommand(SQLDeleteCmd, this.Connection);

                string SQLDeleteCmdMember = "DELETE FROM [CallTranscribeMembers] WHERE CallTranscribeID = @ID";

                CommandMembers = new Microsoft.Data.SqlClient.SqlCommand(SQLDeleteCmdMember, this.Connection);

                return true;
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public bool Transcribes(List<CallTranscribeSetting> CallTranscribes)
        {
            // We are using a transaction model because it will be faster unless
            // there is a list of 100,000+ groups in the future

            lock (DBLock)
            {
                // The connection is closed at the end of every call, so a later call on this
                // instance opens it again.
                if (this.Connection.State == System.Data.ConnectionState.Closed)
                {
                    this.Connection.Open();
                }
                // Open and BeginTransaction run before the try, so a failure here goes to the
                // caller instead of returning false.
                Microsoft.Data.SqlClient.SqlTransaction tran = this.Connection.BeginTransaction();
                try
                {
                    Command.Transaction = tran;


                    foreach (CallTranscribeSetting CallTranscribe in CallTranscribes)
                    {
                        Command.Parameters.Clear();
                        Command.Parameters.AddWithValue("ID", CallTranscribe.ID);
                        Command.ExecuteNonQuery();


                        CommandMembers.Parameters.Clear();
                        CommandMembers.Parameters.AddWithValue("ID", CallTranscribe.ID);
                        // Both commands must carry the pending transaction, because SqlClient
                        // refuses to execute a command whose connection has a pending local
                        // transaction that the command does not carry.
                        CommandMembers.Transaction = tran;
                        CommandMembers.ExecuteNonQuery();
                    }

                    // An empty list still opens the connection, begins a transaction and commits
                    // it, then returns true with nothing deleted.
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    log.Error(String.Format("Database error in Delete CallTranscribeGroups. '{0}'", ex.Message));

                    try
                    {
                        // The rollback undoes the deletes for every entry in this call, so a
                        // failure on one entry leaves all of them in place. A failed rollback is
                        // only logged.
                        tran.Rollback();
                    }
                    catch (Exception exRollback)
                    {
                        log.Error(String.Format("Database rollback error in  Delete CallTranscribeGroups. '{0}'", exRollback.Message)); ;
                    }
                    tran.Dispose();
                    this.Connection.Close();
                    return false;
                }

                tran.Dispose();
                // The connection is closed after each call. The next call opens it again before
                // BeginTransaction.
                this.Connection.Close();
                return true;
            }
        }
    }
}
