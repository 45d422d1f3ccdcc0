using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Call.Purge
{
    /// <summary>
    /// Writes the purge rules and their members in one transaction (SQL in Database.Rules); new IDs are put back
    /// into the list. Returns false on error.
    /// </summary>
    class Update
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        const bool DBTracing = false;
        const bool DBTracingTime = false;

        public bool Purges(List<CallPurgeSetting> CallPurges)
        {
            try
            {
                return Sql.Write(new Connection().Connect(), log, "Update CallPurges", T =>
                {
                    Rules.SavePurges(T.Connection, T, CallPurges);
                    return true;
                });
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
