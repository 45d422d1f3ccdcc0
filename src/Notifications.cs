using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Trunking_Recorder.Database;

namespace Trunking_Recorder
{
    /// <summary>
    /// Sends the call notification e-mails: each saved call on a talkgroup of an enabled rule is
    /// mailed to that rule's recipient. CallMinTime and HoldTime are in seconds; LastSentTime is the
    /// UTC time of the rule's last e-mail in seconds since 1970.
    /// </summary>
    public static class Notifications
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public static bool Starting { get; set; }
        private static Queue<RecordingDatabase> CallQueue = new Queue<RecordingDatabase>();
        private static Semaphore signal = new Semaphore(0, int.MaxValue);

        public static void Start(object sender, DoWorkEventArgs e)
        {
            // Start runs as a BackgroundWorker DoWork handler; MainWindow cancels it with CancelAsync
            var worker = sender as BackgroundWorker;
            worker.WorkerSupportsCancellation = true;

            // The talkgroups of the rules are read once; a talkgroup edit takes effect on the next start
            List<CallNotification> Rules = Manager.SelectCallNotifications().FindAll(f => f.Enabled);
            foreach (CallNotification Rule in Rules)
            {
                Rule.GroupMembers = Manager.SelectCallNotificationMembers(Rule.ID);
            }
            log.Info(string.Format("Starting Call Notification processing, {0} enabled recipients", Rules.Count));

            while (true)
            {
                if (worker.CancellationPending)
                {
                    log.Info(string.Format("Stopping Call Notification processing"));
                    e.Cancel = true;
                    break;
                }
                // A null Filename is the empty placeholder GetCall returns on cancellation
                var NewCall = GetCall(worker);
                if (NewCall.Filename != null)
                {
                    ProcessCall(NewCall, Rules);
                }
            }
        }

        public static void AddCall(RecordingDatabase Call)
        {
            // Nothing here may throw: the callers' catch would insert the saved call again
            if (Settings.CallNotificationEnabled)
            {
                lock (CallQueue)
                {
                    CallQueue.Enqueue(Call);
                }
                signal.Release(1);
            }
        }

        private static RecordingDatabase GetCall(BackgroundWorker worker)
        {
            // Waits in 300 ms slices so cancellation is noticed even when no calls arrive
            while (signal.WaitOne(300, false) == false)
            {
                if (worker.CancellationPending)
                {
                    return (new RecordingDatabase());
                }
            }
            lock (CallQueue)
            {
                return CallQueue.Dequeue();
            }
        }

        private static void ProcessCall(RecordingDatabase Call, List<CallNotification> Rules)
        {
            string[] TargetIDs = (Call.TalkGroupInfo.targetidlist ?? "").Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<CallNotification> StoredRules = null;

            foreach (CallNotification Rule in Rules)
            {
                // Same test as Transcribe: the call's target or one of its patched targets, on the same system
                List<Settings.DBTalkgroup> Matched = Rule.GroupMembers.FindAll(f => TargetIDs.Contains(f.targetid) && f.systemid == Call.TalkGroupInfo.systemid && f.enabled == true);
                if (Matched.Count == 0)
                {
                    continue;
                }

                try
                {
                    // The stored row is read again, so edits made in the window since the start are honoured
                    // and writing LastSentTime back does not undo them
                    if (StoredRules == null)
                    {
                        StoredRules = Manager.SelectCallNotifications();
                    }
                    CallNotification Stored = StoredRules.Find(f => f.ID == Rule.ID);
                    int Now = (int)(TimeSynch.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                    if (Stored == null || !Stored.Enabled || !IsDue(Stored, Call, Now))
                    {
                        log.DebugFormat("NOT sending call notification to '{0}' for '{1}-{2}', disabled, call too short or in hold time", Rule.ToAddress, Call.TalkGroupInfo.targetid, Call.TalkGroupInfo.targetlabel);
                        continue;
                    }

                    var EmailData = new EmailNotification.Email
                    {
                        Notify = Stored,
                        Call = Call,
                        MatchedTalkgroupIDs = string.Join(", ", Matched.Select(m => m.targetid)),
                        MatchedTalkgroupLabels = string.Join(", ", Matched.Select(m => string.IsNullOrEmpty(m.targetlabel) ? m.targetid : m.targetlabel)),
                        // SendCallNotifyEmail fills PublicURL only after this, so the link is built from the setting
                        MatchedTalkgroupLinks = CallLink(Settings.WebServerPublicURL, Call.Filename)
                    };

                    if (!new EmailNotification().SendCallNotifyEmail(EmailData).GetAwaiter().GetResult())
                    {
                        continue;
                    }
                    log.DebugFormat("Sent call notification to '{0}' for '{1}'", Stored.ToAddress, EmailData.MatchedTalkgroupLabels);

                    // Written back alone; a null GroupMembers leaves the stored talkgroups alone
                    Stored.LastSentTime = Now;
                    Manager.UpdateCallNotifications(new List<CallNotification> { Stored });
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Call notification to '{0}' FAILED: '{1}'", Rule.ToAddress, ex.Message);
                }
            }
        }

        /// <summary>
        /// True when the call lasts at least CallMinTime seconds and HoldTime seconds have passed since
        /// the rule's last e-mail (Now and LastSentTime in seconds since 1970).
        /// </summary>
        internal static bool IsDue(CallNotification Rule, RecordingDatabase Call, int Now)
        {
            return Call.CallDuration >= Rule.CallMinTime && Now - Rule.LastSentTime >= Rule.HoldTime;
        }

        /// <summary>
        /// The call's audio on the web server (/media/ + its path under the audio folder, each part
        /// escaped, so '+' stays '+'); null when no public URL is set.
        /// </summary>
        internal static string CallLink(string PublicURL, string Filename)
        {
            string URL = (PublicURL ?? "").Replace("\\", "/").TrimEnd(new Char[] { '/' });
            if (URL.Length == 0)
            {
                return null;
            }
            return URL + "/media/" + string.Join("/", Filename.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        }

        public class CallNotification
        {
            public int ID { get; set; }
            public bool Enabled { get; set; }
            public string ToAddressName { get; set; }
            public string ToAddress { get; set; }
            public int ToAddressType { get; set; }
            public int HoldTime { get; set; }
            public int CallMinTime { get; set; }
            public int LastSentTime { get; set; }
            public bool AttachCall { get; set; }
            public bool IncludeLink { get; set; }
            public List<Settings.DBTalkgroup> GroupMembers { get; set; }
        }
    }
}
