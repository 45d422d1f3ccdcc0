/*
 * Feeds ParseLine single scanner output lines and checks the talkgroup it builds. Tab-separated
 * receiver, VCO and stream fields come first. Space-separated tokens then carry the system,
 * frequency, call type, label and target. A line missing a required piece makes ParseLine return
 * null.
 */
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    public class MetaDataTests
    {
        [Fact]
        public void ParseLine_MakesTheReceiverEntryRecordingReads()
        {
            talkgroup tg = MetaData.ParseLine("Scanner 1\t2\tCABLE-A Output (VB-Audio Cable A)\tV00003 B0000201 F000772090000 Listen MT Land Mobile Northwest Harris County FIRE RESPONDER R005DM RR150\r\n");

            // Recording's key: receiver + VCO, lowercase
            Assert.Equal("scanner 12", tg.receiver.ToLower() + tg.receiverVCO.ToString().ToLower());
            Assert.Equal("Listen", tg.action);
            Assert.Equal("CABLE-A Output (VB-Audio Cable A)", tg.receiverstream);
            // The system id is the B token without its letter, and the frequency is 772.09
            // formatted to five decimals. The call target joins the RR number 150 with that system
            // id.
            Assert.Equal("0000201", tg.systemid);
            Assert.Equal(772.09.ToString("0.00000"), tg.frequency);
            Assert.Equal("150--0000201", tg.calltargetid);
            Assert.Equal("Land Mobile Northwest Harris County FIRE RESPONDER", tg.targetlabel);
            Assert.Equal("", tg.sourceid);
        }

        [Fact]
        public void ParseLine_TakesTheLongestCallTypeAndAllowsNoTalkgroup()
        {
            // The action is the longest matching call type, so all three words are kept.
            Assert.Equal("Unit Call Voice", MetaData.ParseLine("R\t1\t\tV00003 B0000201 F000772090000 Unit Call Voice MT Dispatch R005DM RR150").action);

            talkgroup parked = MetaData.ParseLine("R\t1\t\tV00003 B0000201 F000772090000 End");
            Assert.Equal("End", parked.action);
            // An End line with no MT label or RR token still parses, and calltargetid stays null.
            Assert.Null(parked.calltargetid);
        }

        [Theory]
        [InlineData("V00003 B0000201 F000772090000 Listen MT Dispatch R005DM RR150")]
        [InlineData("R\tx\t\tV00003 B0000201 F000772090000 Listen MT Dispatch R005DM RR150")]
        [InlineData("R\t1\t\tV00003 B0000201 F000772090000 Talking MT Dispatch R005DM RR150")]
        [InlineData("R\t1\t\tV00003 B0000201 F000772090000 Listen MT Dispatch R005DM RX")]
        [InlineData("")]
        public void ParseLine_RejectsLinesThatNameNoReceiverCallTypeOrListenedTalkgroup(string line)
        {
            // Each line lacks one piece: the tab fields, a numeric VCO, an accepted action word,
            // or a numbered RR token.
            Assert.Null(MetaData.ParseLine(line));
        }
    }
}
