/*
 * Checks the watchdog's running state. Stop and Reset before Start leave it stopped, Reset after
 * Start keeps it running, and Stop ends it.
 */
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    public class WatchdogTests
    {
        [Fact]
        public void RunsFromStartToStop()
        {
            Watchdog watchdog = new Watchdog();
            watchdog.Stop();
            watchdog.Reset();
            Assert.False(watchdog.IsRunning());

            watchdog.Start(60, "Unitrunker");
            watchdog.Reset();
            Assert.True(watchdog.IsRunning());

            watchdog.Stop();
            Assert.False(watchdog.IsRunning());
        }
    }
}
