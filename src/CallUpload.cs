/*
 * Uploads recorded calls to one configured destination from a background worker. CallStreams hands
 * each finished call to AddCall, which drops it unless this upload is enabled and matches the
 * call's system and site, and otherwise queues it. Start runs as the worker's DoWork body, polls
 * the queue and passes each due call to Upload. Upload builds the request for the destination type
 * through Post and Send. Send applies the shared Polly retry policy and the current tokenSource
 * token. ShowStatus totals the queues of all uploads for the status bar.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;

namespace Trunking_Recorder
{
    /// <summary>
    /// One call upload target: sends its queued calls per Settings.CallUploadSettings(CallUploadID). Type 1
    /// Broadcastify Calls, 2 another Trunking Recorder, 3 Rdio Scanner.
    /// </summary>
    public class CallUpload
    {
        /// <summary>
        /// The per-attempt request timeout, as in Transcribe.
        /// </summary>
        private const int TimeoutMS = 30000;
        /// <summary>
        /// Counts retries after the first try, so a call gets at most three attempts. With the 30
        /// second timeout, one call can hold the worker for about 96 seconds (3 × 30 + 2 + 4) plus
        /// up to 2 seconds of jitter.
        /// </summary>
        private const int RetryCount = 2;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Taken from the assembly that holds WebServer and sent in the User-Agent header of every
        /// request.
        /// </summary>
        private static string TRVersion = typeof(WebServer).Assembly.GetName().Version.ToString();
        /// <summary>
        /// Shared by every upload to produce the 0 to 999 ms of retry jitter.
        /// </summary>
        private static Random RandomGen = new Random();

        //Time between retries: 0-1 seconds + 2 then 4 seconds; only timeouts and Settings.httpStatusCodesToRetry are retried
        private static RetryPolicy<RestResponse> RetryPolicy = Policy
            .HandleResult<RestResponse>(response => response != null && (response.ResponseStatus == ResponseStatus.TimedOut || Settings.httpStatusCodesToRetry.Contains(response.StatusCode)))
            .WaitAndRetry(RetryCount,
                    retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)) + TimeSpan.FromMilliseconds(RandomGen.Next(0, 1000)),
                    (result, timeSpan, retryCount, context) =>
                    {
                        // The handle predicate rejects null responses, so result.Result is always
                        // a response here and never an exception.
                        log.Info($"Call upload request failed with status code '{result.Result.StatusCode}', status '{result.Result.ResponseStatus}'. Waiting {timeSpan.TotalSeconds} seconds before next retry, retry attempt {retryCount}");
                    }
            );

        /// <summary>
        /// Used as the key into Settings.CallUploadSettings, so each lookup reads the current
        /// setting for this ID.
        /// </summary>
        public int CallUploadID { get; private set; }

        public BackgroundWorker CallUploadBW { get; set; } = new BackgroundWorker();

        public bool Starting { get; set; }

        /// <summary>
        /// Send reads this field at call time and hands its token to
        /// ProcessUtilities.ExecuteWithPolicy, so requests use the source that Start created last.
        /// </summary>
        public CancellationTokenSource tokenSource = new CancellationTokenSource();

        /// <summary>
        /// Holds the calls waiting to be sent. AddCall fills it, Start takes from it, Clear empties
        /// it, and Calls copies it for the status count.
        /// </summary>
        private CallQueue Queue = new CallQueue();

        public CallUpload(int CallUploadID)
        {
            this.CallUploadID = CallUploadID;
        }

        /// <summary>
        /// The DoWork body: uploads each call as it becomes due until the worker is cancelled.
        /// </summary>
        public void Start(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            // Specify that the background task should be cancellable
            worker.WorkerSupportsCancellation = true;
            // A cancelled source cannot be used again, so each run gets a new one
            tokenSource = new CancellationTokenSource();

            // Read once per run, so edits to this upload's setting reach the loop only after the
            // worker is started again. AddCall, by contrast, reads the setting fresh for each
            // call.
            Settings.CallUploadSetting Setting = Settings.CallUploadSettings(CallUploadID);
            log.Info($"Starting call upload ({CallUploadID}) of type {Setting.Type}");
            CallStreams.AppWindow.IsCallUploading = true;

            while (!worker.CancellationPending)
            {
                // Gets the delay and lockout minutes and returns null while no queued call is due.
                // Each null costs a 300 ms sleep before the next look.
                RecordingDatabase NewCall = Queue.Next(Setting.CallDelayMin, Setting.LockoutMin);
                if (NewCall == null)
                {
                    Thread.Sleep(300);
                    continue;
                }
                // Refreshing the count before and after each upload keeps the bar current while a
                // slow upload runs.
                ShowStatus();
                Upload(Setting, NewCall);
                ShowStatus();
            }
            // Marks the run as cancelled for the completion handler; the loop only ends when
            // cancellation is pending.
            e.Cancel = true;

            log.Info($"Stopping call upload ({CallUploadID})");
            ShowStatus();
        }

        public void Clear()
        {
            Queue.Clear();
        }

        public void AddCall(RecordingDatabase Call)
        {
            Settings.CallUploadSetting Setting = Settings.CallUploadSettings(CallUploadID);
            // CallStreams hands every call to every upload, so an upload that is off keeps none
            if (Setting == null || !Setting.Enabled)
            {
                return;
            }
            // "-1" takes every system, or every site of the system
            if ((Setting.SystemID != "-1" && Setting.SystemID != Call.TalkGroupInfo.systemid) || (Setting.SiteID != "-1" && Setting.SiteID != Call.TalkGroupInfo.siteid))
            {
                return;
            }
            Queue.Add(Call, Setting.TalkgroupMode, Setting.CallUploadGroups);
        }

        public RecordingDatabase[] Calls()
        {
            return Queue.ToArray();
        }

        /// <summary>
        /// Sends one call and logs the outcome. No exception leaves this method, so a failed call
        /// is logged and the worker moves on. Type 1 needs two requests: a POST of metadata without
        /// audio, then a PUT of the file to the URL in the reply. Type 2 posts the whole call as
        /// JSON with the audio, and any other type gets the Rdio Scanner fields.
        /// </summary>
        private void Upload(Settings.CallUploadSetting Setting, RecordingDatabase NewCall)
        {
            string CallAudioFilename = Path.Combine(Settings.AudioOutputFolder, NewCall.Filename);
            talkgroup TalkGroupInfo = NewCall.TalkGroupInfo;
            RestResponse response;
            // The frequency text is MHz in the culture it was written with (a call import's may have a dot)
            bool HasFrequency = double.TryParse(TalkGroupInfo.frequency, NumberStyles.Float, CultureInfo.CurrentCulture, out double MHz) || double.TryParse(TalkGroupInfo.frequency, NumberStyles.Float, CultureInfo.InvariantCulture, out MHz);
            try
            {
                // A frequency of "851.0125" parses to 851.0125. Broadcastify gets "851.0125" and
                // Rdio Scanner gets 851012500 (Hz). Unparsable text goes to Broadcastify unchanged
                // and to Rdio Scanner as an empty string.
                if (Setting.Type == 1)
                {
                    response = Post(Settings.BroadcastifyCallURL, null, "apiKey", Setting.AuthKey, "systemId", Setting.AuthID,
                        "callDuration", NewCall.CallDuration.ToString(CultureInfo.InvariantCulture), "ts", NewCall.StartTimeEpoch.ToString(CultureInfo.InvariantCulture),
                        "tg", TalkGroupInfo.targetid, "src", TalkGroupInfo.sourceid, "freq", HasFrequency ? MHz.ToString(CultureInfo.InvariantCulture) : TalkGroupInfo.frequency, "filename", Path.GetFileName(NewCall.Filename), "enc", "mp3");
                    // The reply is "0 <url>" to PUT the audio to, or "<code> <error>"
                    string[] Reply = (response.Content ?? "").Trim().Split(new char[] { ' ' }, 2);
                    if (response.StatusCode != HttpStatusCode.OK || Reply[0] != "0" || Reply.Length < 2)
                    {
                        log.ErrorFormat("Broadcastify Calls upload ({0}) refused '{1}'. Status Code: '{2}' Reply: '{3}' Error: '{4}'", CallUploadID, NewCall.Filename, response.StatusCode, (response.Content ?? "").Trim(), response.ErrorMessage);
                        return;
                    }
                    // The PUT body is the whole file read into memory. It is declared audio/mpeg,
                    // matching the "enc" field, whatever the file's extension.
                    RestRequest request = new RestRequest { Timeout = TimeoutMS, Method = Method.Put };
                    request.AddParameter(new BodyParameter("", File.ReadAllBytes(CallAudioFilename), "audio/mpeg", DataFormat.Binary));
                    // Reply[1] is used as the complete target URL. The PUT goes through the same
                    // retry policy and token, and its response is the one judged below.
                    response = Send(Reply[1], request);
                }
                else if (Setting.Type == 2)
                {
                    // The receiving recorder gets every serialized field of the RecordingDatabase
                    // in one form value.
                    response = Post(Setting.ServerURL, CallAudioFilename, "key", Setting.AuthKey, "call", JsonConvert.SerializeObject(NewCall));
                }
                else
                {
                    // patches lists each call target after the first: targets 100, 200 and 300
                    // give "[200,300]", and a lone target gives "[]". dateTime writes StartTime
                    // with a literal Z and no conversion. Any extension other than .mp3 is
                    // labelled audio/wav.
                    response = Post(Setting.ServerURL, CallAudioFilename, "key", Setting.AuthKey, "system", Setting.AuthID, "systemLabel", TalkGroupInfo.systemlabel,
                        "site", TalkGroupInfo.siteid, "talkgroup", TalkGroupInfo.targetid, "talkgroupLabel", TalkGroupInfo.targetlabel, "talkgroupTag", TalkGroupInfo.targettag, "source", TalkGroupInfo.sourceid,
                        "frequency", HasFrequency ? Math.Round(MHz * 1000000).ToString(CultureInfo.InvariantCulture) : "",
                        "dateTime", NewCall.StartTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                        "audioName", Path.GetFileName(NewCall.Filename), "audioType", Path.GetExtension(NewCall.Filename).ToLower() == ".mp3" ? "audio/mpeg" : "audio/wav",
                        "patches", "[" + string.Join(",", TalkGroupInfo.CallTargets.Skip(1).Select(t => t.targetid)) + "]");
                }

                // Only a completed exchange with status 200 counts as sent. Anything else,
                // including the last response the retry policy gave up on, is logged as an error.
                if (response.ResponseStatus == ResponseStatus.Completed && response.StatusCode == HttpStatusCode.OK)
                {
                    log.DebugFormat("Call upload ({0}) sent '{1}', received '{2}'", CallUploadID, NewCall.Filename, (response.Content ?? "").Trim());
                }
                else
                {
                    log.ErrorFormat("Call upload ({0}) failed for '{1}'. Status Code: '{2}' Status: '{3}' Reply: '{4}' Error: '{5}'", CallUploadID, NewCall.Filename, response.StatusCode, response.ResponseStatus, (response.Content ?? "").Trim(), response.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                // Catches, among others, File.ReadAllBytes failing on a missing audio file.
                log.ErrorFormat("Call upload ({0}) failed for '{1}'. Error: '{2}'", CallUploadID, NewCall.Filename, ex.Message);
            }
        }

        /// <summary>
        /// A multipart POST of the name/value pairs in Fields, plus the audio file as "audio" when one is given.
        /// </summary>
        private RestResponse Post(string URL, string AudioFilename, params string[] Fields)
        {
            // Multipart is forced so the fields go as form parts even with no file attached, as in
            // the first Broadcastify request.
            RestRequest request = new RestRequest { Timeout = TimeoutMS, Method = Method.Post, AlwaysMultipartFormData = true };
            for (int i = 0; i < Fields.Length; i += 2)
            {
                // Fields alternate name and value; a null value is sent as an empty string.
                request.AddParameter(Fields[i], Fields[i + 1] ?? "");
            }
            if (AudioFilename != null)
            {
                request.AddFile("audio", AudioFilename, null);
            }
            return Send(URL, request);
        }

        private RestResponse Send(string URL, RestRequest request)
        {
            // Builds a new client for each request, pointed at the full URL and disposed once the
            // response is back.
            using (RestClient client = new RestClient(new RestClientOptions(URL) { UserAgent = $"Trunking Recorder/{TRVersion}" }).UseNewtonsoftJson())
            {
                return ProcessUtilities.ExecuteWithPolicy(client, request, tokenSource.Token, RetryPolicy);
            }
        }

        private static void ShowStatus()
        {
            // Counts the queued calls of every upload in CallStreams.CallUploads, not only this
            // one, because the status bar shows a single total.
            int Count = CallStreams.CallUploads.Values.Sum(u => u.Calls().Length);
            // Two uploads holding 2 and 3 calls show "Uploading 5 Call(s)". A total of zero clears
            // the text.
            CallStreams.AppWindow.StatusBarCallUploadText = Count > 0 ? $"Uploading {Count} Call(s)" : "";
        }
    }
}
