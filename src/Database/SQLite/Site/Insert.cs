/*
 * Records a site seen on a call. Under one lock it checks Manager.AllSites, upserts the row into
 * Sites only when the site is new or its label changed, and then brings the cached entry into
 * line.
 */
using System.Data.SQLite;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Site
{
    /// <summary>
    /// Upserts a site and then updates Manager.AllSites; a label already cached is not written again.
    /// Returns false for an empty site ID; throws on failure.
    /// </summary>
    static class Insert
    {
        static object DBLock = new object();

        public static bool Site(RecordingDatabase CallInfo)
        {
            talkgroup TG = CallInfo.TalkGroupInfo;
            lock (DBLock)
            {
                if (string.IsNullOrEmpty(TG.siteid))
                {
                    return false;
                }
                // The lookup key is systemid plus siteid, the same pair as the table's (SystemID,
                // ID) key.
                DBSite Cached = Manager.AllSites.Find(x => x.systemid == TG.systemid && x.siteid == TG.siteid);
                // An unchanged label returns before any database work, for example site 5 cached
                // as "North" with incoming "North". Any different label, including null against a
                // stored one, goes on to the write.
                if (Cached != null && Cached.sitelabel == TG.sitelabel)
                {
                    return true;
                }
                using (SQLiteConnection C = new Connection().Connect())
                    Sql.Execute(C, null, "INSERT INTO Sites (ID, Label, SystemID) VALUES (@ID, @Label, @SystemID) ON CONFLICT(SystemID, ID) DO UPDATE SET Label = excluded.Label", "ID", TG.siteid, "Label", TG.sitelabel, "SystemID", TG.systemid);
                if (Cached == null)
                {
                    Manager.AllSites.Add(new DBSite { siteid = TG.siteid, sitelabel = TG.sitelabel, systemid = TG.systemid });
                }
                else
                {
                    // The cached object is updated in place, so later lookups in Manager.AllSites
                    // see the new label without a reload.
                    Cached.sitelabel = TG.sitelabel;
                }
                return true;
            }
        }
    }
}
