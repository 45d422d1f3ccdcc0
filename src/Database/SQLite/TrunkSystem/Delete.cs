using log4net;
using System;
using System.Data.SQLite;
using System.Reflection;

namespace Trunking_Recorder.Database.SQLite.TrunkSystem
{
    /// <summary>
    /// Removes systems that no call references and reloads Manager.AllSystems when anything was removed. Throws on failure.
    /// </summary>
    class Delete
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public int Purge()
        {
            int Deleted;
            using (SQLiteConnection C = new Connection().Connect())
                Deleted = Sql.Execute(C, null, "DELETE FROM Systems WHERE NOT EXISTS (SELECT 1 FROM Calls as C WHERE C.SystemID = Systems.ID)");
            log.Info(String.Format("Purging removed {0} system(s) that no longer have any calls", Deleted));
            if (Deleted > 0)
            {
                Manager.AllSystems = new Select().Systems();
            }
            return Deleted;
        }
    }
}
