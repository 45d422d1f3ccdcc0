/*
 * Reads favourite groups and, for one group, its talkgroups. Each read passes Sql.Select a
 * connection factory, a Sql.Read query and a new empty list as the default.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Favorite
{
    /// <summary>
    /// Favourite groups and their talkgroups; see MSSQL.Favorite.Select. On error logs and returns what was read.
    /// </summary>
    class Select
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public List<Favorites.Group> Groups()
        {
            // Rows are sorted by Label. A NULL Label reads back as an empty string, because
            // DBNull.ToString returns "".
            return Sql.Select(() => new Connection().Connect(), log, "Select FavoriteGroups", C => Sql.Read(C, null, "SELECT ID, Label from FavoriteGroups ORDER BY Label",
                R => new Favorites.Group { ID = Convert.ToInt32(R["ID"]), Label = R["Label"].ToString() }), new List<Favorites.Group>());
        }

        public List<DBTalkgroup> GroupMembers(int FavGroupID)
        {
            // The LEFT JOIN keeps members that have no Groups row, and gives them an empty label
            // and tag. CAST to FLOAT sorts IDs by number, so 9 comes before 10 where text order
            // would put 10 first. Every member is returned as enabled.
            return Sql.Select(() => new Connection().Connect(), log, "Select FavoriteGroupsMembers", C => Sql.Read(C, null, "SELECT FG.GroupID, G.Label, G.Tag, FG.SystemID from FavoriteGroupsMembers as FG LEFT OUTER JOIN Groups as G on FG.GroupID = G.ID and FG.SystemID = G.SystemID WHERE FG.FavoriteGroupsID = @FavoriteGroupID ORDER BY FG.SystemID, CAST(FG.GroupID AS FLOAT), G.Label",
                R => new DBTalkgroup { targetid = R["GroupID"].ToString(), targetlabel = R["Label"].ToString(), targettag = R["Tag"].ToString(), systemid = R["SystemID"].ToString(), enabled = true }, "FavoriteGroupID", FavGroupID), new List<DBTalkgroup>());
        }
    }
}
