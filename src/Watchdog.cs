/*
 * Raises a no-call alert from a one-shot System.Threading timer that fires after the set minutes
 * of quiet. Start arms it, Reset pushes the deadline back by the full period, and Stop disposes
 * it; these and IsRunning share timerLock so none of them sees the timer field half replaced. When
 * the timer fires, Expired logs the alert and shows a message box on a task, so the timer callback
 * does not wait for the user. It also sends an email when SMTP is on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Trunking_Recorder
{
    /// <summary>
    /// Raises the no-call alert when no call was saved for a number of minutes: once per silent
    /// period, armed again by the next Reset.
    /// </summary>
    public class Watchdog
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object timerLock = new object();
        private Timer timer;
        private int minutes;
        private string name;

        public bool IsRunning()
        {
            lock (timerLock)
            {
                return timer != null;
            }
        }

        public void Start(int Minutes, string Name)
        {
            lock (timerLock)
            {
                // Minutes and name are kept for Reset and for the alert text.
                minutes = Minutes;
                name = Name;
                if (timer != null)
                {
                    // Disposing the old timer before replacing it means a second Start never
                    // leaves two timers to fire.
                    timer.Dispose();
                }
                // A due time of the full period with an infinite repeat period makes it fire once;
                // Start(30, ...) fires after 30 minutes and not again until re-armed.
                timer = new Timer(Expired, null, TimeSpan.FromMinutes(minutes), Timeout.InfiniteTimeSpan);
            }
        }

        // Called after every saved or dropped call; does nothing when not running
        public void Reset()
        {
            lock (timerLock)
            {
                if (timer != null)
                {
                    // Change re-arms the timer even after it has already fired, which is how the
                    // alert comes back after the next silent period.
                    timer.Change(TimeSpan.FromMinutes(minutes), Timeout.InfiniteTimeSpan);
                }
            }
        }

        public void Stop()
        {
            lock (timerLock)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    // Clearing the field makes IsRunning false and turns later Reset calls into
                    // no-ops.
                    timer = null;
                }
            }
        }

        private void Expired(object state)
        {
            log.WarnFormat("No calls from {0} in the last {1} minutes, please check that {0} is running and set up correctly", name, minutes);
            Task.Factory.StartNew(() =>
            {
                MessageBox.Show(string.Format("No calls have been received from {0} in the last {1} minutes.\n\nPlease check that {0} is running and set up correctly.", name, minutes), "No calls received", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
            if (Settings.SMTPEnabled)
            {
                // Only a failed send is logged; the continuation reports the first inner exception
                // of the faulted task.
                new EmailNotification().SendNoCallAlertEmail(name, minutes).ContinueWith(t => log.ErrorFormat("Error sending no call alert email: {0}", t.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }
}
