/*
 * Same text update as the SQL Server one, but on a SQLite connection: Sql.Write passes its
 * transaction to Calls.UpdateText.
 */
using log4net;
using System.Reflection;

namespace Trunking_Recorder.Database.SQLite.Call
{
    /// <summary>
    /// Stores a call's transcription text. Throws on failure.
    /// </summary>
    class Update
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Text(RecordingDatabase CallInfo)
        {
            return Sql.Write(new Connection().Connect(), log, "Update CallText", T =>
            {
                Calls.UpdateText(T.Connection, T, CallInfo);
                // Reached only when UpdateText returns normally.
                return true;
            });
        }
    }
}
