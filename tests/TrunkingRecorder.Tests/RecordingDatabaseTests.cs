/*
 * Serializes a call with Json.NET and checks which members reach the JSON. Call text, duration,
 * the receiver and the targets are kept. The call id, the file name, the epoch time and the
 * per-call talkgroup fields are left out.
 */
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    public class RecordingDatabaseTests
    {
        [Fact]
        public void Json_KeepsCallDataAndTargetsAndHidesWorkingState()
        {
            talkgroup Info = new talkgroup { action = "Listen", receiver = "R1", sourceid = "1234", systemid = "B01" };
            // targetid is expected back only as the first CallTargets entry, not as a field of its
            // own.
            Info.targetid = "100";
            Info.targetlabel = "Fire";
            RecordingDatabase Call = new RecordingDatabase { CallID = 7, Filename = "a.wav", CallText = "engine 5", TalkGroupInfo = Info, StartTime = new DateTime(2024, 1, 2, 3, 4, 5), CallDuration = 4.5 };

            JObject Json = JObject.Parse(JsonConvert.SerializeObject(Call));

            Assert.Equal("engine 5", (string)Json["CallText"]);
            Assert.Equal(4.5, (double)Json["CallDuration"]);
            Assert.Null(Json["CallID"]);
            Assert.Null(Json["Filename"]);
            Assert.Null(Json["StartTimeEpoch"]);
            JObject Group = (JObject)Json["TalkGroupInfo"];
            Assert.Equal("R1", (string)Group["receiver"]);
            Assert.Equal("100", (string)Group["CallTargets"][0]["targetid"]);
            // action is left out even though it was set on the talkgroup.
            Assert.Null(Group["action"]);
            Assert.Null(Group["targetid"]);
            Assert.Null(Group["calltargetid"]);
        }
    }
}
