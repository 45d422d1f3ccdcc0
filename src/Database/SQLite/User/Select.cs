/*
 * Reads every radio user through Sql.Select, with a new empty list passed as the default.
 */
using log4net;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.User
{
    class Select
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public List<DBUser> Users()
        {
            // Rows are sorted by Label and then ID. In SQLite, users with a NULL Label sort first,
            // and they read back with an empty label.
            return Sql.Select(() => new Connection().Connect(), log, "SelectUsers", C => Sql.Read(C, null, "SELECT ID, Label, Tag, SystemID from Users ORDER BY Label, ID",
                R => new DBUser { sourceid = R["ID"].ToString(), sourcelabel = R["Label"].ToString(), sourcetag = R["Tag"].ToString(), systemid = R["SystemID"].ToString() }), new List<DBUser>());
        }
    }
}
