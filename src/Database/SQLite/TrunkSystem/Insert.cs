/*
 * Records a trunk system seen on a call. Under one lock it checks Manager.AllSystems, upserts into
 * Systems only when there is something new to store, and then updates or adds the cached entry.
 */
using System.Data.SQLite;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.TrunkSystem
{
    /// <summary>
    /// Upserts a system and then updates Manager.AllSystems; a label already cached is not written again.
    /// Returns false for an empty system ID; throws on failure.
    /// </summary>
    static class Insert
    {
        static object DBLock = new object();

        public static bool TrunkSystem(RecordingDatabase CallInfo)
        {
            talkgroup TG = CallInfo.TalkGroupInfo;
            lock (DBLock)
            {
                if (string.IsNullOrEmpty(TG.systemid))
                {
                    return false;
                }
                DBSystem Cached = Manager.AllSystems.Find(x => x.systemid == TG.systemid);
                // The write is skipped when the cache already holds the same label and type, or
                // when both incoming values are null. For example, cached "County"/"P25" with
                // incoming null/null keeps both. Incoming "City"/null is not skipped, so the
                // upsert stores a null Type, and the cache follows.
                if (Cached != null && ((Cached.systemlabel == TG.systemlabel && Cached.systemtype == TG.systemtype) || (TG.systemlabel == null && TG.systemtype == null)))
                {
                    return true;
                }
                using (SQLiteConnection C = new Connection().Connect())
                    Sql.Execute(C, null, "INSERT INTO Systems (ID, Label, Type) VALUES (@ID, @Label, @Type) ON CONFLICT(ID) DO UPDATE SET Label = excluded.Label, Type = excluded.Type", "ID", TG.systemid, "Label", TG.systemlabel, "Type", TG.systemtype);
                if (Cached == null)
                {
                    Manager.AllSystems.Add(new DBSystem { systemid = TG.systemid, systemlabel = TG.systemlabel, systemtype = TG.systemtype });
                }
                else
                {
                    // The cached object is changed in place, so the next lookup in
                    // Manager.AllSystems compares against the values just written.
                    Cached.systemlabel = TG.systemlabel;
                    Cached.systemtype = TG.systemtype;
                }
                return true;
            }
        }
    }
}
