using log4net;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Call.Purge
{
    /// <summary>
    /// Reads the purge rules with their members (SQL in Database.Rules). On error logs and returns an empty list.
    /// </summary>
    class Select
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        const bool DBTracing = false;
        const bool DBTracingTime = false;

        public List<CallPurgeSetting> Purges()
        {
            return Sql.Select(() => new Connection().Connect(), log, "Select CallPurges", C => Rules.Purges(C), new List<CallPurgeSetting>());
        }
    }
}
