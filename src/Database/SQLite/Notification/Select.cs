/*
 * Turns notification rules, and the member talkgroups of one rule, into objects. Each query passes
 * Sql.Select a connection factory and a new empty list as the default.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Settings;
using static Trunking_Recorder.Notifications;

namespace Trunking_Recorder.Database.SQLite.Notification
{
    /// <summary>
    /// Call notification rules and their talkgroups; see MSSQL.Notification.Select (members carry the rule's ID in id).
    /// </summary>
    class Select
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public List<CallNotification> Notifications()
        {
            // Enabled, AttachCall and IncludeLink are NOT NULL integer flags holding 0 or 1, and
            // Convert.ToBoolean turns them into false or true. Text columns go through ToString,
            // so NULL text becomes "".
            return Sql.Select(() => new Connection().Connect(), log, "Select CallNotifications", C => Sql.Read(C, null, "SELECT ID, Enabled, ToAddressName, ToAddress, ToAddressType, HoldTime, CallMinTime, LastSentTime, AttachCall, IncludeLink from CallNotifications ORDER BY ID",
                R => new CallNotification { ID = Convert.ToInt32(R["ID"]), Enabled = Convert.ToBoolean(R["Enabled"]), ToAddressName = R["ToAddressName"].ToString(), ToAddress = R["ToAddress"].ToString(),
                    ToAddressType = Convert.ToInt32(R["ToAddressType"]), HoldTime = Convert.ToInt32(R["HoldTime"]), CallMinTime = Convert.ToInt32(R["CallMinTime"]), LastSentTime = Convert.ToInt32(R["LastSentTime"]),
                    AttachCall = Convert.ToBoolean(R["AttachCall"]), IncludeLink = Convert.ToBoolean(R["IncludeLink"]) }), new List<CallNotification>());
        }

        public List<DBTalkgroup> NotificationMembers(int CallNotificationID)
        {
            // Labels come from a LEFT JOIN to Groups, so members without a Groups row are kept.
            // IDs sort by number through CAST. Each member's id holds the rule ID passed in, not
            // its own row ID.
            return Sql.Select(() => new Connection().Connect(), log, "Select CallNotificationsMembers", C => Sql.Read(C, null, "SELECT CN.GroupID, G.Label, CN.SystemID from CallNotificationsMembers as CN LEFT OUTER JOIN Groups as G on CN.GroupID = G.ID and CN.SystemID = G.SystemID WHERE CN.CallNotificationID = @CallNotificationID ORDER BY CN.SystemID, CAST(CN.GroupID AS FLOAT), G.Label",
                R => new DBTalkgroup { targetid = R["GroupID"].ToString(), targetlabel = R["Label"].ToString(), systemid = R["SystemID"].ToString(), enabled = true, id = CallNotificationID }, "CallNotificationID", CallNotificationID), new List<DBTalkgroup>());
        }
    }
}
