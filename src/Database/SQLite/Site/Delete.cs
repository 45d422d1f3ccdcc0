using log4net;
using System;
using System.Data.SQLite;
using System.Reflection;

namespace Trunking_Recorder.Database.SQLite.Site
{
    /// <summary>
    /// Removes sites that no call references and reloads Manager.AllSites when anything was removed. Throws on failure.
    /// </summary>
    class Delete
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public int Purge()
        {
            int Deleted;
            using (SQLiteConnection C = new Connection().Connect())
                Deleted = Sql.Execute(C, null, "DELETE FROM Sites WHERE NOT EXISTS (Select 1 from Calls as C WHERE C.SiteID = Sites.ID AND C.SystemID = Sites.SystemID)");
            log.Info(String.Format("Purging removed {0} site(s) that no longer have any calls", Deleted));
            if (Deleted > 0)
            {
                Manager.AllSites = new Select().Sites();
            }
            return Deleted;
        }
    }
}
