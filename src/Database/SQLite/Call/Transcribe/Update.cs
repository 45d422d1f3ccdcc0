using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Call.Transcribe
{
    /// <summary>
    /// Writes transcription settings (new IDs put back) and their members in one transaction. Returns false on error.
    /// </summary>
    class Update
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Transcribes(List<CallTranscribeSetting> CallTranscribes)
        {
            try
            {
                return Sql.Write(new Connection().Connect(), log, "Update CallTranscribes", T =>
                {
                    Rules.SaveTranscribes(T.Connection, T, CallTranscribes);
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
