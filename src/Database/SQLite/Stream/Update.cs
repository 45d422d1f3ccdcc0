/*
 * Saves each streaming setting row followed by its StreamingGroups members, all inside the lambda
 * that Sql.Write runs with transaction T.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Stream
{
    /// <summary>
    /// Writes stream settings (new IDs put back) and their members in one transaction. Returns false on error.
    /// </summary>
    class Update
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Streams(List<CallStreamSetting> UpdatedCallStreams)
        {
            try
            {
                return Sql.Write(new Connection().Connect(), log, "Update CallStreamGroups", T =>
                {
                    foreach (CallStreamSetting S in UpdatedCallStreams)
                    {
                        // Sql.Save gets the table, the current ID and column/value pairs; the ID
                        // it returns replaces S.ID so the members below attach to it.
                        S.ID = Sql.Save(T.Connection, T, "StreamingSettings", S.ID, "Enabled", S.Enabled, "Description", S.Description, "OutputDeviceName", S.OutputDeviceName, "TalkgroupMode", S.TalkgroupMode, "CallDelayMin", S.CallDelayMin, "MetaDataFile", S.MetaDataFile, "MetaDataFormatCall", S.MetaDataFormatCall, "MetaDataFormatIdle", S.MetaDataFormatIdle, "LockoutMin", S.LockoutMin);
                        // Each member row is keyed by StreamID and also stores the member's
                        // enabled and queueskip flags.
                        Members.Save(T.Connection, T, "StreamingGroups", "StreamID", S.ID, S.StreamingGroups, M => new object[] { "Enabled", M.enabled, "QueueSkip", M.queueskip });
                    }
                    return true;
                });
            }
            catch (Exception)
            {
                // False comes back to the caller without the exception; settings earlier in the
                // list keep any IDs assigned before the failure.
                return false;
            }
        }
    }
}
