/*
 * Reads every system through Sql.Select, with a new empty list passed as the default.
 */
using log4net;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.TrunkSystem
{
    /// <summary>
    /// Systems; see MSSQL.TrunkSystem.Select.
    /// </summary>
    class Select
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public List<DBSystem> Systems()
        {
            // Rows are sorted by Label, and SQLite puts NULL labels first. A NULL Label or Type
            // reads back as an empty string through ToString.
            return Sql.Select(() => new Connection().Connect(), log, "SelectSystems", C => Sql.Read(C, null, "SELECT ID, Label, Type from Systems ORDER BY Label",
                R => new DBSystem { systemid = R["ID"].ToString(), systemlabel = R["Label"].ToString(), systemtype = R["Type"].ToString() }), new List<DBSystem>());
        }
    }
}
