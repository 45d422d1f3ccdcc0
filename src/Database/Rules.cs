/*
 * Loads call upload, transcription and purge rules, and writes or deletes them; each rule is a
 * settings row plus member rows keyed by that row's ID. Reads take an open connection and pass no
 * transaction. The rule rows come first, then one member query per rule. Members.Merge pads those
 * results with the talkgroups not yet stored, or, for a Type 2 purge, the loop in PurgeMembers
 * adds the known systems. Saves write each rule row through Sql.Save before its members.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder.Database
{
    /// <summary>
    /// The settings tables that both engines read and write the same way: call uploads, transcription and purge
    /// rules with their talkgroup members. Each Save writes in the caller's transaction and puts new IDs back.
    /// </summary>
    static class Rules
    {
        public static List<CallUploadSetting> Uploads(DbConnection Connection)
        {
            // TalkgroupMode, CallDelayMin and LockoutMin map NULL to 0, and text columns go
            // through ToString, which turns NULL into "". ID, Enabled and Type have no such check,
            // so a NULL there makes Convert throw.
            List<CallUploadSetting> Uploads = Sql.Read(Connection, null, "SELECT ID, Enabled, Description, Type, TalkgroupMode, CallDelayMin, LockoutMin, AuthKey, AuthID, SystemID, SiteID, ServerURL FROM CallUploadSettings ORDER BY ID",
                R => new CallUploadSetting { ID = Convert.ToInt32(R["ID"]), Enabled = Convert.ToBoolean(R["Enabled"]), Description = R["Description"].ToString(), Type = Convert.ToInt32(R["Type"]),
                    TalkgroupMode = R["TalkgroupMode"] is DBNull ? 0 : Convert.ToInt32(R["TalkgroupMode"]), CallDelayMin = R["CallDelayMin"] is DBNull ? 0 : Convert.ToInt32(R["CallDelayMin"]),
                    LockoutMin = R["LockoutMin"] is DBNull ? 0 : Convert.ToInt32(R["LockoutMin"]), AuthKey = R["AuthKey"].ToString(), AuthID = R["AuthID"].ToString(),
                    SystemID = R["SystemID"].ToString(), SiteID = R["SiteID"].ToString(), ServerURL = R["ServerURL"].ToString() });
            // This is one more query per upload on the same connection, so N uploads cost N + 1
            // queries; each upload passes its own SystemID to the padding.
            foreach (CallUploadSetting Upload in Uploads)
                Upload.CallUploadGroups = UploadMembers(Connection, Upload.ID, Upload.SystemID);
            return Uploads;
        }

        /// <summary>
        /// The stored members (id = row ID, streamid = CallUploadID) plus every other talkgroup of the system as a
        /// disabled copy.
        /// </summary>
        public static List<DBTalkgroup> UploadMembers(DbConnection Connection, int CallUploadID, string SystemID)
        {
            // The LEFT OUTER JOIN keeps members whose talkgroup is not in Groups, with Label and
            // Tag read as "". CAST(GroupID AS FLOAT) sorts IDs as numbers within each system, so
            // "9" comes before "10" rather than after it as in a text sort.
            return Members.Merge(Sql.Read(Connection, null, "SELECT CU.ID, CU.Enabled, CU.GroupID, G.Label, G.Tag, CU.SystemID, CU.QueueSkip, CU.CallUploadID FROM CallUploadGroups AS CU LEFT OUTER JOIN Groups AS G ON CU.GroupID = G.ID AND CU.SystemID = G.SystemID WHERE CU.CallUploadID = @CallUploadID ORDER BY CU.SystemID, CAST(CU.GroupID AS FLOAT), G.Label",
                R => new DBTalkgroup { id = Convert.ToInt32(R["ID"]), enabled = Convert.ToBoolean(R["Enabled"]), targetid = R["GroupID"].ToString(), targetlabel = R["Label"].ToString(), targettag = R["Tag"].ToString(),
                    systemid = R["SystemID"].ToString(), queueskip = Convert.ToInt32(R["QueueSkip"]), streamid = CallUploadID }, "CallUploadID", CallUploadID), CallUploadID, SystemID);
        }

        public static void DeleteUploads(DbConnection Connection, DbTransaction Transaction, List<CallUploadSetting> CallUploads)
        {
            foreach (CallUploadSetting Upload in CallUploads)
            {
                Sql.Execute(Connection, Transaction, "DELETE FROM CallUploadSettings WHERE ID = @ID", "ID", Upload.ID);
                // Both statements key on the upload's ID and share the caller's transaction, so a
                // rollback keeps a setting and its talkgroup rows together.
                Sql.Execute(Connection, Transaction, "DELETE FROM CallUploadGroups WHERE CallUploadID = @ID", "ID", Upload.ID);
            }
        }

        public static void SaveTranscribes(DbConnection Connection, DbTransaction Transaction, List<CallTranscribeSetting> CallTranscribes)
        {
            foreach (CallTranscribeSetting Transcribe in CallTranscribes)
            {
                // The ID returned by Sql.Save is stored before Members.Save runs, so the member
                // rows of a new setting are written under the ID it has just been given.
                Transcribe.ID = Sql.Save(Connection, Transaction, "CallTranscribe", Transcribe.ID, "Enabled", Transcribe.Enabled, "Type", Transcribe.Type);
                // Enabled and QueueSkip are the per-member columns for transcription; purges pass
                // DaystoKeep instead.
                Members.Save(Connection, Transaction, "CallTranscribeMembers", "CallTranscribeID", Transcribe.ID, Transcribe.GroupMembers, M => new object[] { "Enabled", M.enabled, "QueueSkip", M.queueskip });
            }
        }

        public static List<CallPurgeSetting> Purges(DbConnection Connection)
        {
            List<CallPurgeSetting> Purges = Sql.Read(Connection, null, "SELECT ID, Enabled, Type FROM CallPurge ORDER BY ID",
                R => new CallPurgeSetting { ID = Convert.ToInt32(R["ID"]), Enabled = Convert.ToBoolean(R["Enabled"]), Type = Convert.ToInt32(R["Type"]) });
            // Type is passed on because for Type 2 the members are systems rather than talkgroups.
            foreach (CallPurgeSetting Purge in Purges)
                Purge.GroupMembers = PurgeMembers(Connection, Purge.ID, Purge.Type);
            return Purges;
        }

        /// <summary>
        /// Stored members with their days to keep, plus the rest as disabled copies: talkgroups for Type 0/1; for
        /// Type 2 (per system) the known systems, stored with GroupID "" (NOT NULL) and the system label as targetlabel.
        /// </summary>
        public static List<DBTalkgroup> PurgeMembers(DbConnection Connection, int CallPurgeID, int Type)
        {
            List<DBTalkgroup> Stored = Sql.Read(Connection, null, "SELECT CP.ID, CP.Enabled, CP.GroupID, G.Label, G.Tag, CP.SystemID, CP.DaystoKeep FROM CallPurgeMembers AS CP LEFT OUTER JOIN Groups AS G ON CP.GroupID = G.ID AND CP.SystemID = G.SystemID WHERE CP.CallPurgeID = @CallPurgeID ORDER BY CP.SystemID, CAST(CP.GroupID AS FLOAT), G.Label",
                R => new DBTalkgroup { id = Convert.ToInt32(R["ID"]), enabled = Convert.ToBoolean(R["Enabled"]), targetid = R["GroupID"].ToString(), targetlabel = R["Label"].ToString(), targettag = R["Tag"].ToString(),
                    systemid = R["SystemID"].ToString(), daystokeep = Convert.ToInt32(R["DaystoKeep"]), streamid = CallPurgeID }, "CallPurgeID", CallPurgeID);
            if (Type != 2)
            {
                // Any Type other than 2 gets talkgroup padding, with null where UploadMembers
                // passes a system ID.
                return Members.Merge(Stored, CallPurgeID, null);
            }
            foreach (DBSystem System in Manager.AllSystems.ToList())
            {
                // Find returns the first stored row for the system, and only that row is
                // relabelled. For example, with stored rows for systems A and C and known systems
                // A and B, A is relabelled, B is added disabled and C is kept as it is.
                DBTalkgroup Member = Stored.Find(f => f.systemid == System.systemid);
                if (Member != null)
                {
                    Member.targetlabel = System.systemlabel;
                }
                else
                {
                    // New copies go after all stored rows and carry systemtype, which the stored
                    // rows do not read.
                    Stored.Add(new DBTalkgroup { targetid = "", targetlabel = System.systemlabel, systemid = System.systemid, systemtype = System.systemtype, enabled = false, streamid = CallPurgeID });
                }
            }
            // Stored rows for systems no longer in AllSystems are not dropped, so they are
            // returned too.
            return Stored;
        }

        public static void SavePurges(DbConnection Connection, DbTransaction Transaction, List<CallPurgeSetting> CallPurges)
        {
            foreach (CallPurgeSetting Purge in CallPurges)
            {
                // As in SaveTranscribes, Purge.ID must hold the new ID before Members.Save writes
                // the members.
                Purge.ID = Sql.Save(Connection, Transaction, "CallPurge", Purge.ID, "Enabled", Purge.Enabled, "Type", Purge.Type);
                Members.Save(Connection, Transaction, "CallPurgeMembers", "CallPurgeID", Purge.ID, Purge.GroupMembers, M => new object[] { "Enabled", M.enabled, "DaystoKeep", M.daystokeep });
            }
        }
    }
}
