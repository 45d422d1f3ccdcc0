using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.MSSQL.Call.Transcribe
{
    /// <summary>
    /// Writes the transcription settings and their talkgroups in one transaction (SQL in Database.Rules); new IDs
    /// are put back into the list. Returns false on error.
    /// </summary>
    class Update
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        const bool DBTracing = false;
        const bool DBTracingTime = false;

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
