using log4net;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Call.Purge
{
    /// <summary>
    /// Purge rules with their members (SQL in Database.Rules). On error logs and returns an empty list.
    /// </summary>
    class Select
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public List<CallPurgeSetting> Purges()
        {
            return Sql.Select(() => new Connection().Connect(), log, "Select CallPurges", C => Rules.Purges(C), new List<CallPurgeSetting>());
        }
    }
}
