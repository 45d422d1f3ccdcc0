using System;
using System.Collections.Generic;
using Trunking_Recorder.Database;


namespace Trunking_Recorder
{
    /// <summary>
    /// Keeps a process-wide cache of the favourite channel groups, reloaded from the database after
    /// every change.
    /// </summary>
    public static class Favorites
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public class Group
        {
            
            public int ID { get; set; }
            public string Label { get; set; }

            private List<Settings.DBTalkgroup> _GroupMembers = new List<Settings.DBTalkgroup>();
            public List<Settings.DBTalkgroup> GroupMembers
            {
                get { return _GroupMembers; }
                set { _GroupMembers = value; }
            }
        }

        private static List<Favorites.Group> FavGroups = new List<Favorites.Group>();

        /// <summary>
        /// Any database error is logged, leaves the cache empty, so the next read loads it again, and
        /// returns null. The cache is replaced even when the caller ignores the result.
        /// </summary>
        public static List<Favorites.Group> LoadFavoriteGroups()
        {
            FavGroups = new List<Favorites.Group>();
            try
            {
                List<Favorites.Group> Groups = Database.Manager.SelectFavGroups();
                foreach (var favgroup in Groups)
                {
                    favgroup.GroupMembers = Database.Manager.SelectFavGroupMembers(favgroup.ID);
                }
                FavGroups = Groups;
            } catch (Exception ex)
            {
                log.Error(string.Format("Error loading the favorite groups: {0}", ex.Message));
                return null;
            }

            return FavGroups;
        }

        public static List<Favorites.Group> FavoriteGroups()
        {
            // An empty list is taken as "not loaded", so with no saved groups every call queries
            // the database again.
            if (FavGroups.Count == 0)
            {
                LoadFavoriteGroups();
            }

            return FavGroups;
        }

        public static bool UpdateFavortieGroups(List<Favorites.Group> FavGroups)
        {
            try
            {
                Database.Manager.UpdateFavGroups(FavGroups);
                // The reload refreshes the static cache; null means it failed.
                if (LoadFavoriteGroups() == null)
                {
                    return false;
                }
            } catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A database error in the delete is not caught and reaches the caller; false is returned
        /// when the reload that follows fails.
        /// </summary>
        public static bool DeleteFavoriteGroups(List<Favorites.Group> FavGroups)
        {
            Database.Manager.DeleteFavGroups(FavGroups);
            return LoadFavoriteGroups() != null;
        }

        /// <summary>
        /// Always reads from the database, bypassing the cache.
        /// </summary>
        public static List<Settings.DBTalkgroup> FavoriteGroupMembers(int FavGroupID)
        {
            return Database.Manager.SelectFavGroupMembers(FavGroupID);
        }

    }
}
