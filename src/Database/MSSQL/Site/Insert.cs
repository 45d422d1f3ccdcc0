using System;
using System.Data;
using System.Reflection;
using Microsoft.Data.SqlClient;
using log4net;

namespace Trunking_Recorder.Database.MSSQL.Site
{
    /// <summary>
    /// Static upsert of sites keyed by site ID and system ID, with Manager.AllSites as a
    /// write-through cache.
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
                // The updlock/serializable hints keep the existence check and insert atomic, so
                // two writers cannot both insert the same ID and SystemID pair. The transaction
                // keeps the lock until the INSERT; XACT_ABORT rolls it back on any error.
                string sql = @"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
UPDATE [Sites] WITH (updlock, serializable)
SET    [Label] = @Label
WHERE  [ID] = @ID
       AND [SystemID] = @SystemID;

IF @@ROWCOUNT = 0
  BEGIN
      INSERT INTO [Sites]
                  ([ID],
                   [Label],
                   [SystemID])
      VALUES     (@ID,
                  @Label,
                  @SystemID);
  END
COMMIT TRANSACTION;";
                Command = new SqlCommand(sql, Connection);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Returns false when siteid is null or empty; returns true without a database write when
        /// the cached label already matches.
        /// </summary>
        public static Boolean Site(RecordingDatabase CallInfo)
        {
            int siteRowID;

            lock (DBLock)
            {
                if (CallInfo.TalkGroupInfo.siteid != null)
                {
                    if (CallInfo.TalkGroupInfo.siteid.Length > 0)
                    {

                        // Equals is called on each cached systemid; Manager.InsertCall turns a null
                        // systemid into "", so no cached site has a null one.
                        siteRowID = Manager.AllSites.FindIndex((Settings.DBSite x) => x.systemid.Equals(CallInfo.TalkGroupInfo.systemid) && x.siteid == CallInfo.TalkGroupInfo.siteid);
                        if (siteRowID != -1)
                        {
                            if (Manager.AllSites[siteRowID].sitelabel == CallInfo.TalkGroupInfo.sitelabel)
                            {
                                return true;
                            }
                        }

                        try
                        {
                            // A server restart closes the shared connection; it is opened again here.
                            if (Connection.State == ConnectionState.Closed)
                            {
                                Connection.Open();
                            }
                            Command.Parameters.Clear();
                            Command.Parameters.AddWithValue("ID", CallInfo.TalkGroupInfo.siteid);
                            Command.Parameters.AddWithValue("Label", CallInfo.TalkGroupInfo.sitelabel is null ? (object)DBNull.Value : CallInfo.TalkGroupInfo.sitelabel);
                            Command.Parameters.AddWithValue("SystemID", CallInfo.TalkGroupInfo.systemid is null ? (object)DBNull.Value : CallInfo.TalkGroupInfo.systemid);

                            Command.ExecuteNonQuery();

                            // The cache is updated only after the write succeeded, so a failed write
                            // is tried again with the next call.
                            if (siteRowID != -1)
                            {
                                Manager.AllSites[siteRowID].sitelabel = CallInfo.TalkGroupInfo.sitelabel;
                            }
                            else
                            {
                                Manager.AllSites.Add(new Settings.DBSite { systemid = CallInfo.TalkGroupInfo.systemid, sitelabel = CallInfo.TalkGroupInfo.sitelabel, siteid = CallInfo.TalkGroupInfo.siteid });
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
