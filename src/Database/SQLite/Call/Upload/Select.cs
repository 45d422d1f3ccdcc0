using log4net;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database.SQLite.Call.Upload
{
    /// <summary>
    /// Call uploads and their talkgroups (SQL in Database.Rules). On error logs and returns an empty list.
    /// </summary>
    class Select
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public List<CallUploadSetting> Uploads()
        {
            return Sql.Select(() => new Connection().Connect(), log, "Select CallUploads", C => Rules.Uploads(C), new List<CallUploadSetting>());
        }

        public List<DBTalkgroup> UploadMembers(int CallUploadID, string SystemID)
        {
            return Sql.Select(() => new Connection().Connect(), log, "Select CallUploadGroups", C => Rules.UploadMembers(C, CallUploadID, SystemID), new List<DBTalkgroup>());
        }
    }
}
