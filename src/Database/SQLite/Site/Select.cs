/*
 * Reads every site through Sql.Select, with a new empty list passed as the default.
 */
using log4net;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Site
{
    class Select
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public List<DBSite> Sites()
        {
            // Rows are sorted by system and then by site ID as text. A NULL Label reads back as an
            // empty string.
            return Sql.Select(() => new Connection().Connect(), log, "SelectSites", C => Sql.Read(C, null, "SELECT ID, Label, SystemID from Sites ORDER BY SystemID, ID",
                R => new DBSite { siteid = R["ID"].ToString(), sitelabel = R["Label"].ToString(), systemid = R["SystemID"].ToString() }), new List<DBSite>());
        }
    }
}
