/*
 * Loads the full talkgroup list through Sql.Select, adding each group's system type from Systems.
 */
using log4net;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Group
{
    class Select
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public List<DBTalkgroup> Talkgroups()
        {
            // The LEFT JOIN keeps groups whose system row is missing, with an empty type. G.ID
            // sorts as text here, so within one system 10 comes before 9.
            return Sql.Select(() => new Connection().Connect(), log, "SelectTalkgroups", C => Sql.Read(C, null, "SELECT G.ID, G.Label, G.Tag, G.SystemID, S.Type from Groups as G LEFT OUTER JOIN Systems as S on G.SystemID = S.ID ORDER BY G.SystemID, G.ID, G.Label",
                R => new DBTalkgroup { targetid = R["ID"].ToString(), targetlabel = R["Label"].ToString(), targettag = R["Tag"].ToString(), systemid = R["SystemID"].ToString(), systemtype = R["Type"].ToString() }), new List<DBTalkgroup>());
        }
    }
}
