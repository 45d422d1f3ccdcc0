/*
 * Checks when a notification rule is due, and how links to recordings are built.
 */
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    public class NotificationTests
    {
        [Fact]
        public void IsDue_NeedsCallMinTimeAndHoldTimeSinceLastSend()
        {
            var Rule = new Notifications.CallNotification { CallMinTime = 5, HoldTime = 60, LastSentTime = 1000 };
            // Both CallDuration ≥ CallMinTime and now − LastSentTime ≥ HoldTime must hold. 1060 −
            // 1000 = 60 passes, while a 4.9 duration or a 59 gap fails.
            Assert.True(Notifications.IsDue(Rule, new RecordingDatabase { CallDuration = 5 }, 1060));
            Assert.False(Notifications.IsDue(Rule, new RecordingDatabase { CallDuration = 4.9 }, 1060));
            Assert.False(Notifications.IsDue(Rule, new RecordingDatabase { CallDuration = 5 }, 1059));
        }

        [Fact]
        public void CallLink_EscapesEachPartUnderMedia_AndIsNullWithoutPublicURL()
        {
            // The name is split at the backslash, and each part is escaped on its own under
            // media/.
            Assert.Equal("https://h/tr/media/2024/a%2Bb%20c.mp3", Notifications.CallLink("https://h/tr/", "2024\\a+b c.mp3"));
            Assert.Null(Notifications.CallLink("", "a.mp3"));
        }
    }
}
