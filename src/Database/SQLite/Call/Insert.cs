using log4net;
using System.Reflection;

namespace Trunking_Recorder.Database.SQLite.Call
{
    /// <summary>
    /// Writes one call: a Calls row and a CallsPatches row for every target (SQL in Database.Calls). Throws on failure.
    /// </summary>
    class Insert
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public long Call(RecordingDatabase CallInfo)
        {
            return Sql.Write(new Connection().Connect(), log, "InsertCall", T => Calls.Insert(T.Connection, T, CallInfo));
        }
    }
}
