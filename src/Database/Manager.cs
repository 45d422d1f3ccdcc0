/*
 * Sends every database operation to the SQLite or SQL Server class chosen by
 * Settings.DatabaseEngine. It also keeps in-memory caches of systems, sites, talkgroups and radio
 * users, and a list of calls inserted in the last hour. Connect must run first: it creates or
 * upgrades the schema and fills the caches that KeepStoredLabels reads during InsertCall. Write
 * methods turn an engine class's false into an exception through Check, while read methods return
 * whatever the class returns. RecentCalls is shared between threads and is touched only under its
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Data.SQLite;
using static Trunking_Recorder.Settings;
using static Trunking_Recorder.Notifications;

namespace Trunking_Recorder.Database
{
    /// <summary>
    /// The database of the chosen engine (Settings.DatabaseEngine): 0 SQLite (Database.SQLite), 1 SQL Server
    /// (Database.MSSQL). Every call uses a new instance of the class it needs, because the classes close their
    /// connections after one use.
    /// </summary>
    public static class Manager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Connect replaces these lists as a whole, and nothing in this class adds to them. A
        /// talkgroup, user, site or system first stored by InsertCall is not found by
        /// KeepStoredLabels until the lists are loaded again.
        /// </summary>
        public static List<DBTalkgroup> AllTalkgroups = new List<DBTalkgroup>();
        public static List<DBSystem> AllSystems = new List<DBSystem>();
        public static List<DBSite> AllSites = new List<DBSite>();
        public static List<DBUser> AllRadioUsers = new List<DBUser>();

        public static readonly Queue<RecordingDatabase> DBCallQueue = new Queue<RecordingDatabase>();

        // Calls inserted in the last hour (by insertion time), for the import duplicate check and the transcriber
        private static readonly List<KeyValuePair<DateTime, RecordingDatabase>> RecentCalls = new List<KeyValuePair<DateTime, RecordingDatabase>>();
        /// <summary>
        /// Old entries are dropped only when InsertCall runs, so ListRecentCalls can return entries
        /// older than this if no call has been inserted since.
        /// </summary>
        private const int RecentCallsMinutes = 60;
        /// <summary>
        /// The stored version is rewritten only when it differs from this number.
        /// </summary>
        private const int CurrentDBVersion = 1;

        private static bool UseSQLite
        {
            // Any value other than 0 selects SQL Server.
            get { return Settings.DatabaseEngine == 0; }
        }

        /// <summary>
        /// Creates or upgrades the database of the chosen engine and loads the four caches. Throws on failure.
        /// </summary>
        public static void Connect()
        {
            if (UseSQLite)
            {
                // The schema connection is closed before the four Select calls open their own.
                using (SQLiteConnection Connection = new SQLite.Connection().Connect())
                {
                    SQLite.Create.Database(Connection);
                }
                AllSystems = new SQLite.TrunkSystem.Select().Systems();
                AllSites = new SQLite.Site.Select().Sites();
                AllTalkgroups = new SQLite.Group.Select().Talkgroups();
                AllRadioUsers = new SQLite.User.Select().Users();
            }
            else
            {
                // The application database may not exist yet, so the check and the create run on
                // the master database.
                using (SqlConnection Master = new MSSQL.Connection().Connect("master"))
                {
                    if (!MSSQL.Utilities.DatabaseExists(Settings.SQLDatabaseName, Master))
                    {
                        MSSQL.Create.Database("", Settings.SQLDatabaseName, Master);
                    }
                }
                using (SqlConnection Connection = new MSSQL.Connection().Connect())
                {
                    // The version is read before the tables are handled. The table calls run on
                    // every Connect whatever the version; only the version write depends on it.
                    int Version = MSSQL.Utilities.GetDBVersion(Connection);
                    MSSQL.Create.CallsTable(Connection);
                    MSSQL.Create.CallsPatchesTable(Connection);
                    MSSQL.Create.PurgeCallsTable(Connection);
                    MSSQL.Create.GroupsTable(Connection);
                    MSSQL.Create.SitesTable(Connection);
                    MSSQL.Create.UsersTable(Connection);
                    MSSQL.Create.SystemsTable(Connection);
                    MSSQL.Create.FavoriteTables(Connection);
                    MSSQL.Create.CallNotificationsTables(Connection);
                    MSSQL.Create.StreamingTables(Connection);
                    MSSQL.Create.CallUploadTables(Connection);
                    MSSQL.Create.CallTranscribeTables(Connection);
                    MSSQL.Create.CallPurgeTables(Connection);
                    if (Version != CurrentDBVersion)
                    {
                        MSSQL.Utilities.UpdateDBVersion(CurrentDBVersion, Connection);
                    }
                }
                AllSystems = new MSSQL.TrunkSystem.Select().Systems();
                AllSites = new MSSQL.Site.Select().Sites();
                AllTalkgroups = new MSSQL.Group.Select().Talkgroups();
                AllRadioUsers = new MSSQL.User.Select().Users();
            }
            log.InfoFormat("Database connected, {0} systems, {1} sites, {2} talkgroups, {3} radio users", AllSystems.Count, AllSites.Count, AllTalkgroups.Count, AllRadioUsers.Count);
        }

        public static void Disconnect()
        {
            if (UseSQLite)
            {
                // Each engine clears only its own client's connection pools.
                SQLiteConnection.ClearAllPools();
            }
            else
            {
                SqlConnection.ClearAllPools();
            }
        }

        // SQLite only (the callers check the engine)
        public static void OptimizeDB()
        {
            if (UseSQLite)
            {
                using (SQLiteConnection Connection = new SQLite.Connection().Connect())
                {
                    Sql.Execute(Connection, null, "PRAGMA optimize");
                }
            }
        }

        // SQLite only: VACUUM takes the whole file's lock until it is done
        public static void RebuildDB()
        {
            if (UseSQLite)
            {
                using (SQLiteConnection Connection = new SQLite.Connection().Connect())
                {
                    Sql.Execute(Connection, null, "VACUUM");
                }
            }
        }

        // Never throws: the Settings static constructor calls it before Connect
        public static List<DBSystem> ListAllSystems()
        {
            // ListAllSystems and ListAllSites catch errors and return empty lists, unlike
            // ListAllTalkgroups below.
            try
            {
                return UseSQLite ? new SQLite.TrunkSystem.Select().Systems() : new MSSQL.TrunkSystem.Select().Systems();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Database error in ListAllSystems. '{0}'", ex.Message);
                return new List<DBSystem>();
            }
        }

        // Never throws: the Settings static constructor calls it before Connect
        public static List<DBSite> ListAllSites()
        {
            try
            {
                return UseSQLite ? new SQLite.Site.Select().Sites() : new MSSQL.Site.Select().Sites();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Database error in ListAllSites. '{0}'", ex.Message);
                return new List<DBSite>();
            }
        }

        public static List<DBTalkgroup> ListAllTalkgroups()
        {
            // This reads the database on each call instead of the AllTalkgroups cache, and
            // exceptions reach the caller.
            return UseSQLite ? new SQLite.Group.Select().Talkgroups() : new MSSQL.Group.Select().Talkgroups();
        }

        public static List<CallStreamSetting> SelectCallStreams()
        {
            return UseSQLite ? new SQLite.Stream.Select().Streams() : new MSSQL.Stream.Select().Streams();
        }

        public static List<DBTalkgroup> SelectCallStreamsGroups(int CallStreamID)
        {
            return UseSQLite ? new SQLite.Stream.Select().StreamMembers(CallStreamID) : new MSSQL.Stream.Select().StreamMembers(CallStreamID);
        }

        // The classes log and return false; the callers (and the stream settings migration) need an exception
        private static void Check(bool Result, string Name)
        {
            // For example, if the stream update returns false, this throws
            // ApplicationException("Database error in UpdateCallStreams").
            if (!Result)
            {
                throw new ApplicationException(string.Format("Database error in {0}", Name));
            }
        }

        public static void UpdateCallStreams(List<CallStreamSetting> CallStreams)
        {
            Check(UseSQLite ? new SQLite.Stream.Update().Streams(CallStreams) : new MSSQL.Stream.Update().Streams(CallStreams), "UpdateCallStreams");
        }

        public static void DeleteCallStreams(List<CallStreamSetting> CallStreams)
        {
            Check(UseSQLite ? new SQLite.Stream.Delete().Streams(CallStreams) : new MSSQL.Stream.Delete().Streams(CallStreams), "DeleteCallStreams");
        }

        public static List<CallTranscribeSetting> SelectCallTranscribes()
        {
            // The Select methods are not passed through Check; the engine Select classes shown
            // return an empty list on error.
            return UseSQLite ? new SQLite.Call.Transcribe.Select().Transcribes() : new MSSQL.Call.Transcribe.Select().Transcribes();
        }

        public static void UpdateCallTranscribes(List<CallTranscribeSetting> CallTranscribes)
        {
            Check(UseSQLite ? new SQLite.Call.Transcribe.Update().Transcribes(CallTranscribes) : new MSSQL.Call.Transcribe.Update().Transcribes(CallTranscribes), "UpdateCallTranscribes");
        }

        public static List<CallPurgeSetting> SelectCallPurges()
        {
            return UseSQLite ? new SQLite.Call.Purge.Select().Purges() : new MSSQL.Call.Purge.Select().Purges();
        }

        public static void UpdateCallPurges(List<CallPurgeSetting> CallPurges)
        {
            Check(UseSQLite ? new SQLite.Call.Purge.Update().Purges(CallPurges) : new MSSQL.Call.Purge.Update().Purges(CallPurges), "UpdateCallPurges");
        }

        public static List<CallUploadSetting> SelectCallUploads()
        {
            return UseSQLite ? new SQLite.Call.Upload.Select().Uploads() : new MSSQL.Call.Upload.Select().Uploads();
        }

        public static List<DBTalkgroup> SelectCallUploadsGroups(int CallUploadID, string SystemID)
        {
            return UseSQLite ? new SQLite.Call.Upload.Select().UploadMembers(CallUploadID, SystemID) : new MSSQL.Call.Upload.Select().UploadMembers(CallUploadID, SystemID);
        }

        public static void UpdateCallUploads(List<CallUploadSetting> CallUploads)
        {
            Check(UseSQLite ? new SQLite.Call.Upload.Update().Uploads(CallUploads) : new MSSQL.Call.Upload.Update().Uploads(CallUploads), "UpdateCallUploads");
        }

        public static void DeleteCallUploads(List<CallUploadSetting> CallUploads)
        {
            Check(UseSQLite ? new SQLite.Call.Upload.Delete().Uploads(CallUploads) : new MSSQL.Call.Upload.Delete().Uploads(CallUploads), "DeleteCallUploads");
        }

        public static List<Favorites.Group> SelectFavGroups()
        {
            return UseSQLite ? new SQLite.Favorite.Select().Groups() : new MSSQL.Favorite.Select().Groups();
        }

        public static List<DBTalkgroup> SelectFavGroupMembers(int FavGroupID)
        {
            return UseSQLite ? new SQLite.Favorite.Select().GroupMembers(FavGroupID) : new MSSQL.Favorite.Select().GroupMembers(FavGroupID);
        }

        public static void UpdateFavGroups(List<Favorites.Group> FavGroups)
        {
            Check(UseSQLite ? new SQLite.Favorite.Update().Groups(FavGroups) : new MSSQL.Favorite.Update().Groups(FavGroups), "UpdateFavGroups");
        }

        public static void DeleteFavGroups(List<Favorites.Group> FavGroups)
        {
            Check(UseSQLite ? new SQLite.Favorite.Delete().Groups(FavGroups) : new MSSQL.Favorite.Delete().Groups(FavGroups), "DeleteFavGroups");
        }

        public static List<CallNotification> SelectCallNotifications()
        {
            return UseSQLite ? new SQLite.Notification.Select().Notifications() : new MSSQL.Notification.Select().Notifications();
        }

        public static List<DBTalkgroup> SelectCallNotificationMembers(int CallNotificationID)
        {
            return UseSQLite ? new SQLite.Notification.Select().NotificationMembers(CallNotificationID) : new MSSQL.Notification.Select().NotificationMembers(CallNotificationID);
        }

        public static void UpdateCallNotifications(List<CallNotification> CallNotifications)
        {
            Check(UseSQLite ? new SQLite.Notification.Update().Notifications(CallNotifications) : new MSSQL.Notification.Update().Notifications(CallNotifications), "UpdateCallNotifications");
        }

        public static void DeleteCallNotifications(List<CallNotification> CallNotifications)
        {
            Check(UseSQLite ? new SQLite.Notification.Delete().Notifications(CallNotifications) : new MSSQL.Notification.Delete().Notifications(CallNotifications), "DeleteCallNotifications");
        }

        /// <summary>
        /// Stores the system, site, talkgroup (every target) and radio user labels, then the call. Returns the new
        /// CallID and keeps the call in the recent-calls list. Throws on failure (the callers queue the call for retry).
        /// </summary>
        public static long InsertCall(RecordingDatabase CallInfo)
        {
            // TG is changed in place, so the caller's call object sees the system ID and label
            // changes.
            talkgroup TG = CallInfo.TalkGroupInfo;
            // Groups, Sites and Users need a SystemID (NOT NULL), and the site cache compares it
            if (TG.systemid == null)
            {
                TG.systemid = "";
            }
            // An empty label keeps the stored one (ProScan's labels are disregarded): the upserts below would
            // otherwise write it over the stored label
            KeepStoredLabels(TG, false);
            // The radio user is built after KeepStoredLabels, so it carries the kept labels.
            DBUser RadioUser = new DBUser { sourceid = TG.sourceid, sourcelabel = TG.sourcelabel, sourcetag = TG.sourcetag, systemid = TG.systemid };
            long CallID;
            // Systems, sites, groups and the user are written before the Calls insert, so the
            // label rows are already stored when the call row goes in.
            if (UseSQLite)
            {
                SQLite.TrunkSystem.Insert.TrunkSystem(CallInfo);
                SQLite.Site.Insert.Site(CallInfo);
                foreach (CallTarget Target in TG.CallTargets)
                {
                    SQLite.Group.Insert.Group(Target, TG.systemid, TG.systemtype);
                }
                SQLite.User.Insert.User(RadioUser);
                CallID = new SQLite.Call.Insert().Call(CallInfo);
            }
            else
            {
                MSSQL.TrunkSystem.Insert.TrunkSystem(CallInfo);
                MSSQL.Site.Insert.Site(CallInfo);
                foreach (CallTarget Target in TG.CallTargets)
                {
                    MSSQL.Group.Insert.Group(Target, TG.systemid, TG.systemtype);
                }
                MSSQL.User.Insert.User(RadioUser);
                CallID = new MSSQL.Call.Insert().Call(CallInfo);
            }
            // The new ID is put on CallInfo so UpdateCallText can find this call's recent entry by
            // CallID.
            CallInfo.CallID = CallID;
            lock (RecentCalls)
            {
                // Entries are keyed by insertion time in UTC, not by the call's start time, and
                // they are pruned before the new one is added.
                RecentCalls.RemoveAll(x => x.Key < DateTime.UtcNow.AddMinutes(-RecentCallsMinutes));
                RecentCalls.Add(new KeyValuePair<DateTime, RecordingDatabase>(DateTime.UtcNow, CallInfo));
            }
            return CallID;
        }

        /// <summary>
        /// Gives the labels of stored IDs the stored label: every such label with AllLabels (a call upload that ignores
        /// label updates), else only an empty one. The label of an ID not stored yet stays as it is.
        /// </summary>
        public static void KeepStoredLabels(talkgroup TG, bool AllLabels)
        {
            foreach (CallTarget Target in TG.CallTargets)
            {
                // The match needs both the target ID and the system. For example, an empty label
                // with a cached "Fire Dispatch" takes "Fire Dispatch", while a non-empty label is
                // replaced only when AllLabels is true.
                DBTalkgroup StoredGroup = AllTalkgroups.Find(x => x.targetid == Target.targetid && x.systemid == TG.systemid);
                if ((AllLabels || string.IsNullOrEmpty(Target.targetlabel)) && StoredGroup != null)
                {
                    Target.targetlabel = StoredGroup.targetlabel;
                    // The stored tag fills only a null tag, so an empty "" tag is kept.
                    Target.targettag = Target.targettag ?? StoredGroup.targettag;
                }
            }
            DBUser StoredUser = AllRadioUsers.Find(x => x.sourceid == TG.sourceid && x.systemid == TG.systemid);
            if ((AllLabels || string.IsNullOrEmpty(TG.sourcelabel)) && StoredUser != null)
            {
                TG.sourcelabel = StoredUser.sourcelabel;
                TG.sourcetag = TG.sourcetag ?? StoredUser.sourcetag;
            }
            // Sites carry no tag, so only the label is taken.
            DBSite StoredSite = AllSites.Find(x => x.siteid == TG.siteid && x.systemid == TG.systemid);
            if ((AllLabels || string.IsNullOrEmpty(TG.sitelabel)) && StoredSite != null)
            {
                TG.sitelabel = StoredSite.sitelabel;
            }
            DBSystem StoredSystem = AllSystems.Find(x => x.systemid == TG.systemid);
            if ((AllLabels || string.IsNullOrEmpty(TG.systemlabel)) && StoredSystem != null)
            {
                TG.systemlabel = StoredSystem.systemlabel;
                // The system type is filled only when it is null, just as the tags are.
                TG.systemtype = TG.systemtype ?? StoredSystem.systemtype;
            }
        }

        // A copy of the recent-calls list
        public static List<RecordingDatabase> ListRecentCalls()
        {
            lock (RecentCalls)
            {
                // The list is new, but its RecordingDatabase objects are the same ones held in
                // RecentCalls.
                return RecentCalls.Select(x => x.Value).ToList();
            }
        }

        /// <summary>
        /// Stores the call's text (cut to the column's 2500 characters) and puts it on the recent-calls entry. Throws on failure.
        /// </summary>
        public static void UpdateCallText(RecordingDatabase CallInfo)
        {
            // If the database update throws, the recent entry is left unchanged.
            if (UseSQLite)
            {
                new SQLite.Call.Update().Text(CallInfo);
            }
            else
            {
                new MSSQL.Call.Update().Text(CallInfo);
            }
            lock (RecentCalls)
            {
                // The recent entry gets the full CallText, while the database holds at most its
                // first 2500 characters.
                foreach (KeyValuePair<DateTime, RecordingDatabase> Recent in RecentCalls.Where(x => x.Value.CallID == CallInfo.CallID))
                {
                    Recent.Value.CallText = CallInfo.CallText;
                }
            }
        }

        /// <summary>
        /// A page of the web call log, newest first; the id and text filters are joined by OR or AND as
        /// Settings.SearchOperator says (Rate 0 OR, 1 AND). SelectedCalls is keyed by the row's index in the page.
        /// </summary>
        public static CallCollection SelectCalls(List<string> Talkgroups, List<string> Sources, List<string> Systems, List<string> Sites, DateTime? From, DateTime? To, string Text, int Start, int Length)
        {
            // Any Rate other than 1 gives OR.
            bool AndSearch = Settings.SearchOperator.Rate == 1;
            return UseSQLite ? new SQLite.Call.Select().Calls(Talkgroups, Sources, Systems, Sites, From, To, Text, AndSearch, Start, Length) : new MSSQL.Call.Select().Calls(Talkgroups, Sources, Systems, Sites, From, To, Text, AndSearch, Start, Length);
        }

        public static int StagePurgeCalls(string SystemID, string TargetID, int DaysToKeep)
        {
            // StagePurgeCalls, SelectPurgeCallFiles and ClearPurgeCalls are meant to run in that
            // order. The file list only makes sense after the stage and before the clear. These
            // three are not passed through Check, so the engine classes' exceptions reach the
            // caller.
            return UseSQLite ? new SQLite.Call.Delete().Purge(SystemID, TargetID, DaysToKeep) : new MSSQL.Call.Delete().Purge(SystemID, TargetID, DaysToKeep);
        }

        public static List<string> SelectPurgeCallFiles()
        {
            return UseSQLite ? new SQLite.Call.Delete().PurgeFiles() : new MSSQL.Call.Delete().PurgeFiles();
        }

        public static void ClearPurgeCalls()
        {
            if (UseSQLite)
            {
                new SQLite.Call.Delete().Clear();
            }
            else
            {
                new MSSQL.Call.Delete().Clear();
            }
        }

        public static int PurgeGroups()
        {
            return UseSQLite ? new SQLite.Group.Delete().Purge() : new MSSQL.Group.Delete().Purge();
        }

        public static int PurgeSites()
        {
            return UseSQLite ? new SQLite.Site.Delete().Purge() : new MSSQL.Site.Delete().Purge();
        }

        public static int PurgeSystems()
        {
            return UseSQLite ? new SQLite.TrunkSystem.Delete().Purge() : new MSSQL.TrunkSystem.Delete().Purge();
        }

        public static int PurgeUsers()
        {
            return UseSQLite ? new SQLite.User.Delete().Purge() : new MSSQL.User.Delete().Purge();
        }
    }
}
