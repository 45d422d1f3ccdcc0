/*
 * Writes each notification rule and then its member list within the one transaction that Sql.Write
 * supplies, in list order.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Notifications;

namespace Trunking_Recorder.Database.SQLite.Notification
{
    /// <summary>
    /// Writes notification rules (new IDs put back) and their members in one transaction. Returns false on error.
    /// </summary>
    class Update
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Notifications(List<CallNotification> CallNotifications)
        {
            try
            {
                return Sql.Write(new Connection().Connect(), log, "Update CallNotificationGroups", T =>
                {
                    foreach (CallNotification N in CallNotifications)
                    {
                        // Stores the rule's fields, LastSentTime included, and assigns the
                        // returned ID back to N.ID before the members are saved under it.
                        N.ID = Sql.Save(T.Connection, T, "CallNotifications", N.ID, "Enabled", N.Enabled, "ToAddressName", N.ToAddressName, "ToAddress", N.ToAddress, "ToAddressType", N.ToAddressType, "HoldTime", N.HoldTime, "CallMinTime", N.CallMinTime, "LastSentTime", N.LastSentTime, "AttachCall", N.AttachCall, "IncludeLink", N.IncludeLink);
                        // Members are linked by CallNotificationID only; the empty selector adds
                        // no per-member columns.
                        Members.Save(T.Connection, T, "CallNotificationsMembers", "CallNotificationID", N.ID, N.GroupMembers, M => new object[0]);
                    }
                    return true;
                });
            }
            catch (Exception)
            {
                // Exceptions give false without a rethrow; IDs already written back to earlier
                // rules in the list remain on those objects.
                return false;
            }
        }
    }
}
