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
        /// Any database error is logged and leaves the cache empty or part-filled. The cache is
        /// replaced even when the caller ignores the result.
        /// </summary>
        public static List<Favorites.Group> LoadFavoriteGroups()
        {
            FavGroups = new List<Favorites.Group>();
            try
            {
                FavGroups = Database.Manager.SelectFavGroups();
                foreach (var favgroup in FavGroups)
                {
                    favgroup.GroupMembers = Database.Manager.SelectFavGroupMembers(favgroup.ID);
                }
            } catch (Exception ex)
            {
                log.Error(string.Format("Error loading the favorite groups: {0}", ex.Message));
            }

            return FavGroups;
        }

        public static List<Favorites.Group> FavoriteGroups()
        {
            // An empty list is taken as "not loaded", so with no saved groups every call queries
            // the database again.
            if (FavGroups.Count == 0)
            {
                FavGroups = LoadFavoriteGroups();
            }

            return FavGroups;
        }

        public static bool UpdateFavortieGroups(List<Favorites.Group> FavGroups)
        {
            try
            {
                Database.Manager.UpdateFavGroups(FavGroups);
                // The reload refreshes the static cache; its return value is not needed.
                LoadFavoriteGroups();
            } catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A database error here is not caught and reaches the caller; true is returned only when
        /// no exception occurs.
        /// </summary>
        public static bool DeleteFavoriteGroups(List<Favorites.Group> FavGroups)
        {
            Database.Manager.DeleteFavGroups(FavGroups);
            LoadFavoriteGroups();
            return true;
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
