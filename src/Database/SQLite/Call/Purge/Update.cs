using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Call.Purge
{
    /// <summary>
    /// Writes purge rules (new IDs put back) and their members in one transaction. Returns false on error.
    /// </summary>
    class Update
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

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
