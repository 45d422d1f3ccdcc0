/*
 * Removes each listed favourite group and then its members. Every statement receives the
 * transaction object T that Sql.Write hands in, and any exception makes the method return false.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Trunking_Recorder.Database.SQLite.Favorite
{
    /// <summary>
    /// Deletes favourite groups (by ID and label) and the members of those deleted. Returns false on error.
    /// </summary>
    class Delete
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Groups(List<Favorites.Group> FavGroups)
        {
            try
            {
                return Sql.Write(new Connection().Connect(), log, "Delete FavoriteGroups", T =>
                {
                    foreach (Favorites.Group FGroup in FavGroups)
                    {
                        Sql.Execute(T.Connection, T, "DELETE FROM FavoriteGroups WHERE ID = @ID and Label = @Label", "ID", FGroup.ID, "Label", FGroup.Label);
                        // Members are removed only when no group with that ID is left. For
                        // example, an entry with ID 3 whose Label no longer matches the stored row
                        // deletes nothing, so group 3 and its members both stay.
                        Sql.Execute(T.Connection, T, "DELETE FROM FavoriteGroupsMembers WHERE FavoriteGroupsID = @ID AND NOT EXISTS (SELECT 1 FROM FavoriteGroups WHERE ID = @ID)", "ID", FGroup.ID);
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
