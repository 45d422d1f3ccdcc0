/*
 * Each favourite group is saved in turn inside the single Sql.Write lambda, with the group row
 * written before its member rows.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Trunking_Recorder.Database.SQLite.Favorite
{
    /// <summary>
    /// Writes favourite groups (new IDs put back) and their members in one transaction. Returns false on error.
    /// </summary>
    class Update
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Groups(List<Favorites.Group> FavGroups)
        {
            try
            {
                return Sql.Write(new Connection().Connect(), log, "Update FavoriteGroups", T =>
                {
                    foreach (Favorites.Group FGroup in FavGroups)
                    {
                        // Only the label is stored; the ID that Sql.Save returns is written back
                        // so the member rows below can reference it.
                        FGroup.ID = Sql.Save(T.Connection, T, "FavoriteGroups", FGroup.ID, "Label", FGroup.Label);
                        // The selector returns an empty array, so member rows get no columns
                        // beyond the FavoriteGroupsID link.
                        Members.Save(T.Connection, T, "FavoriteGroupsMembers", "FavoriteGroupsID", FGroup.ID, FGroup.GroupMembers, M => new object[0]);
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
