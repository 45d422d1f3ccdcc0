/*
 * Removes the given call upload rules, each with its talkgroup rows, through Rules.DeleteUploads
 * inside one Sql.Write transaction on a new SQLite connection.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Call.Upload
{
    /// <summary>
    /// Deletes call uploads and their talkgroups in one transaction. Returns false on error.
    /// </summary>
    class Delete
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Uploads(List<CallUploadSetting> CallUploads)
        {
            try
            {
                return Sql.Write(new Connection().Connect(), log, "Delete CallUploads", T =>
                {
                    Rules.DeleteUploads(T.Connection, T, CallUploads);
                    return true;
                });
            }
            catch (Exception)
            {
                // Any exception from connecting or from Sql.Write ends here, so callers only see
                // false.
                return false;
            }
        }
    }
}
