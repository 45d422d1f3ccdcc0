/*
 * Tests the web server helpers: MIME lookup, mapping request paths into the audio folder, building
 * the JSON call item, formatting ids, and splitting a multipart upload into named fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    public class WebServerTests
    {
        [Fact]
        public void GetMimeType_GivesTheMediaTypesAndAFallback()
        {
            Assert.Equal("audio/mpeg", WebServer.GetMimeType(".mp3"));
            // Extension matching ignores case. An unknown or null extension falls back to
            // application/octet-stream.
            Assert.Equal("audio/wav", WebServer.GetMimeType(".WAV"));
            Assert.Equal("text/html", WebServer.GetMimeType(".html"));
            Assert.Equal("application/octet-stream", WebServer.GetMimeType(".xyz"));
            Assert.Equal("application/octet-stream", WebServer.GetMimeType(null));
        }

        [Fact]
        public void LocalPath_KeepsMediaInsideTheAudioFolder()
        {
            string Folder = Path.Combine(Path.GetTempPath(), "audio");
            // The request path is URL-decoded and its parts are joined under the folder, so %20
            // becomes a space and %2B a plus.
            Assert.Equal(Path.Combine(Folder, "2024", "a b+c.mp3"), WebServer.LocalPath(Folder, "/2024/a%20b%2Bc.mp3"));
            // Climbing out with .., even when percent-encoded, is refused. audio2 starts with the
            // folder's own name, so a plain prefix check on the string would let it through. The
            // bare root names no file and is refused too.
            Assert.Null(WebServer.LocalPath(Folder, "/../secret.txt"));
            Assert.Null(WebServer.LocalPath(Folder, "/%2e%2e/%2e%2e/secret.txt"));
            Assert.Null(WebServer.LocalPath(Folder, "/../audio2/x.mp3"));
            Assert.Null(WebServer.LocalPath(Folder, "/"));
        }

        [Fact]
        public void BroadcastMessage_CarriesTheRowIdentityColumnsAndMediaLink()
        {
            RecordingDatabase Call = new RecordingDatabase
            {
                CallID = 42,
                CallText = "units respond",
                Filename = Path.Combine("2024", "tg 1234+x.mp3"),
                StartTime = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                CallDuration = 2.26,
                TalkGroupInfo = new talkgroup { targetid = "1234", targetlabel = "Fire", sourceid = "255", systemid = "BEE00123" }
            };

            // The second argument 1 makes ids come out as FormatID mode 1 gives them, in hex.
            JObject Message = JObject.Parse(JsonConvert.SerializeObject(new WebServer.SocketMessage { type = "call", call = WebServer.ToCallItem(Call, 1) }));

            Assert.Equal("call", (string)Message["type"]);
            JObject Item = (JObject)Message["call"];
            Assert.Equal(42, (long)Item["CallID"]);
            // StartTime is sent as Unix epoch milliseconds of the UTC start.
            Assert.Equal(1704164645000, (long)Item["StartTime"]);
            // 1234 becomes 4D2 and 255 becomes FF, while the non-decimal system id passes through
            // unchanged.
            Assert.Equal("4D2", (string)Item["Target"]);
            Assert.Equal("FF", (string)Item["Source"]);
            Assert.Equal("BEE00123", (string)Item["SystemID"]);
            Assert.Equal("Fire", (string)Item["TargetLabel"]);
            // CallLength rounds 2.26 to one decimal.
            Assert.Equal(2.3, (double)Item["CallLength"]);
            Assert.Equal("units respond", (string)Item["CallText"]);
            // The media link is relative, and each path part is escaped.
            Assert.Equal("/media/2024/tg%201234%2Bx.mp3", (string)Item["AudioFilename"]);
            // Counting all 23 properties catches any member added to or dropped from the item.
            Assert.Equal(23, Item.Count);
        }

        [Fact]
        public void FormatID_ShowsDecimalHexAndFleet()
        {
            // Mode 0 keeps decimal and mode 1 gives hex. Mode 2 gives the 09-102 form only when
            // the third argument is true. Text that isn't decimal, like BEE00, is returned as it
            // is.
            Assert.Equal("1234", WebServer.FormatID("1234", 0, true));
            Assert.Equal("4D2", WebServer.FormatID("1234", 1, true));
            Assert.Equal("09-102", WebServer.FormatID("1234", 2, true));
            Assert.Equal("1234", WebServer.FormatID("1234", 2, false));
            Assert.Equal("BEE00", WebServer.FormatID("BEE00", 1, true));
        }

        [Fact]
        public void ReadMultipart_ReadsTheCallUploadFields()
        {
            RecordingDatabase Sent = new RecordingDatabase { StartTime = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), CallDuration = 3.5, TalkGroupInfo = new talkgroup { targetid = "100", sourceid = "7" } };
            byte[] Audio = { 0xFF, 0xFB, 0x0D, 0x0A, 0x2D, 0x2D, 0x00 };
            MemoryStream Body = new MemoryStream();
            Action<string> Text = s => { byte[] b = Encoding.UTF8.GetBytes(s); Body.Write(b, 0, b.Length); };
            // The content type quotes the boundary XyZ. The key part has an unquoted name and no
            // filename.
            Text("--XyZ\r\nContent-Disposition: form-data; name=key\r\n\r\nsecret-key\r\n");
            Text("--XyZ\r\nContent-Disposition: form-data; name=\"call\"\r\nContent-Type: application/json\r\n\r\n" + JsonConvert.SerializeObject(Sent) + "\r\n");
            Text("--XyZ\r\nContent-Disposition: form-data; name=\"audio\"; filename=\"call 1.mp3\"\r\nContent-Type: audio/mpeg\r\n\r\n");
            Body.Write(Audio, 0, Audio.Length);
            Text("\r\n--XyZ--\r\n");

            // Each field maps its part name to its filename, or null without one, and its raw body
            // bytes.
            Dictionary<string, KeyValuePair<string, byte[]>> Fields = WebServer.ReadMultipart(Body.ToArray(), "multipart/form-data; boundary=\"XyZ\"");

            Assert.Equal("secret-key", Encoding.UTF8.GetString(Fields["key"].Value));
            Assert.Null(Fields["key"].Key);
            Assert.Equal("call 1.mp3", Fields["audio"].Key);
            // The audio bytes must come back exactly as written.
            Assert.Equal(Audio, Fields["audio"].Value);
            RecordingDatabase Received = JsonConvert.DeserializeObject<RecordingDatabase>(Encoding.UTF8.GetString(Fields["call"].Value));
            Assert.Equal("100", Received.TalkGroupInfo.targetid);
            Assert.Equal("7", Received.TalkGroupInfo.sourceid);
            // The call JSON survives the upload, including the ids and the UTC start time.
            Assert.Equal(Sent.StartTime, Received.StartTime);
        }
    }
}
