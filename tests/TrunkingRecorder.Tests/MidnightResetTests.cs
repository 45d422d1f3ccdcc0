using System;
using System.Reflection;
using System.Timers;
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
	public class MidnightResetTests
	{
		[Fact]
		public void StartTimer_AfterStopAimsAtTheNextMidnight()
		{
			Timer timer = (Timer)typeof(MidnightReset).GetField("timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			MidnightReset.StopTimer();
			// The interval a timer stopped long ago still holds
			timer.Interval = TimeSpan.FromHours(30).TotalMilliseconds;

			MidnightReset.StartTimer();
			MidnightReset.StopTimer();

			double ToMidnight = (DateTime.Today.AddDays(1) - DateTime.Now).TotalMilliseconds + 1000;
			Assert.InRange(timer.Interval, ToMidnight - 5000, ToMidnight + 5000);
		}
	}
}
