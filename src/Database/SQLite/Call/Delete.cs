using log4net;
using System.Collections.Generic;
using System.Reflection;

namespace Trunking_Recorder.Database.SQLite.Call
{
    /// <summary>
    /// The recording purge: stages old calls in PurgeCalls and deletes them, lists their audio files no other call uses, then clears the stage (SQL in Database.Calls). Throws on failure.
    /// </summary>
    class Delete
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public int Purge(string SystemID, string TargetID, int DaysToKeep)
        {
            return Sql.Write(new Connection().Connect(), log, "Purge Calls", T => Calls.Stage(T.Connection, T, SystemID, TargetID, DaysToKeep));
        }

        public List<string> PurgeFiles()
        {
            return Sql.Write(new Connection().Connect(), log, "Select PurgeCalls", T => Calls.Files(T.Connection, T));
        }

        public bool Clear()
        {
            return Sql.Write(new Connection().Connect(), log, "Clear PurgeCalls", T =>
            {
                Calls.Clear(T.Connection, T);
                return true;
            });
        }
    }
}
