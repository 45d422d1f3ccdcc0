/*
 * Loads stream outputs and fills in each one's talkgroup list. Streams reads the settings rows in
 * ID order, then calls StreamMembers for each stream. StreamMembers reads that stream's stored
 * rows and passes them to Members.Merge together with the stream ID. Each read gives Sql.Select
 * its own connection factory and a new empty list as the default.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Stream
{
    /// <summary>
    /// Stream outputs and their talkgroups; see MSSQL.Stream.Select. On error logs and returns what was read.
    /// </summary>
    class Select
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public List<CallStreamSetting> Streams()
        {
            // Enabled comes from a 0 or 1 column and is converted to a bool. ToList runs
            // StreamMembers for each stream before this Select returns, so every setting comes
            // back with its StreamingGroups already filled in.
            return Sql.Select(() => new Connection().Connect(), log, "Select CallStreams", C => Sql.Read(C, null, "SELECT ID, Enabled, Description, OutputDeviceName, TalkgroupMode, CallDelayMin, MetaDataFile, MetaDataFormatCall, MetaDataFormatIdle, LockoutMin from StreamingSettings ORDER BY ID",
                R => new CallStreamSetting { ID = Convert.ToInt32(R["ID"]), Enabled = Convert.ToBoolean(R["Enabled"]), Description = R["Description"].ToString(), OutputDeviceName = R["OutputDeviceName"].ToString(),
                    TalkgroupMode = Convert.ToInt32(R["TalkgroupMode"]), CallDelayMin = Convert.ToInt32(R["CallDelayMin"]), MetaDataFile = R["MetaDataFile"].ToString(), MetaDataFormatCall = R["MetaDataFormatCall"].ToString(),
                    MetaDataFormatIdle = R["MetaDataFormatIdle"].ToString(), LockoutMin = Convert.ToInt32(R["LockoutMin"]) })
                .Select(S => { S.StreamingGroups = StreamMembers(S.ID); return S; }).ToList(), new List<CallStreamSetting>());
        }

        /// <summary>
        /// Stored members plus every other known talkgroup as a disabled copy.
        /// </summary>
        public List<DBTalkgroup> StreamMembers(int CallStreamID)
        {
            // Stored rows carry their own row id, enabled flag, queue skip and stream ID. The LEFT
            // JOIN keeps members that have no Groups row, with an empty label and tag. CAST sorts
            // IDs by number, so 9 comes before 10. Merge receives these rows together with the
            // stream ID and null.
            return Sql.Select(() => new Connection().Connect(), log, "Select CallStreamGroups", C => Members.Merge(Sql.Read(C, null, "SELECT SG.ID, SG.Enabled, SG.GroupID, G.Label, G.Tag, SG.SystemID, SG.QueueSkip, SG.StreamID from StreamingGroups as SG LEFT OUTER JOIN Groups as G on SG.GroupID = G.ID and SG.SystemID = G.SystemID WHERE SG.StreamID = @StreamID ORDER BY SG.SystemID, CAST(SG.GroupID AS FLOAT), G.Label",
                R => new DBTalkgroup { id = Convert.ToInt32(R["ID"]), enabled = Convert.ToBoolean(R["Enabled"]), targetid = R["GroupID"].ToString(), targetlabel = R["Label"].ToString(), targettag = R["Tag"].ToString(),
                    systemid = R["SystemID"].ToString(), queueskip = Convert.ToInt32(R["QueueSkip"]), streamid = Convert.ToInt32(R["StreamID"]) }, "StreamID", CallStreamID), CallStreamID, null), new List<DBTalkgroup>());
        }
    }
}
