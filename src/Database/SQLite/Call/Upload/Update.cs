/*
 * Loops over the list inside the lambda given to Sql.Write, so each setting's row and its group
 * members go through the same transaction T, in list order.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Call.Upload
{
    /// <summary>
    /// Writes call uploads (new IDs put back) and their members in one transaction. Returns false on error.
    /// </summary>
    class Update
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Uploads(List<CallUploadSetting> UpdatedCallUploads)
        {
            try
            {
                return Sql.Write(new Connection().Connect(), log, "Update CallUploadGroups", T =>
                {
                    foreach (CallUploadSetting U in UpdatedCallUploads)
                    {
                        // Sql.Save takes the table, the current ID and column/value pairs, and its
                        // returned ID replaces U.ID, so a new setting has its key before its
                        // members are written.
                        U.ID = Sql.Save(T.Connection, T, "CallUploadSettings", U.ID, "Enabled", U.Enabled, "Description", U.Description, "Type", U.Type, "TalkgroupMode", U.TalkgroupMode, "CallDelayMin", U.CallDelayMin, "LockoutMin", U.LockoutMin, "AuthKey", U.AuthKey, "AuthID", U.AuthID, "SystemID", U.SystemID, "SiteID", U.SiteID, "ServerURL", U.ServerURL);
                        // Members are keyed by CallUploadID = U.ID and carry each member's enabled
                        // and queueskip flags as extra columns; this must follow the Save above.
                        Members.Save(T.Connection, T, "CallUploadGroups", "CallUploadID", U.ID, U.CallUploadGroups, M => new object[] { "Enabled", M.enabled, "QueueSkip", M.queueskip });
                    }
                    return true;
                });
            }
            catch (Exception)
            {
                // The caller gets false and the exception is not rethrown; IDs already written
                // back to earlier settings in the list stay on those objects.
                return false;
            }
        }
    }
}
