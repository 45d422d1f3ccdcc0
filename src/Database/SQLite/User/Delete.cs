/*
 * Purges users that no call uses any more in one statement, logs how many went, and reloads the
 * cached user list only when at least one row was removed.
 */
using log4net;
using System;
using System.Data.SQLite;
using System.Reflection;

namespace Trunking_Recorder.Database.SQLite.User
{
    /// <summary>
    /// Removes users that no call references and reloads Manager.AllRadioUsers when anything was removed. Throws on failure.
    /// </summary>
    class Delete
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public int Purge()
        {
            int Deleted;
            using (SQLiteConnection C = new Connection().Connect())
                Deleted = Sql.Execute(C, null, "DELETE FROM Users WHERE NOT EXISTS (SELECT 1 FROM Calls as C WHERE (C.SourceID = Users.ID AND C.SystemID = Users.SystemID) OR (C.TargetID = Users.ID and C.GroupCall = 0 AND C.SystemID = Users.SystemID))");
            log.Info(String.Format("Purging removed {0} user(s) that no longer have any calls", Deleted));
            if (Deleted > 0)
            {
                Manager.AllRadioUsers = new Select().Users();
            }
            return Deleted;
        }
    }
}
