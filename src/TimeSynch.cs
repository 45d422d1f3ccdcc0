/*
 * Keeps an NTP-derived correction for the system clock and schedules repeat synchronisations.
 * NTPSync queries the configured server, stores the server's correction offset, and doubles or
 * halves RenewalSec depending on whether that offset moved by less than a second. A static timer
 * is created and wired when the class is first used, and runs only after StartTimer; each tick
 * fires TimerElapsed after RenewalSec, clamped to 10–360 minutes. A system clock change re-arms
 * the timer and can force a sync. Now and UtcNow add the stored offset to the system clock, and
 * the string properties expose the last packet's figures.
 */
using GuerrillaNtp;
using log4net;
using Microsoft.Win32;
using System;
using System.Net;
using System.Reflection;
using System.Timers;

namespace Trunking_Recorder
{
    class TimeSynch
    {
        private const int MinMinute = 10;
        private const int MaxMinute = 360;
        /// <summary>
        /// Seconds between scheduled syncs. NTPSync doubles or halves it, and GetSleepTime clamps
        /// it to 600..21600 before use, so between ticks it can sit outside that range.
        /// </summary>
        private static int RenewalSec = 600;
        /// <summary>
        /// Next scheduled sync in corrected local time; only GetSleepTime(true) moves it.
        /// </summary>
        private static DateTime RenewalTime;
        /// <summary>
        /// Corrected time of the last successful query. It starts at DateTime.MinValue, so the
        /// first NTPSync or clock-change check sees a huge gap and queries.
        /// </summary>
        private static DateTime LastRenewalTime;
        private static Random RandomGen = new Random();
        private static bool SynchStatus = false;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static object TimeSyncRenewalLock = new object();

        // Timer variables and code
        public static event EventHandler<EventArgs> TimerElapsed;
        /// <summary>
        /// Runs during static field setup, after the lock and RenewalSec above. GetSleepTime(true)
        /// therefore sets the first RenewalTime 600 seconds out and returns 600000 ms. Moving
        /// TimeSyncRenewalLock below this line would make its lock use null.
        /// </summary>
        static Timer timer = new Timer(GetSleepTime(true));     
        private static NtpPacket NTPPacket;
        private static TimeSpan NTPOffset;

        static TimeSynch()
        {
            log.DebugFormat("Creating TimeSync Renewal timer");
            timer.Elapsed += new ElapsedEventHandler((s, e) =>
            {
                // Each tick schedules the next one first. RenewalTime advances by the clamped
                // RenewalSec from now, so a value changed by the previous NTPSync takes effect
                // here.
                timer.Interval = GetSleepTime(true);
                if (timer.Interval < Convert.ToInt32(TimeSpan.FromMinutes(1).TotalMilliseconds))
                {
                    log.WarnFormat("TimeSync Renewal timer was early.");
                }
                else
                {
                    OnTimerElapsed();
                }
            }); 
            SystemEvents.TimeChanged += OnSystemTimeChanged;
        }

        /// <summary>
        /// True when at least one handler is attached to TimerElapsed.
        /// </summary>
        public static bool Subsribed()
        {
            if (TimerElapsed == null)
                return false;
            else
                return true;
        }

        public static void StopTimer()
        {
            log.DebugFormat("Stopping TimeSync Renewal timer");
            timer.Stop();
        }

        public static void StartTimer()
        {
            log.DebugFormat("Starting TimeSync Renewal timer");
            timer.Start(); 
        }

        public static void ResetTimer()
        {
            log.DebugFormat("Resetting TimeSync Renewal timer");
            // Re-arms for the time left until the existing RenewalTime without moving it, never
            // less than ten minutes.
            timer.Interval = GetSleepTime(false);
        }

        /// <summary>
        /// Returns milliseconds until RenewalTime. With IncrementTime true it first clamps
        /// RenewalSec and sets RenewalTime to now plus RenewalSec, so RenewalSec 1200 gives
        /// 1200000.
        /// </summary>
        private static double GetSleepTime(bool IncrementTime)
        {
            lock (TimeSyncRenewalLock)
            {
                double RetValue;
                DateTime currentTime = Now;
                if (IncrementTime == true) // Calculate next renewal time
                {
                    if (RenewalSec > MaxMinute * 60)
                    {
                        RenewalSec = MaxMinute * 60;
                    }
                    else if (RenewalSec < MinMinute * 60)
                    {
                        RenewalSec = MinMinute * 60;
                    }
                    RenewalTime = currentTime.AddSeconds(RenewalSec);
                }

                log.DebugFormat("Setting TimeSync Renewal timer to {0}", RenewalTime.ToString("MM/dd/yyyy hh:mm tt"));

                RetValue = (RenewalTime - currentTime).TotalMilliseconds;

                // Floor at MinMinute: a RenewalTime three minutes away, or already past, still
                // yields 600000, while RenewalTime itself stays earlier.
                if (RetValue < TimeSpan.FromMinutes(MinMinute).TotalMilliseconds)
                {
                    RetValue = TimeSpan.FromMinutes(MinMinute).TotalMilliseconds;
                }

                return RetValue;
            }
        }

        private static void OnTimerElapsed()
        {
            log.DebugFormat("Running TimeSync Renewal process");
            // Raised with null sender and null args; nothing happens without subscribers.
            TimerElapsed?.Invoke(null, null);
        }

        private static void OnSystemTimeChanged(object sender, EventArgs e)
        {
            log.DebugFormat("Server time changed, updating TimeSync Renewal timer");
            // The wall clock moved, so the wait until the unchanged RenewalTime is recomputed from
            // the new clock.
            timer.Interval = GetSleepTime(false);

            // If time difference is too large recalculate
            double timeDiff = (Now - LastRenewalTime).TotalSeconds;
            // Queries again when the corrected time is more than ten minutes from LastRenewalTime
            // in either direction. This also holds before any sync.
            if (Math.Abs(timeDiff) > TimeSpan.FromMinutes(MinMinute).TotalSeconds)
            {
                log.InfoFormat("Server time changed, updating time offset");
                NTPSync();
            }
        }

        public static TimeSpan offset
        {
            get { return NTPOffset; }
        }

        /// <summary>
        /// Queries only if the last success was more than 590 seconds away in either direction,
        /// then adapts RenewalSec for the next tick; it does not re-arm the timer itself.
        /// </summary>
        public static void NTPSync()
        {
            try
            {
                if (Settings.NTPServerName.Length > 0)
                {
                    double timeDiff = (Now - LastRenewalTime).TotalSeconds;
                    if (Math.Abs(timeDiff) > TimeSpan.FromMinutes(9).TotalSeconds + TimeSpan.FromSeconds(50).TotalSeconds)
                    {
                        // Uses the first address DNS returns, on NTP port 123; any failure here or
                        // in the query lands in the catch below.
                        using (NtpClient client = new NtpClient(Dns.GetHostAddresses(Settings.NTPServerName)[0], 123))
                        {
                            log.DebugFormat("Getting NTP Server time");                           
                            NTPPacket = client.Query();
                            TimeSpan NTPCorrectionOffset = NTPPacket.CorrectionOffset;
                            // How far the offset moved since the previous sync; the first sync
                            // compares against zero.
                            TimeSpan difference = NTPOffset - NTPCorrectionOffset;
                            // Stable means strictly between 0 and 1000 ms either way. For example,
                            // 600 s doubles to 1200, and 21600 doubles to 43200, which is clamped
                            // back to 21600. Otherwise it halves, floored at 600.
                            if ((difference.TotalMilliseconds > 0 && difference.TotalMilliseconds < 1000) || (difference.TotalMilliseconds < 0 && difference.TotalMilliseconds > -1000))
                            {
                                RenewalSec = RenewalSec * 2;
                                log.DebugFormat("Server time sync is stable, new renewal seconds is '{0}'", RenewalSec);
                                if (RenewalSec > MaxMinute * 60)
                                {
                                    RenewalSec = MaxMinute * 60;
                                }
                            }
                            else
                            {                              
                                RenewalSec = RenewalSec / 2;
                                log.DebugFormat("Server time sync is not stable, new renewal seconds is '{0}'", RenewalSec);
                                if (RenewalSec < MinMinute * 60)
                                {
                                    RenewalSec = MinMinute * 60;
                                }
                            }
                            // Assigned before LastRenewalTime so that timestamp already includes
                            // the new offset.
                            NTPOffset = NTPCorrectionOffset;
                            SynchStatus = true;
                            LastRenewalTime = Now;
                            log.InfoFormat("Server time synced, new offset is {0}ms", NTPOffset.TotalMilliseconds);
                        }
                    }
                    else
                    {
                        // Skipping leaves RenewalSec and the offset unchanged.
                        log.ErrorFormat("Server time was synced just '{0}' seconds ago and will be skipped", Math.Abs(timeDiff));
                    }
                }
                else
                {
                    log.ErrorFormat("NTP Server name is not set, skipping time sync");
                    // Backs off without a server; GetSleepTime clamps the value when it next uses
                    // it.
                    RenewalSec = RenewalSec * 2;
                }
            }
            catch (Exception Ex)
            {
                log.ErrorFormat("Server time synced failed, Error: '{0}'", Ex.Message);
                // Now falls back to the uncorrected clock and Synched reports false; NTPPacket is
                // not cleared.
                NTPOffset = TimeSpan.Zero;
                SynchStatus = false;
                RenewalSec = RenewalSec * 2;
            }
        }

        public static bool Synched
        {
            get
            {
                return SynchStatus;
            }
        }

        public static string OffsetSec
        {
            get
            {
                return String.Format("{0} seconds", NTPOffset.TotalSeconds.ToString());
            }
        }

        public static string ServerStratum
        {
            get
            {
                // Empty until a query has returned a packet. Because a later failure keeps the
                // packet, these figures can outlast Synched.
                if(NTPPacket != null)
                    return NTPPacket.Stratum.ToString();
                else
                    return "";
            }
        }

        public static string ServerPrecision
        {
            get
            {
                if (NTPPacket != null)
                    return NTPPacket.Precision.ToString();
                else
                    return "";
            }
        }

        public static string RoundTripTime
        {
            get
            {
                if (NTPPacket != null)
                    return string.Format("{0} milliseconds", NTPPacket.RoundTripTime.TotalMilliseconds);
                else
                    return "";
            }
        }

        public static string NextSynchTime
        {
            get
            {
                return RenewalTime.ToLocalTime().ToString("MM/dd/yyyy hh:mmtt");
            }
        }

        public static DateTime Now
        {
            get
            {
                // System clock plus the stored offset, which is zero before a sync or after a
                // failure.
                return DateTime.Now + NTPOffset;
            }
        }

        public static DateTime UtcNow
        {
            get
            {
                return DateTime.UtcNow + NTPOffset;
            }
        }
    }
}
