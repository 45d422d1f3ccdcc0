/*
 * Fetches one filtered page of calls through Database.Calls.Select on a new SQLite connection,
 * inside a Sql.Write transaction even though it only reads.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Trunking_Recorder.Database.SQLite.Call
{
    /// <summary>
    /// A page of the call log (SQL in Database.Calls.Select). Throws on failure.
    /// </summary>
    class Select
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CallCollection Calls(List<string> Talkgroups, List<string> Sources, List<string> Systems, List<string> Sites, DateTime? From, DateTime? To, string Text, bool AndSearch, int Start, int Length)
        {
            // Database.Calls is qualified because, inside this class, the name Calls refers to the
            // Calls method.
            return Sql.Write(new Connection().Connect(), log, "Select Calls", T => Database.Calls.Select(T.Connection, T, Talkgroups, Sources, Systems, Sites, From, To, Text, AndSearch, Start, Length));
        }
    }
}
