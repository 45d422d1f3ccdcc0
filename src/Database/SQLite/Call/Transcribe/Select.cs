/*
 * Reads transcription settings from SQLite, then attaches to each its member talkgroups, which
 * TranscribeMembers reads and Members.Merge pads.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Call.Transcribe
{
    /// <summary>
    /// Transcription settings and their talkgroups; see MSSQL.Call.Transcribe.Select.
    /// </summary>
    class Select
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public List<CallTranscribeSetting> Transcribes()
        {
            // ToList makes the member reads run inside this lambda. Each goes through its own
            // Sql.Select and connection with an empty list as fallback, so a failed member read
            // leaves that setting empty while the others keep theirs.
            return Sql.Select(() => new Connection().Connect(), log, "Select CallTranscribes", C => Sql.Read(C, null, "SELECT ID, Enabled, Type from CallTranscribe ORDER BY ID",
                R => new CallTranscribeSetting { ID = Convert.ToInt32(R["ID"]), Enabled = Convert.ToBoolean(R["Enabled"]), Type = Convert.ToInt32(R["Type"]) })
                .Select(S => { S.GroupMembers = TranscribeMembers(S.ID); return S; }).ToList(), new List<CallTranscribeSetting>());
        }

        /// <summary>
        /// Stored members plus every other known talkgroup as a disabled copy.
        /// </summary>
        public List<DBTalkgroup> TranscribeMembers(int CallTranscribeID)
        {
            // Unlike the member reads in Rules, this query reads no Tag and sets no streamid, and
            // Merge gets null rather than a system ID. CAST(GroupID AS FLOAT) sorts the IDs
            // numerically within each system.
            return Sql.Select(() => new Connection().Connect(), log, "Select CallTranscribeMembers", C => Members.Merge(Sql.Read(C, null, "SELECT CT.ID, CT.GroupID, G.Label, CT.SystemID, CT.Enabled, CT.QueueSkip from CallTranscribeMembers as CT LEFT OUTER JOIN Groups as G on CT.GroupID = G.ID and CT.SystemID = G.SystemID WHERE CT.CallTranscribeID = @CallTranscribeID ORDER BY CT.SystemID, CAST(CT.GroupID AS FLOAT), G.Label",
                R => new DBTalkgroup { id = Convert.ToInt32(R["ID"]), targetid = R["GroupID"].ToString(), targetlabel = R["Label"].ToString(), systemid = R["SystemID"].ToString(), enabled = Convert.ToBoolean(R["Enabled"]), queueskip = Convert.ToInt32(R["QueueSkip"]) }, "CallTranscribeID", CallTranscribeID), CallTranscribeID, null), new List<DBTalkgroup>());
        }
    }
}
