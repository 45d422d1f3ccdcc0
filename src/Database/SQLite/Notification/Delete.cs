/*
 * Deletes each listed notification rule and then every member row that points at it. All
 * statements receive the transaction object from Sql.Write, and any exception makes the method
 * return false.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Trunking_Recorder.Notifications;

namespace Trunking_Recorder.Database.SQLite.Notification
{
    /// <summary>
    /// Deletes notification rules and their members. Returns false on error.
    /// </summary>
    class Delete
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Notifications(List<CallNotification> CallNotifications)
        {
            try
            {
                return Sql.Write(new Connection().Connect(), log, "Delete CallNotifications", T =>
                {
                    foreach (CallNotification N in CallNotifications)
                    {
                        Sql.Execute(T.Connection, T, "DELETE FROM CallNotifications WHERE ID = @ID", "ID", N.ID);
                        // Members are removed by rule ID alone, even when no rule row matched, so
                        // leftover member rows with that ID are removed too.
                        Sql.Execute(T.Connection, T, "DELETE FROM CallNotificationsMembers WHERE CallNotificationID = @ID", "ID", N.ID);
                    }
                    return true;
                });
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
