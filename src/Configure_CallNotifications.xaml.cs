/*
 * Loads every stored call notification rule, gives each one the full talkgroup list with its own
 * members switched on, and sets the window as its own DataContext so the list binds to
 * CallNotifications. Add only puts a new, unsaved rule into the collection. Delete removes a
 * stored rule from the database at once. Every other edit reaches the database only when Save
 * passes the whole collection to Manager.UpdateCallNotifications. Delete failures are only logged,
 * while Save failures are also shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Trunking_Recorder.Database;
using static Trunking_Recorder.Settings;

namespace Trunking_Recorder
{
    /// <summary>
    /// Edits the call notification rules and their talkgroups.
    /// </summary>
    public partial class Configure_CallNotifications : Window
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public ObservableCollection<Notifications.CallNotification> CallNotifications { get; } = new ObservableCollection<Notifications.CallNotification>();

        public Configure_CallNotifications()
        {
            InitializeComponent();

            // Each rule costs one members query plus one full talkgroup query inside AllMembers,
            // so opening the window runs two queries per stored rule.
            foreach (Notifications.CallNotification CallNotification in Manager.SelectCallNotifications())
            {
                // The stored member list is replaced by the full talkgroup list, so the editor can
                // show a check state for every talkgroup and not only the saved ones.
                CallNotification.GroupMembers = AllMembers(Manager.SelectCallNotificationMembers(CallNotification.ID));
                CallNotifications.Add(CallNotification);
            }

            // This is set after the collection is filled, so the first binding pass already sees
            // every loaded rule.
            DataContext = this;
        }

        // Every known talkgroup, enabled where the rule (or favorite group) has it; the save inserts the enabled ones and deletes
        // the stored ones now disabled
        internal static List<DBTalkgroup> AllMembers(List<DBTalkgroup> Members)
        {
            // Manager.ListAllTalkgroups reads the database on every call rather than the
            // Manager.AllTalkgroups cache, and it throws on failure. A talkgroup counts as a
            // member only when both its ID and its system match. For example, with Members holding
            // (100, "1") and stored talkgroups (100, "1") and (100, "2"), only the first comes
            // back enabled.
            return Manager.ListAllTalkgroups().Select(tg => new DBTalkgroup
            {
                targetid = tg.targetid,
                targetlabel = tg.targetlabel,
                systemid = tg.systemid,
                enabled = Members.Any(m => m.targetid == tg.targetid && m.systemid == tg.systemid)
            }).ToList();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // No ID is set here, so Delete treats the rule as unsaved as long as its ID stays 0.
            Notifications.CallNotification CallNotification = new Notifications.CallNotification { Enabled = true, ToAddressName = "New recipient", ToAddress = "", GroupMembers = AllMembers(new List<DBTalkgroup>()) };
            CallNotifications.Add(CallNotification);
            CallNotificationsList.SelectedItem = CallNotification;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (CallNotificationsList.SelectedItem is Notifications.CallNotification CallNotification)
            {
                // ID 0 marks a rule that was never saved, so it is only taken off the list.
                if (CallNotification.ID != 0)
                {
                    try
                    {
                        Manager.DeleteCallNotifications(new List<Notifications.CallNotification> { CallNotification });
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Error deleting call notification '{0}'. Error: {1}", CallNotification.ToAddress, ex.Message);
                        // Returning here keeps the rule in the list when the database delete
                        // fails, so the window still matches the stored rows. The user sees no
                        // message, only the log entry.
                        return;
                    }
                }
                CallNotifications.Remove(CallNotification);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every rule is sent, changed or not. Manager.Check turns a false result from the
                // engine class into the exception caught below.
                Manager.UpdateCallNotifications(CallNotifications.ToList());
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error saving call notifications: {0}", ex.Message);
                MessageBox.Show(this, string.Format("Unable to save the call notifications.\n\nError: {0}", ex.Message), "Call Notifications", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
