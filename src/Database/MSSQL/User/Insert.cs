using System;
using System.Data;
using System.Reflection;
using Microsoft.Data.SqlClient;
using log4net;

namespace Trunking_Recorder.Database.MSSQL.User
{
    /// <summary>
    /// Static upsert of radio users: one connection and one prepared command are shared by all
    /// callers, guarded by DBLock.
    /// </summary>
    class Insert
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static SqlConnection Connection;
        private static SqlCommand Command;
        const Boolean DBTracing = false;
        const Boolean DBTracingTime = false;
        internal static object DBLock = new object();

        static Insert()
        {
            Setup();
        }

        public static Boolean Setup()
        {
            
            Connection = new MSSQL.Connection().Connect();
            
            try
            {
                // The updlock/serializable hints hold a range lock on the key between the UPDATE
                // and the INSERT, so two writers cannot both see zero rows and insert the same ID
                // and SystemID. The transaction keeps the lock until the INSERT; XACT_ABORT rolls
                // it back on any error.
                string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
UPDATE [Users] WITH (updlock, serializable)
SET    [Label] = @Label,
       [Tag] = @Tag
WHERE  [ID] = @ID
       AND [SystemID] = @SystemID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [Users]
                  ([ID],
                   [Label],
                   [Tag],
                   [SystemID])
      VALUES     (@ID,
                  @Label,
                  @Tag,
                  @SystemID);
  END 
COMMIT TRANSACTION;
";
                Command = new SqlCommand(sql, Connection);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Returns false without touching the database when sourceid is null or empty; otherwise
        /// writes the user and mirrors it into Manager.AllRadioUsers.
        /// </summary>
        public static Boolean User(Settings.DBUser RadioUser)
        {
            int UserRowID;

            lock (DBLock)
            {
                if (RadioUser.sourceid != null)
                {
                    if (RadioUser.sourceid.Length > 0)
                    {
                        try
                        {
                            // A server restart closes the shared connection; it is opened again here.
                            if (Connection.State == ConnectionState.Closed)
                            {
                                Connection.Open();
                            }
                            // The command is shared, so the previous call's parameters must be
                            // cleared before rebinding.
                            Command.Parameters.Clear();
                            Command.Parameters.AddWithValue("ID", RadioUser.sourceid);
                            Command.Parameters.AddWithValue("Label", RadioUser.sourcelabel is null ? (object)DBNull.Value : RadioUser.sourcelabel);
                            Command.Parameters.AddWithValue("Tag", RadioUser.sourcetag is null ? (object)DBNull.Value : RadioUser.sourcetag);
                            Command.Parameters.AddWithValue("SystemID", RadioUser.systemid is null ? (object)DBNull.Value : RadioUser.systemid);

                            Command.ExecuteNonQuery();

                            // The cache is keyed by sourceid and systemid together, matching the
                            // WHERE clause of the upsert.
                            UserRowID = Manager.AllRadioUsers.FindIndex((Settings.DBUser x) => x.sourceid == RadioUser.sourceid && x.systemid == RadioUser.systemid);
                            if (UserRowID != -1) {
                                Manager.AllRadioUsers[UserRowID].sourcelabel = RadioUser.sourcelabel;
                                Manager.AllRadioUsers[UserRowID].sourcetag = RadioUser.sourcetag;
                            }
                            else
                            {
                                // The caller's object itself is stored in the cache, so later
                                // changes the caller makes to it show up there too.
                                Manager.AllRadioUsers.Add(RadioUser);
                            }

                        }
                        catch (Exception e)
                        {
                            throw new Exception(e.Message);
                        }
                        return true;
                    }
                    return false;
                }
                return false;
            }
        }
    }
}
