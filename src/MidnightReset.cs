using System;
using System.Timers;
using Microsoft.Win32;

namespace Trunking_Recorder
{
    internal static class MidnightReset
    {
        private static Timer timer;

        static MidnightReset()
        {
            // Fires an event at midnight and updates the interval for the timer to ensure
            // it stays 100% accurate
            timer = new Timer(GetSleepTime());
            // Interval is reset on every tick because the timer keeps its previous interval, and
            // day lengths differ across DST changes.
            timer.Elapsed += (s, e) =>
            {
                // Update the interval so it fires at the same time each day
                timer.Interval = GetSleepTime();
                OnDayChanged();
            };
            SystemEvents.TimeChanged += new EventHandler(OnSystemTimeChanged);
        }

        public static event EventHandler<EventArgs> DayChanged;

        //determine if anyone is using our timer, and only then should we run it
        public static bool Subsribed()
        {
            if (DayChanged != null)
            {
                return true;
            }
            return false;
        }

        //Stop the timer
        public static void StopTimer()
        {
            timer.Stop();
        }

        //Start the timer
        public static void StartTimer()
        {
            timer.Start();
        }

        private static double GetSleepTime()
        {
            // Local midnight at the start of tomorrow, taken from the same clock as "now",
            // TimeSynch.Now.
            var midnight = TimeSynch.Now.Date.AddDays(1);

            TimeSpan timeSpan = midnight - TimeSynch.Now;
            double sleepTime = timeSpan.TotalMilliseconds;
            // The extra second puts the tick just after midnight, so TimeSynch.Now already reads
            // the new day when it fires.
            sleepTime += 1000;
            return sleepTime;
        }

        //We got the event call, pass the event on if needed
        private static void OnDayChanged()
        {
            EventHandler<EventArgs> handler = DayChanged;
            if (handler != null)
                handler(null, null);
        }

        //System time changed, recalculate the interval
        private static void OnSystemTimeChanged(object sender, EventArgs e)
        {
			// Cached culture data is cleared first so that time zone or format changes take effect.
			// Casting to int drops the fraction; it only fails if the gap exceeds about 24 days.
			System.Globalization.CultureInfo.CurrentCulture.ClearCachedData();
			timer.Interval = ((int)GetSleepTime());     //change the interval
		}
    }
}
