/*
 * Deletes each listed stream's settings row and then its talkgroups. Every statement receives the
 * transaction object from Sql.Write, and an exception anywhere makes the method return false.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Stream
{
    /// <summary>
    /// Deletes streams and their talkgroups in one transaction. Returns false on error.
    /// </summary>
    class Delete
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Streams(List<CallStreamSetting> CallStreams)
        {
            try
            {
                return Sql.Write(new Connection().Connect(), log, "Delete CallStreams", T =>
                {
                    foreach (CallStreamSetting S in CallStreams)
                    {
                        Sql.Execute(T.Connection, T, "DELETE FROM StreamingSettings WHERE ID = @ID", "ID", S.ID);
                        // Member rows are removed by StreamID alone, whether or not a settings row
                        // existed for that ID.
                        Sql.Execute(T.Connection, T, "DELETE FROM StreamingGroups WHERE StreamID = @ID", "ID", S.ID);
                    }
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
