/*
 * Holds the SQL that both engines share for storing calls, paging the call log and purging old
 * calls, run through the Sql helpers on a connection and transaction the caller supplies.
 * Parameters go to the helpers as alternating name and value pairs. Insert writes one Calls row
 * and then the CallsPatches rows. Select builds parameterized filters with In, counts the matches,
 * reads one page and then attaches each call's targets from CallsPatches. The purge is three calls
 * in order: Stage copies and deletes old calls, Files lists their unused audio, and Clear empties
 * PurgeCalls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Trunking_Recorder.Database
{
    /// <summary>
    /// The SQL on Calls, CallsPatches and PurgeCalls that both engines share (MSSQL.Call.* and SQLite.Call.*).
    /// CallTime is whole UTC seconds since 1970 (RecordingDatabase.StartTimeEpoch; the callers give UTC start times).
    /// </summary>
    static class Calls
    {
        /// <summary>
        /// These are the Calls columns of the page query; ReadCall reads them by name together with
        /// the joined label columns.
        /// </summary>
        const string Columns = "C.CallID, C.CallTime, C.Receiver, C.LCN, C.TargetID, C.SourceID, C.AudioStartPosition, C.CallAudioType, C.SystemID, C.SiteID, C.GroupCall, C.CallDuration, C.Text, C.CallFilename, C.Frequency";

        /// <summary>
        /// One Calls row and one CallsPatches row for every target, including the first (the group purge keeps only
        /// groups with a CallsPatches row). Returns the new CallID.
        /// </summary>
        public static long Insert(DbConnection Connection, DbTransaction Transaction, RecordingDatabase CallInfo)
        {
            talkgroup TG = CallInfo.TalkGroupInfo;
            int GroupCall;
            // A 3000-character transcript is stored as its first 2500 characters; a null text
            // stays null.
            string Text = CallInfo.CallText != null && CallInfo.CallText.Length > 2500 ? CallInfo.CallText.Substring(0, 2500) : CallInfo.CallText;
            // Sql.Save gets ID 0 and its result is used as the new CallID. A null TargetID is
            // stored as "". GroupCall keeps calltype only when it parses as an integer, so "1"
            // gives 1, while null or non-numeric text gives a database null. CallTime is the start
            // time in whole epoch seconds cut to int.
            int CallID = Sql.Save(Connection, Transaction, "Calls", 0, "CallTime", (int)CallInfo.StartTimeEpoch, "Receiver", TG.receiver, "LCN", TG.lcn, "TargetID", TG.targetid ?? "",
                "SourceID", TG.sourceid, "AudioStartPosition", CallInfo.StartPositionSec.TotalSeconds, "CallAudioType", TG.voiceservice, "SystemID", TG.systemid, "SiteID", TG.siteid,
                "GroupCall", int.TryParse(TG.calltype, out GroupCall) ? (object)GroupCall : null, "CallDuration", CallInfo.CallDuration, "Text", Text,
                "CallFilename", CallInfo.Filename, "Frequency", TG.frequency);
            // The loop covers every target, the first included, and each patch row copies the
            // call's time and the talkgroup's SystemID.
            foreach (CallTarget Target in TG.CallTargets)
            {
                Sql.Execute(Connection, Transaction, "INSERT INTO CallsPatches (CallID, TargetID, CallTime, SystemID) VALUES (@CallID, @TargetID, @CallTime, @SystemID)",
                    "CallID", CallID, "TargetID", Target.targetid, "CallTime", (int)CallInfo.StartTimeEpoch, "SystemID", TG.systemid);
            }
            // Sql.Save returns an int; it widens to the long the callers store.
            return CallID;
        }

        public static void UpdateText(DbConnection Connection, DbTransaction Transaction, RecordingDatabase CallInfo)
        {
            string Text = CallInfo.CallText != null && CallInfo.CallText.Length > 2500 ? CallInfo.CallText.Substring(0, 2500) : CallInfo.CallText;
            // The same 2500-character cut as Insert. CallInfo.CallText itself is left whole.
            Sql.Execute(Connection, Transaction, "UPDATE Calls SET Text = @Text WHERE CallID = @CallID", "Text", Text, "CallID", CallInfo.CallID);
        }

        // "C.Column IN (@p0, @p1...)" with its parameters appended to Values; null when the list is empty
        private static string In(string Column, List<string> IDs, string Prefix, List<object> Values)
        {
            // An empty or null list gives null, which Select drops from its filter list, so an
            // empty list means "no filter", not "match nothing".
            if (IDs == null || IDs.Count == 0)
            {
                return null;
            }
            List<string> Names = new List<string>();
            for (int i = 0; i < IDs.Count; i++)
            {
                // For example, In("C.SourceID", ["5", "7"], "u", V) returns "C.SourceID IN (@u0,
                // @u1)" and appends "u0", "5", "u1", "7" to V. Each filter uses its own prefix, so
                // parameter names never collide.
                Names.Add("@" + Prefix + i);
                Values.Add(Prefix + i);
                Values.Add(IDs[i]);
            }
            return Column + " IN (" + string.Join(", ", Names) + ")";
        }

        /// <summary>
        /// One page of the calls that match the filters, newest first. The talkgroup, source, system, site and text
        /// filters are joined by OR or by AND (AndSearch); the time range always limits the result. Length 0 or less
        /// gives every matching call from Start. SelectedCalls is keyed by the row's index in the page (0, 1, ...).
        /// </summary>
        public static CallCollection Select(DbConnection Connection, DbTransaction Transaction, List<string> Talkgroups, List<string> Sources, List<string> Systems, List<string> Sites, DateTime? From, DateTime? To, string Text, bool AndSearch, int Start, int Length)
        {
            List<object> Values = new List<object>();
            // The column is given without an alias, so the same clause can be prefixed with both
            // C. and P. A call matches on its main target or on any patched target.
            string Talkgroup = In("TargetID", Talkgroups, "t", Values);
            List<string> Filters = new[] {
                Talkgroup == null ? null : "(C." + Talkgroup + " OR EXISTS (SELECT 1 FROM CallsPatches AS P WHERE P.CallID = C.CallID AND P." + Talkgroup + "))",
                In("C.SourceID", Sources, "u", Values), In("C.SystemID", Systems, "s", Values), In("C.SiteID", Sites, "i", Values),
                string.IsNullOrEmpty(Text) ? null : "C.Text LIKE @Text" }.Where(x => x != null).ToList();
            if (!string.IsNullOrEmpty(Text))
            {
                Values.Add("Text");
                Values.Add("%" + Text + "%");
            }
            List<string> Where = new List<string>();
            if (Filters.Count > 0)
            {
                // The id and text filters are put in parentheses, so the time limits below are
                // ANDed onto the whole group even in OR mode.
                Where.Add("(" + string.Join(AndSearch ? " AND " : " OR ", Filters) + ")");
            }
            if (From != null)
            {
                Where.Add("C.CallTime >= @From");
                Values.Add("From");
                // Both bounds are inclusive and are rounded to whole seconds since 1970. The
                // DateTime's Kind is not looked at, so callers must pass UTC.
                Values.Add((int)Math.Round((From.Value - new DateTime(1970, 1, 1)).TotalSeconds));
            }
            if (To != null)
            {
                Where.Add("C.CallTime <= @To");
                Values.Add("To");
                Values.Add((int)Math.Round((To.Value - new DateTime(1970, 1, 1)).TotalSeconds));
            }
            string WhereText = Where.Count > 0 ? " WHERE " + string.Join(" AND ", Where) : "";

            CallCollection Result = new CallCollection { SelectedCalls = new Dictionary<int, RecordingDatabase>() };
            // The count runs before the paging parameters are added, so TotalCalls is the number
            // of all matches, not the page size.
            Result.TotalCalls = Convert.ToInt32(Sql.Scalar(Connection, Transaction, "SELECT COUNT(*) FROM Calls AS C" + WhereText, Values.ToArray()));

            string Page = "";
            if (Length > 0)
            {
                // SQLite takes LIMIT/OFFSET, while SQL Server needs OFFSET/FETCH after an ORDER
                // BY, which the query has. Start 50 with Length 25 gives rows 51 to 75 of the
                // ordering, and a negative Start is treated as 0.
                Page = Sql.IsSQLite(Connection) ? " LIMIT @Length OFFSET @Start" : " OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY";
                Values.AddRange(new object[] { "Start", Math.Max(Start, 0), "Length", Length });
            }
            // CallID DESC breaks ties between calls with the same second, so the order stays the
            // same from page to page.
            List<RecordingDatabase> Rows = Sql.Read(Connection, Transaction, "SELECT " + Columns + ", G.Label AS TargetLabel, G.Tag AS TargetTag, U.Label AS SourceLabel, U.Tag AS SourceTag, S.Label AS SystemLabel, S.Type AS SystemType, T.Label AS SiteLabel"
                + " FROM Calls AS C LEFT OUTER JOIN Groups AS G ON G.ID = C.TargetID AND G.SystemID = C.SystemID LEFT OUTER JOIN Users AS U ON U.ID = C.SourceID AND U.SystemID = C.SystemID"
                + " LEFT OUTER JOIN Systems AS S ON S.ID = C.SystemID LEFT OUTER JOIN Sites AS T ON T.ID = C.SiteID AND T.SystemID = C.SystemID"
                + WhereText + " ORDER BY C.CallTime DESC, C.CallID DESC" + Page, R => ReadCall(R), Values.ToArray());

            if (Rows.Count > 0)
            {
                // every target of the page's calls, the first inserted first
                List<object> IDValues = new List<object>();
                // In is reused for the page's CallIDs. Names sit at the even indexes and values at
                // the odd ones, so the loop below turns only the values back into integers.
                string CallIDs = In("CP.CallID", Rows.Select(x => x.CallID.ToString()).ToList(), "c", IDValues);
                for (int i = 1; i < IDValues.Count; i += 2)
                    IDValues[i] = Convert.ToInt32(IDValues[i]);
                var Targets = Sql.Read(Connection, Transaction, "SELECT CP.CallID, CP.TargetID, G.Label, G.Tag FROM CallsPatches AS CP LEFT OUTER JOIN Groups AS G ON G.ID = CP.TargetID AND G.SystemID = CP.SystemID WHERE " + CallIDs + " ORDER BY CP.ID",
                    R => new { CallID = Convert.ToInt64(R["CallID"]), Target = new CallTarget { targetid = R["TargetID"].ToString(), targetlabel = R["Label"].ToString(), targettag = R["Tag"].ToString() } }, IDValues.ToArray());
                for (int i = 0; i < Rows.Count; i++)
                {
                    // When a call has patch rows, they replace the single target ReadCall built
                    // from Calls.TargetID. Otherwise that target stays. Ordering by CP.ID keeps
                    // the first inserted target first.
                    List<CallTarget> CallTargets = Targets.Where(x => x.CallID == Rows[i].CallID).Select(x => x.Target).ToList();
                    if (CallTargets.Count > 0)
                    {
                        Rows[i].TalkGroupInfo.CallTargets = CallTargets;
                    }
                    Result.SelectedCalls.Add(i, Rows[i]);
                }
            }
            return Result;
        }

        private static RecordingDatabase ReadCall(DbDataReader R)
        {
            // Null numbers become 0. Text becomes null. The other columns go through ToString,
            // which gives "" for DBNull. CallTime is read back as UTC.
            double Position = R["AudioStartPosition"] is DBNull ? 0 : Convert.ToDouble(R["AudioStartPosition"]);
            talkgroup TG = new talkgroup { receiver = R["Receiver"].ToString(), lcn = R["LCN"].ToString(), frequency = R["Frequency"].ToString(),
                sourceid = R["SourceID"].ToString(), sourcelabel = R["SourceLabel"].ToString(), sourcetag = R["SourceTag"].ToString(),
                systemid = R["SystemID"].ToString(), systemlabel = R["SystemLabel"].ToString(), systemtype = R["SystemType"].ToString(),
                siteid = R["SiteID"].ToString(), sitelabel = R["SiteLabel"].ToString(), voiceservice = R["CallAudioType"].ToString(), calltype = R["GroupCall"].ToString() };
            TG.CallTargets.Add(new CallTarget { targetid = R["TargetID"].ToString(), targetlabel = R["TargetLabel"].ToString(), targettag = R["TargetTag"].ToString() });
            return new RecordingDatabase { CallID = Convert.ToInt64(R["CallID"]), Filename = R["CallFilename"].ToString(), CallText = R["Text"] is DBNull ? null : R["Text"].ToString(),
                StartTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(R["CallTime"] is DBNull ? 0 : Convert.ToInt64(R["CallTime"])),
                CallDuration = R["CallDuration"] is DBNull ? 0 : Convert.ToDouble(R["CallDuration"]), StartPosition = Position, StartPositionSec = TimeSpan.FromSeconds(Position), TalkGroupInfo = TG };
        }

        /// <summary>
        /// Copies the calls of the system (of one talkgroup, or all when TargetID is null) older than DaysToKeep days
        /// into PurgeCalls, then deletes them and their CallsPatches rows. Returns the number of calls staged.
        /// </summary>
        public static int Stage(DbConnection Connection, DbTransaction Transaction, string SystemID, string TargetID, int DaysToKeep)
        {
            // Calls strictly older than now minus DaysToKeep days qualify; DaysToKeep 30 keeps the
            // last 30 days.
            int Before = (int)Math.Round((DateTime.UtcNow.AddDays(-DaysToKeep) - new DateTime(1970, 1, 1)).TotalSeconds);
            string Copy = "CallID, CallTime, Receiver, LCN, TargetID, SourceID, AudioStartPosition, CallAudioType, SystemID, SiteID, GroupCall, CallDuration, CallFilename, Frequency";
            // The NOT IN check stops a call from being copied twice when an earlier stage was
            // never cleared, and Staged counts only the rows copied now. Text is not in the copied
            // columns. The TargetID parameter is passed even when the query does not use it.
            int Staged = Sql.Execute(Connection, Transaction, "INSERT INTO PurgeCalls (" + Copy + ") SELECT " + Copy + " FROM Calls WHERE SystemID = @SystemID AND CallTime < @CallTime"
                + (TargetID == null ? "" : " AND TargetID = @TargetID") + " AND CallID NOT IN (SELECT CallID FROM PurgeCalls)", "SystemID", SystemID ?? "", "CallTime", Before, "TargetID", TargetID);
            // Patch rows go before their calls. Both deletes cover every CallID in PurgeCalls,
            // including rows left from an earlier stage.
            Sql.Execute(Connection, Transaction, "DELETE FROM CallsPatches WHERE CallID IN (SELECT CallID FROM PurgeCalls)");
            Sql.Execute(Connection, Transaction, "DELETE FROM Calls WHERE CallID IN (SELECT CallID FROM PurgeCalls)");
            return Staged;
        }

        /// <summary>
        /// The distinct audio files (relative names) of the staged calls that no remaining call uses.
        /// </summary>
        public static List<string> Files(DbConnection Connection, DbTransaction Transaction)
        {
            // Several calls can share one file, so a file is listed only when no remaining call
            // uses it. This needs Stage's deletes to have run and Clear not yet.
            return Sql.Read(Connection, Transaction, "SELECT DISTINCT P.CallFilename FROM PurgeCalls AS P WHERE P.CallFilename IS NOT NULL AND P.CallFilename <> '' AND NOT EXISTS (SELECT 1 FROM Calls AS C WHERE C.CallFilename = P.CallFilename)", R => R["CallFilename"].ToString());
        }

        public static void Clear(DbConnection Connection, DbTransaction Transaction)
        {
            // After this, Files returns nothing until the next Stage.
            Sql.Execute(Connection, Transaction, "DELETE FROM PurgeCalls");
        }
    }
}
