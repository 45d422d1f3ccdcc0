/*
 * Static helpers for setup and version checks, each running one query on a connection the caller
 * supplies. None of them opens or closes that connection, so it must already be open. Each begins
 * its own transaction on it, so no other transaction may be pending there. UpdateDBVersion calls
 * GetDBVersion first and uses the stored version to choose between adding and updating the
 * extended property. Results come from the first column of the first row; a missing row becomes 0,
 * false or an empty string, depending on the helper.
 */
using System;
using Microsoft.Data.SqlClient;
using System.Reflection;
using log4net;

namespace Trunking_Recorder.Database.MSSQL
{
    static class Utilities
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static int GetDBVersion(Microsoft.Data.SqlClient.SqlConnection DBCreateConnection)
        {
            int DBVersion = 0;

            using (SqlTransaction DBCreateTransaction = DBCreateConnection.BeginTransaction())
            {
                string DBCreateQuery = "select value from sys.extended_properties where name = 'Version';";
                using (SqlCommand DBCreateCommand = new SqlCommand(DBCreateQuery, DBCreateConnection, DBCreateTransaction))
                {
                    // ExecuteScalar returns null when no property named Version exists, and
                    // Convert.ToInt32(null) is 0, so a database without a stored version reads as
                    // version 0.
                    DBVersion = Convert.ToInt32(DBCreateCommand.ExecuteScalar());
                }
                DBCreateTransaction.Commit();
            }
            return DBVersion;

        }
        public static void UpdateDBVersion(int version, Microsoft.Data.SqlClient.SqlConnection DBCreateConnection)
        {
            string DBCreateQuery = "";
            // The 0 from GetDBVersion picks the procedure: with no property yet,
            // sp_addextendedproperty creates it; otherwise sp_updateextendedproperty changes it.
            // Example: a first call with version 3 adds Version = 3, and a later call with 4
            // updates it to 4.
            int DBCurrentVersion = GetDBVersion(DBCreateConnection);

            if (DBCurrentVersion == 0)
            {
                // The int is formatted straight into the statement text, so only digits and an
                // optional minus sign reach the SQL.
                DBCreateQuery = string.Format("EXEC sys.sp_addextendedproperty @name = N'Version', @value = {0};", version);
            }
            else
            {
                DBCreateQuery = string.Format("EXEC sys.sp_updateextendedproperty @name = N'Version', @value = {0};", version);
            }
            using (SqlTransaction DBCreateTransaction = DBCreateConnection.BeginTransaction())
            {
                using (SqlCommand DBCreateCommand = new SqlCommand(DBCreateQuery, DBCreateConnection, DBCreateTransaction))
                {
                    DBCreateCommand.CommandText = DBCreateQuery;
                    DBCreateCommand.ExecuteNonQuery();
                }
                // Without this Commit, the using block disposes the transaction and the property
                // change is rolled back.
                DBCreateTransaction.Commit();
            }
        }
        public static bool CheckIfColumnExists(string tableName, string columnName, Microsoft.Data.SqlClient.SqlConnection DBCreateConnection)
        {
            string DBCreateQuery = "SELECT COL_LENGTH(@tableName, @columnName)";
            bool DBCreateStatus;
            int DBCreateColumnLength;
            
            using (SqlTransaction DBCreateTransaction = DBCreateConnection.BeginTransaction())
            {
                DBCreateStatus = false;
                
                using (SqlCommand DBCreateCommand = new SqlCommand(DBCreateQuery, DBCreateConnection, DBCreateTransaction))
                {
                    try
                    {
                        DBCreateCommand.Parameters.AddWithValue("tableName", (tableName is null) ? (object)DBNull.Value : tableName);
                        DBCreateCommand.Parameters.AddWithValue("columnName", (columnName is null) ? (object)DBNull.Value : columnName);
                        // COL_LENGTH gives NULL for a missing table or column. ExecuteScalar
                        // returns that NULL as DBNull, Convert.ToInt32 throws on it, and the catch
                        // below turns it into false. An existing nvarchar(50) column gives 100, so
                        // the result is true.
                        DBCreateColumnLength = Convert.ToInt32(DBCreateCommand.ExecuteScalar());
                        if (DBCreateColumnLength > 0)
                        {
                            DBCreateStatus = true;
                        }
                        else
                        {
                            DBCreateStatus = false;
                        }
                        DBCreateTransaction.Commit();
                        
                    }
                    catch (Exception)
                    {
                        // Every error here, from a missing column to a lost connection, ends as
                        // false; only a failing Rollback escapes to the caller.
                        DBCreateTransaction.Rollback();
                        DBCreateStatus = false;
                    }
                }
                
            }

            return DBCreateStatus;

        }
        /// <summary>
        /// Returns true when sys.databases has a row with the given name; ExecuteScalar yields null
        /// when no row matches. A database error reaches the caller.
        /// </summary>
        public static bool DatabaseExists(string DBName, SqlConnection Connection)
        {
            bool DBExists = false;
            string DBCheckQuery = "SELECT database_id FROM sys.databases WHERE Name = @DBName";

            SqlCommand DBCheckCommand = new SqlCommand(DBCheckQuery, Connection);

            SqlTransaction DBCheckTransaction = Connection.BeginTransaction();

            try
            {
                DBCheckCommand.Transaction = DBCheckTransaction;
                DBCheckCommand.Parameters.AddWithValue("DBName", (DBName is null) ? (object)DBNull.Value : DBName);

                object DBCheckOutput = DBCheckCommand.ExecuteScalar();

                if (DBCheckOutput != null)
                {
                    DBExists = true;
                }
                DBCheckTransaction.Commit();
                
            }
            catch (Exception e)
            {
                log.Error(String.Format("Database error in DatabaseExists. '{0}'", e.Message));
                try
                {
                    DBCheckTransaction.Rollback();
                }
                catch (Exception rollback)
                {
                    log.Error(String.Format("Database rollback error in DatabaseExists. '{0}'", rollback.Message));
                }
                // The transaction is disposed on both paths, and the connection stays open for the
                // caller.
                DBCheckTransaction.Dispose();
                
                throw;
            }
            DBCheckTransaction.Dispose();
            return DBExists;
        }
        public static int GetSQLEdition(Microsoft.Data.SqlClient.SqlConnection DBCreateConnection)
        {
            int SQLEdition = 0;

            using (SqlTransaction DBCreateTransaction = DBCreateConnection.BeginTransaction())
            {
                string DBCreateQuery = "SELECT SERVERPROPERTY('EngineEdition');";
                using (SqlCommand DBCreateCommand = new SqlCommand(DBCreateQuery, DBCreateConnection, DBCreateTransaction))
                {
                    // The edition number is returned unchanged for the caller to interpret.
                    SQLEdition = Convert.ToInt32(DBCreateCommand.ExecuteScalar());
                }
                DBCreateTransaction.Commit();
            }
            return SQLEdition;
        }
        public static string GetSQLMachineName(Microsoft.Data.SqlClient.SqlConnection DBCreateConnection)
        {
            string SQLMachineName = "";

            using (SqlTransaction DBCreateTransaction = DBCreateConnection.BeginTransaction())
            {
                string DBCreateQuery = "SELECT SERVERPROPERTY('MachineName');";
                using (SqlCommand DBCreateCommand = new SqlCommand(DBCreateQuery, DBCreateConnection, DBCreateTransaction))
                {
                    // Convert.ToString gives an empty string for a null or DBNull result, so this
                    // method does not return null.
                    SQLMachineName = Convert.ToString(DBCreateCommand.ExecuteScalar());
                }
                DBCreateTransaction.Commit();
            }
            return SQLMachineName;
        }

        public static string GetSQLServiceAccount(Microsoft.Data.SqlClient.SqlConnection DBCreateConnection)
        {
            string SQLServiceAccount = "";

            using (SqlTransaction DBCreateTransaction = DBCreateConnection.BeginTransaction())
            {
                // The LIKE filter keeps the database engine's own row among the listed services.
                // When no row matches, ExecuteScalar yields null and the method returns an empty
                // string.
                string DBCreateQuery = "SELECT service_account FROM sys.dm_server_services where filename like '%sqlservr.exe%';";
                using (SqlCommand DBCreateCommand = new SqlCommand(DBCreateQuery, DBCreateConnection, DBCreateTransaction))
                {
                    SQLServiceAccount = Convert.ToString(DBCreateCommand.ExecuteScalar());
                }
                DBCreateTransaction.Commit();
            }
            return SQLServiceAccount;
        }
    }
}
