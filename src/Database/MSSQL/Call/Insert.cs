using log4net;
using System.Reflection;

namespace Trunking_Recorder.Database.MSSQL.Call
{
    /// <summary>
    /// Writes one call: a Calls row and a CallsPatches row for every target (SQL in Database.Calls). Throws on failure.
    /// </summary>
    class Insert
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        const bool DBTracing = false;
        const bool DBTracingTime = false;

        public long Call(RecordingDatabase CallInfo)
        {
            return Sql.Write(new Connection().Connect(), log, "InsertCall", T => Calls.Insert(T.Connection, T, CallInfo));
        }
    }
}
