/*
 * Upserts a talkgroup into Groups and then makes Manager.AllTalkgroups match what was written.
 * Both steps run under one lock, so concurrent callers cannot interleave the database write and
 * the list update.
 */
using System.Data.SQLite;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Group
{
    /// <summary>
    /// Upserts a talkgroup and then updates Manager.AllTalkgroups. Returns false for an empty ID; throws on failure.
    /// </summary>
    static class Insert
    {
        /// <summary>
        /// Shared by every call to Group, so only one upsert and cache update runs at a time.
        /// </summary>
        static object DBLock = new object();

        public static bool Group(CallTarget GroupInfo, string SystemID, string SystemType)
        {
            lock (DBLock)
            {
                if (string.IsNullOrEmpty(GroupInfo.targetid))
                {
                    return false;
                }
                // The write happens on every call, even when the cached entry already matches. A
                // conflict on (SystemID, ID) overwrites only Label and Tag.
                using (SQLiteConnection C = new Connection().Connect())
                    Sql.Execute(C, null, "INSERT INTO Groups (ID, Label, Tag, SystemID) VALUES (@ID, @Label, @Tag, @SystemID) ON CONFLICT(SystemID, ID) DO UPDATE SET Label = excluded.Label, Tag = excluded.Tag", "ID", GroupInfo.targetid, "Label", GroupInfo.targetlabel, "Tag", GroupInfo.targettag, "SystemID", SystemID);
                DBTalkgroup Cached = Manager.AllTalkgroups.Find(x => x.targetid == GroupInfo.targetid && x.systemid == SystemID);
                if (Cached == null)
                {
                    Manager.AllTalkgroups.Add(new DBTalkgroup { targetid = GroupInfo.targetid, targetlabel = GroupInfo.targetlabel, targettag = GroupInfo.targettag, systemid = SystemID, systemtype = SystemType });
                }
                else
                {
                    // The existing entry keeps its systemtype; only the label and tag take the new
                    // values.
                    Cached.targetlabel = GroupInfo.targetlabel;
                    Cached.targettag = GroupInfo.targettag;
                }
                return true;
            }
        }
    }
}
