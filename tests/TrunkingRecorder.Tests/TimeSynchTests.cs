/*
 * Tests the timers that depend on the network time sync. TimeSynch is found by name, and its
 * private static members are reached by reflection. One test checks the limits on the renewal
 * interval. The other checks that the midnight timer counts on the synced clock.
 */
using System;
using System.Reflection;
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    public class TimeSynchTests
    {
        private static readonly Type TimeSynchType = typeof(MidnightReset).Assembly.GetType("Trunking_Recorder.TimeSynch");

        private static double NextSync(int RenewalSec)
        {
            // Sets the static RenewalSec, then asks GetSleepTime(true) for the next delay.
            TimeSynchType.GetField("RenewalSec", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, RenewalSec);
            return (double)TimeSynchType.GetMethod("GetSleepTime", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { true });
        }

        [Fact]
        public void Timer_KeepsTheSyncIntervalBetween10And360Minutes()
        {
            try
            {
                // 2400 seconds gives 40 minutes, which is inside the range. 60 seconds is raised
                // to the 10-minute floor.
                Assert.Equal(TimeSpan.FromMinutes(40).TotalMilliseconds, NextSync(2400), 0);
                // Doubled past the cap after failed syncs
                Assert.Equal(TimeSpan.FromMinutes(360).TotalMilliseconds, NextSync(86400), 0);
                Assert.Equal(TimeSpan.FromMinutes(10).TotalMilliseconds, NextSync(60), 0);
            }
            finally
            {
                // Restores RenewalSec so that later tests don't see the changed static value.
                NextSync(600);
            }
        }

        [Fact]
        public void MidnightTimer_CountsToMidnightOnTheSyncedClock()
        {
            FieldInfo Offset = TimeSynchType.GetField("NTPOffset", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // The synced clock has passed midnight while the system clock has not
                Offset.SetValue(null, DateTime.Today.AddDays(1).AddSeconds(30) - DateTime.Now);
                // Counting from the synced time, 30 seconds past midnight, to the following
                // midnight gives just under 24 hours.
                double Sleep = (double)typeof(MidnightReset).GetMethod("GetSleepTime", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Assert.InRange(Sleep, TimeSpan.FromHours(23).TotalMilliseconds, TimeSpan.FromHours(24).TotalMilliseconds + 1000);
            }
            finally
            {
                // Zeroes the offset again, because it is static and shared with other tests.
                Offset.SetValue(null, TimeSpan.Zero);
            }
        }
    }
}
