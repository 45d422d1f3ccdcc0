/*
 * Deletes orphaned groups on its own connection and closes it, then refreshes the shared talkgroup
 * list only when rows were removed.
 */
using log4net;
using System;
using System.Data.SQLite;
using System.Reflection;

namespace Trunking_Recorder.Database.SQLite.Group
{
    /// <summary>
    /// Removes groups that no call references and reloads Manager.AllTalkgroups when anything was removed. Throws on failure.
    /// </summary>
    class Delete
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public int Purge()
        {
            int Deleted;
            // A group is kept only when some CallsPatches row matches both its ID and its
            // SystemID; group 100 on system A is deleted even if system B has patches for target
            // 100.
            using (SQLiteConnection C = new Connection().Connect())
                Deleted = Sql.Execute(C, null, "DELETE FROM Groups WHERE NOT EXISTS (SELECT 1 FROM CallsPatches as CP WHERE CP.TargetID = Groups.ID AND CP.SystemID = Groups.SystemID)");
            log.Info(String.Format("Purging removed {0} group(s) that no longer have any calls", Deleted));
            if (Deleted > 0)
            {
                Manager.AllTalkgroups = new Select().Talkgroups();
            }
            return Deleted;
        }
    }
}
