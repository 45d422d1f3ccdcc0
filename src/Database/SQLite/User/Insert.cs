/*
 * Upserts a radio user into Users and then updates Manager.AllRadioUsers. One lock covers both
 * steps, so concurrent callers cannot interleave them.
 */
using System.Data.SQLite;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.User
{
    /// <summary>
    /// Upserts a radio user and then updates Manager.AllRadioUsers. Returns false for an empty ID; throws on failure.
    /// </summary>
    static class Insert
    {
        static object DBLock = new object();

        public static bool User(DBUser RadioUser)
        {
            lock (DBLock)
            {
                if (string.IsNullOrEmpty(RadioUser.sourceid))
                {
                    return false;
                }
                // The write happens on every call, even when the cache already matches. A conflict
                // on (SystemID, ID) overwrites only Label and Tag.
                using (SQLiteConnection C = new Connection().Connect())
                    Sql.Execute(C, null, "INSERT INTO Users (ID, Label, Tag, SystemID) VALUES (@ID, @Label, @Tag, @SystemID) ON CONFLICT(SystemID, ID) DO UPDATE SET Label = excluded.Label, Tag = excluded.Tag", "ID", RadioUser.sourceid, "Label", RadioUser.sourcelabel, "Tag", RadioUser.sourcetag, "SystemID", RadioUser.systemid);
                DBUser Cached = Manager.AllRadioUsers.Find(x => x.sourceid == RadioUser.sourceid && x.systemid == RadioUser.systemid);
                if (Cached == null)
                {
                    // The caller's own DBUser object goes into the list, not a copy, so later
                    // changes the caller makes to it also change the cached entry.
                    Manager.AllRadioUsers.Add(RadioUser);
                }
                else
                {
                    Cached.sourcelabel = RadioUser.sourcelabel;
                    Cached.sourcetag = RadioUser.sourcetag;
                }
                return true;
            }
        }
    }
}
