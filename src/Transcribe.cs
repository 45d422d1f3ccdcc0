/*
 * Queues recorded calls for speech-to-text and runs them one at a time on a BackgroundWorker
 * thread. AddCall filters each call by talkgroup, enqueues it and releases a semaphore; GetCall
 * waits on that semaphore; CallMonitor loops until cancellation and passes each call to
 * ProcessCall. ProcessCall can run Azure continuous recognition on a WAV copy of the audio and can
 * send the audio to an OpenAI-compatible Whisper endpoint. It merges the two texts, stores the
 * result and broadcasts it. The static CallLock keeps ProcessCall and the WAV cleanup in
 * CallMonitor from overlapping, so a converted WAV is not deleted while it is being read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using NAudio.Wave;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;

namespace Trunking_Recorder
{
    /// <summary>
    /// All members are static, so the queue, semaphore, talkgroup snapshot, cancellation token and
    /// CallLock are shared by every caller in the process.
    /// </summary>
    class Transcribe
    {
        /// <summary>
        /// Per-request timeout for the Whisper HTTP call, in milliseconds (30 seconds). Retries
        /// under RetryPolicy may add to the total wait.
        /// </summary>
        private const int TimeoutMS = 30000;
        /// <summary>
        /// Number of retries after the first attempt, so a failing request is sent at most three
        /// times.
        /// </summary>
        private const int RetryCount = 2;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static bool Starting = false;
        /// <summary>
        /// Texts removed from a Whisper result before the hallucination length test. Each entry is
        /// lowercased before matching. The comma, period and space entries are also removed, so the
        /// test compares only the remaining letters and digits.
        /// </summary>
        private static List<string> FilterPhraseList = new List<string> { "Thank you for watching", ",", ".", " "};
        /// <summary>
        /// Shared between AddCall (producer) and GetCall (consumer), which both lock on the queue
        /// itself. Each enqueue is paired with one Release of signal.
        /// </summary>
        private static Queue<RecordingDatabase> CallQueue = new Queue<RecordingDatabase>();
        /// <summary>
        /// The count of this semaphore tracks the number of queued calls. Its maximum is
        /// int.MaxValue, so Release does not fail under a large backlog.
        /// </summary>
        private static Semaphore signal = new Semaphore(0, int.MaxValue);
        /// <summary>
        /// Copy of the configured transcribe settings taken in Start. Only the first entry's Type
        /// and GroupMembers are used.
        /// </summary>
        private static List<Settings.CallTranscribeSetting> CallTranscribeSettings = new List<Settings.CallTranscribeSetting>();
        private static List<Settings.DBTalkgroup> TranscribeGroups = new List<Settings.DBTalkgroup>();
        /// <summary>
        /// 1 means only calls in TranscribeGroups are transcribed, and 2 means calls in
        /// TranscribeGroups are skipped. Any other value transcribes every call.
        /// </summary>
        private static int TranscribeTalkgroupMode = 0;
        private static string OpenAIWhisperAPIURL = "/audio/transcriptions";
        /// <summary>
        /// Token from tokenSource, created in Start and passed to the Whisper request execution.
        /// </summary>
        public static CancellationToken cancellationToken;
        public static CancellationTokenSource tokenSource;
        /// <summary>
        /// Version of the assembly that contains WebServer, sent in the User-Agent of Whisper
        /// requests.
        /// </summary>
        private static string TRVersion = typeof(WebServer).Assembly.GetName().Version.ToString();
        private static Random RandomGen = new Random();
        /// <summary>
        /// Binary lock (initial and maximum count 1) held for the whole of ProcessCall and around
        /// the WAV delete in CallMonitor. Without it, the monitor could delete a converted WAV
        /// while recognition was still reading it.
        /// </summary>
        private static SemaphoreSlim CallLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// JSON body of a Whisper response. Only the text field is mapped; Newtonsoft matches the
        /// lowercase JSON name to Text without regard to case.
        /// </summary>
        public class Response
        {
            public string Text { get; set; }
        }
        //Timeout: 30 seconds, Time between retries: 0-1 seconds + 2 seconds, Retries to attempt when failure: 2 retries
        private static RetryPolicy<RestResponse> RetryPolicy = Policy
            .HandleResult<RestResponse>(response =>
            {
                // A null response is never retried by the result check. Thrown WebExceptions are
                // handled separately by the Or clause below.
                if (response != null)
                {
                    if (response.ResponseStatus == ResponseStatus.TimedOut)
                    {
                        return true;
                    }
                    else
                    {
                        // Completed responses are retried only when their HTTP status is in
                        // Settings.httpStatusCodesToRetry. Any other status, including errors
                        // outside the list, is returned at once.
                        return Settings.httpStatusCodesToRetry.Contains(response.StatusCode);
                    }
                }
                else
                {
                    return false;
                }
            })
            .Or<WebException>()
            .WaitAndRetry(RetryCount,
                    retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)) + TimeSpan.FromMilliseconds(RandomGen.Next(0, 1000)),
                    (result, timeSpan, retryCount, context) =>
                    {
                        // Runs before each wait. result.Result is set for a retried response, and
                        // result.Exception is set for a retried WebException.
                        var log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                        // A retried WebException leaves result.Result null and gives result.Exception.
                        log.Info($"Call transcribe request failed with status code '{result.Result?.StatusCode}', status '{result.Result?.ResponseStatus.ToString() ?? result.Exception?.Message}'. Waiting {timeSpan.TotalSeconds} seconds before next retry, retry attempt {retryCount}");
                    }
            );

        /// <summary>
        /// DoWork handler for the transcribe worker. It creates a fresh cancellation source,
        /// snapshots the talkgroup filter from the first settings entry, then blocks inside
        /// CallMonitor until the worker is cancelled.
        /// </summary>
        public static void Start(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            // Specify that the background task should be cancellable
            worker.WorkerSupportsCancellation = true;

            // Set up cancellation token
            tokenSource = new CancellationTokenSource();
            cancellationToken = tokenSource.Token;

            // A copy is taken so later edits to Settings.CallTranscribeSettings do not change the
            // filter until the next Start.
            CallTranscribeSettings = new List<Settings.CallTranscribeSetting>(Settings.CallTranscribeSettings);
            if (CallTranscribeSettings != null)
            {
                if (CallTranscribeSettings.Count > 0)
                {
                    // Only element 0 is read. If the list is empty, the mode and group list keep
                    // whatever values they already held.
                    TranscribeTalkgroupMode = CallTranscribeSettings[0].Type;
                    TranscribeGroups = CallTranscribeSettings[0].GroupMembers;
                }
            }
            log.Info(string.Format("Starting Call Transcribe processing"));

            // Does not return until cancellation is seen in CallMonitor or GetCall.
            CallMonitor(e, worker);
        }

        /// <summary>
        /// Clears only the settings copy. TranscribeGroups and TranscribeTalkgroupMode keep their
        /// values until Start assigns them again.
        /// </summary>
        private static void Stop()
        {
            log.Info(string.Format("Stopping Call Transcribe processing"));
            CallTranscribeSettings = new List<Settings.CallTranscribeSetting>();
        }

        /// <summary>
        /// Main consumer loop. It checks cancellation, takes the next call, applies the talkgroup
        /// filter again, transcribes calls without text, and then removes any WAV left beside an
        /// MP3. It exits only when worker.CancellationPending is set, and it marks e.Cancel.
        /// </summary>
        private static void CallMonitor(DoWorkEventArgs e, BackgroundWorker worker)
        {
            while (true)
            {
                if (worker.CancellationPending)
                {
                    Stop();
                    e.Cancel = true;
                    break;
                }
                // Blocks until a call is signalled. It returns a new, blank RecordingDatabase when
                // cancellation is seen or the queue is unexpectedly empty; the null Filename
                // checks below are meant for that case.
                var NewCall = GetCall(worker);
                if (NewCall.Filename != null)
                {
                    Settings.DBTalkgroup TranscribeGroup = null;
                    if (TranscribeGroups != null)
                    {
                        // A group matches when its targetid equals the call's targetid or appears
                        // in the call's targetidlist, and it also has the same systemid and is
                        // enabled. The list is split on commas and spaces with empty entries
                        // dropped. For example, "100, 200" gives "100" and "200".
                        TranscribeGroup = TranscribeGroups.Find(f => (f.targetid == NewCall.TalkGroupInfo.targetid || NewCall.TalkGroupInfo.targetidlist.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(f.targetid)) && f.systemid == NewCall.TalkGroupInfo.systemid && f.enabled == true);
                    }

                    // The filter is applied again here because the call was queued under the group
                    // list in effect at that time, and this check uses the current
                    // TranscribeGroups.
                    Boolean TranscribeCall = true;
                    if (TranscribeTalkgroupMode == 1)
                    {
                        if (TranscribeGroup == null)
                        {
                            log.DebugFormat("NOT Transcribe new call, not in selected talkgroups '{0}-{1}' '{2}'", NewCall.TalkGroupInfo.targetid,
                                NewCall.TalkGroupInfo.targetlabel, NewCall.TalkGroupInfo.systemid);
                            TranscribeCall = false;
                        }
                    }
                    else if (TranscribeTalkgroupMode == 2)
                    {
                        if (TranscribeGroup != null)
                        {
                            log.DebugFormat("NOT Transcribe new call, in excluded talkgroup list '{0}-{1}' '{2}'", NewCall.TalkGroupInfo.targetid,
                                NewCall.TalkGroupInfo.targetlabel, NewCall.TalkGroupInfo.systemid);
                            TranscribeCall = false;
                        }
                    }

                    if (NewCall.Filename != null && TranscribeCall)
                    {
                        if (Settings.TranscribeCalls)
                        {
                            // Calls that already carry text are not sent again. The result of
                            // ProcessCall overwrites CallText, including with null or "".
                            if (NewCall.CallText == null)
                            {
                                try
                                {
                                    // Runs the async ProcessCall synchronously on the worker
                                    // thread, so calls are transcribed strictly one after another.
                                    // Any exception is logged and the loop moves on to the next
                                    // call.
                                    NewCall.CallText = ProcessCall(NewCall).GetAwaiter().GetResult();
                                }
                                catch (Exception ex)
                                {
                                    log.ErrorFormat("Call Transcribe FAILED: Exception: '{0}'", ex.Message);
                                }
                            }
                        }
                    }

                    if (NewCall.Filename != null)
                    {
                        // An MP3 source may have a WAV copy beside it, created by the Azure
                        // conversion in ProcessCall. That copy is removed here even if
                        // transcription was skipped or failed.
                        if (Path.GetExtension(NewCall.Filename).ToLower() == ".mp3")
                        {
                            var CallAudioFilenameWAV = Path.Combine(Settings.AudioOutputFolder, NewCall.Filename);
                            CallAudioFilenameWAV = Path.ChangeExtension(CallAudioFilenameWAV, "wav");
                            if (File.Exists(CallAudioFilenameWAV))
                            {
                                // Wait to request the lock
                                CallLock.Wait();
                                try
                                {
                                    // Existence is checked again after taking the lock, because
                                    // ProcessCall may have deleted the file while this thread was
                                    // waiting.
                                    if (File.Exists(CallAudioFilenameWAV))
                                    {
                                        try
                                        {
                                            File.Delete(CallAudioFilenameWAV);
                                        }
                                        catch (IOException ex)
                                        {
                                            // IOException, for example a file still held open, is
                                            // logged at debug level only; other errors are logged
                                            // as errors. Neither stops the loop.
                                            log.DebugFormat("Error deleting WAV file '{0}': '{1}'", CallAudioFilenameWAV, ex.Message);
                                        }
                                        catch (Exception ex)
                                        {
                                            log.ErrorFormat("Error deleting WAV file '{0}': '{1}'", CallAudioFilenameWAV, ex.Message);
                                        }
                                    }
                                }
                                finally
                                {
                                    // Release the lock
                                    CallLock.Release();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Producer side, called for each new recording. Nothing is queued when TranscribeCalls is
        /// off or the talkgroup filter rejects the call. The filter uses the same matching rule as
        /// CallMonitor.
        /// </summary>
        public static void AddCall(RecordingDatabase NewCall)
        {
            if (Settings.TranscribeCalls)
            {
                Settings.DBTalkgroup TranscribeGroup = null;
                if (TranscribeGroups != null)
                {
                    TranscribeGroup = TranscribeGroups.Find(f => (f.targetid == NewCall.TalkGroupInfo.targetid || NewCall.TalkGroupInfo.targetidlist.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(f.targetid)) && f.systemid == NewCall.TalkGroupInfo.systemid && f.enabled == true);
                }
                //If we are in enabled mode, require the call to be in the targetlist to be transcribed
                if (TranscribeTalkgroupMode == 1)
                {
                    if (TranscribeGroup == null)
                    {
                        log.DebugFormat("NOT Transcribe new call, not in selected talkgroups '{0}-{1}' '{2}'", NewCall.TalkGroupInfo.targetid,
                            NewCall.TalkGroupInfo.targetlabel, NewCall.TalkGroupInfo.systemid);
                        return;
                    }
                }
                else if (TranscribeTalkgroupMode == 2) //If we are in disabled mode, require the call to NOT be in the targetlist to be transcribed
                {
                    if (TranscribeGroup != null)
                    {
                        log.DebugFormat("NOT Transcribe new call, in excluded talkgroup list '{0}-{1}' '{2}'", NewCall.TalkGroupInfo.targetid,
                            NewCall.TalkGroupInfo.targetlabel, NewCall.TalkGroupInfo.systemid);
                        return;
                    }
                }

                // The item is enqueued under the lock before the semaphore is released, so a woken
                // GetCall always finds it in the queue.
                lock (CallQueue)
                {
                    CallQueue.Enqueue(NewCall);
                }
                signal.Release(1);
            }
        }

        /// <summary>
        /// Waits for a queued call in 300 ms slices so cancellation is noticed within about that
        /// time. On cancel it returns a blank RecordingDatabase instead of blocking.
        /// </summary>
        public static RecordingDatabase GetCall(BackgroundWorker worker)
        {
            while (signal.WaitOne(300, false) == false)
            {
                if (worker.CancellationPending)
                {
                    return (new RecordingDatabase());
                }
            }
            lock (CallQueue)
            {
                // A signal with an empty queue is logged as an error and produces a blank call,
                // which CallMonitor skips through its Filename checks.
                if (CallQueue.Count > 0)
                {
                    return CallQueue.Dequeue();
                }
                else
                {
                    log.Error(string.Format("No calls in Call Transcribe CallQueue"));
                    return (new RecordingDatabase());
                }
            }
        }
        /// <summary>
        /// Transcribes one call while holding CallLock. It skips calls that are too short and
        /// reuses text already stored for the same CallID. Otherwise Azure and/or Whisper run as
        /// enabled, and the Whisper text is joined after the Azure text. Non-empty text is saved to
        /// the database and broadcast. The final CallText is returned, which may be null when
        /// nothing ran.
        /// </summary>
        public static async Task<string> ProcessCall(RecordingDatabase CallInfo)
        {
            string RecText = null;
            var CallAudioFilename = "";
            var CallAudioFilenameWAV = "";
            // Completed by the Canceled or SessionStopped handler. It lets the method wait until
            // Azure has finished reading the whole file.
            var stopRecognition = new TaskCompletionSource<int>();

            // Wait to request the lock
            await CallLock.WaitAsync();

            // The status bar shows the backlog only when more than five calls are waiting;
            // otherwise the text is cleared. The queue count is read here without taking its lock.
            if (CallQueue.Count > 5)
            {
                CallStreams.AppWindow.StatusBarCallTranscribeText = String.Format("Transcribe {0} Call(s)", CallQueue.Count);
            }
            else
            {
                CallStreams.AppWindow.StatusBarCallTranscribeText = "";
            }
            try
            {
                // CallDuration is multiplied by 1000 to compare with the millisecond minimum, and
                // the comparison is strict. For example, 1.5 gives 1500, which passes a 1000 ms
                // minimum; a duration that exactly equals the minimum is skipped.
                if ((CallInfo.CallDuration * 1000) > Settings.TranscribeMinLengthMS)
                {

                    if (CallInfo.Filename != null)
                    {
                        // CallAudioFilename stays "" when Filename is null, and the File.Exists
                        // check below then reports the file as missing.
                        CallAudioFilename = Path.Combine(Settings.AudioOutputFolder, CallInfo.Filename);
                    }

                    if (Settings.DebugModeEnabled)
                    {
                        log.DebugFormat("Call Transcribe starting for Call: 'Talkgroup info = '{0}', '{1}', '{2}', '{3}-{4}', '{5}-{6}', '{7}', '{8}'",
                            CallInfo.TalkGroupInfo.systemid, CallInfo.TalkGroupInfo.frequency, CallInfo.TalkGroupInfo.receiver, CallInfo.TalkGroupInfo.targetid,
                            CallInfo.TalkGroupInfo.targetlabel, CallInfo.TalkGroupInfo.sourceid, CallInfo.TalkGroupInfo.sourcelabel, CallInfo.CallDuration,
                            CallInfo.StartTimeEpoch);
                    }

                    // Check if the call has already been transcribed. This will stop retranscibing a call when called by a PatchMonitor.
                    var RecentCall = Trunking_Recorder.Database.Manager.ListRecentCalls().FirstOrDefault(x => x.CallID == CallInfo.CallID);
                    // Existing text found in the recent-call list is reused, and both engines are
                    // skipped. The text is then returned without saving it again, because
                    // CallInfo.CallText is not set on this path.
                    if (RecentCall != null)
                    {
                        if (RecentCall.CallText != null)
                        {
                            RecText = RecentCall.CallText;
                            log.DebugFormat("Call Transcribe skipped since call has already been transcribed");
                        }
                    }

                    if (RecText == null)
                    {
                        // Starting from "" lets the Recognized handler test Length, and marks that
                        // transcription has been attempted.
                        RecText = "";
                        if (File.Exists(CallAudioFilename))
                        {
                            //Azure STT
                            if (Settings.TranscribeAzureEnabled)
                            {
                                // Both a subscription key and a region are needed before Azure is
                                // tried. An empty value only logs an error, and Whisper can still
                                // run.
                                if (Settings.TranscribeAzureSubKey.Length > 0 && Settings.TranscribeAzureRegion.Length > 0)
                                {
                                    //Check if the file is wav, if so use it, else convert it
                                    if (Path.GetExtension(CallAudioFilename).ToLower() == ".wav")
                                    {
                                        // A WAV source is used directly, and the deletion step
                                        // below leaves it in place.
                                        CallAudioFilenameWAV = CallAudioFilename;
                                    }
                                    else
                                    {
                                        //We need to make a WAV file
                                        CallAudioFilenameWAV = Path.ChangeExtension(CallAudioFilename, "wav");
                                    }

                                    //Convert any of the file to wav.
                                    if(!File.Exists(CallAudioFilenameWAV))
                                    {
                                        try
                                        {
                                            // requires Microsoft Media Player 10 or above installed
                                            using (var reader = new MediaFoundationReader(CallAudioFilename))
                                            {
                                                // MediaFoundationReader decodes the source audio,
                                                // and CreateWaveFile writes the whole stream as PCM
                                                // WAV next to it.
                                                WaveFileWriter.CreateWaveFile(CallAudioFilenameWAV, reader);
                                            }
                                            log.DebugFormat("Converted Call Audio to WAV File '{0}'", CallAudioFilenameWAV);
                                        }
                                        catch (Exception ex)
                                        {
                                            log.ErrorFormat("Converting Call Audio to WAV File failed '{0}' Error:'{1}'", CallAudioFilenameWAV, ex.Message);
                                        }
                                    }

                                    SpeechConfig AzureSpeechConfig;
                                    try
                                    {
                                        // Building the config loads the Speech SDK native library,
                                        // which is why a missing native dependency surfaces here
                                        // as DllNotFoundException.
                                        AzureSpeechConfig = SpeechConfig.FromSubscription(Settings.TranscribeAzureSubKey, Settings.TranscribeAzureRegion);
                                        // An empty EndpointId or language keeps the SDK defaults.
                                        if (Settings.TranscribeAzureEndpoint.Length > 0) //blank is the default endpoint
                                        {
                                            AzureSpeechConfig.EndpointId = Settings.TranscribeAzureEndpoint;
                                        }
                                        if (Settings.TranscribeAzureLanguage.Length > 0) //blank is the default language
                                        {
                                            AzureSpeechConfig.SpeechRecognitionLanguage = Settings.TranscribeAzureLanguage;
                                        }
                                    }
                                    catch (DllNotFoundException ex)
                                    {
                                        log.ErrorFormat("Microsoft Visual C++ 2019 Redistributable 64-bit not installed. Azure Call Speech-to-text transcribe cannot be completed Error:{0}", ex.Message);
                                        // Returning here still runs the finally block, so CallLock
                                        // is released; Whisper is not tried on this path.
                                        return "";
                                    }

                                    using (var audioInput = AudioConfig.FromWavFileInput(CallAudioFilenameWAV))
                                    {
                                        using (var recognizer = new SpeechRecognizer(AzureSpeechConfig, audioInput))
                                        {
                                            // The phrase list biases recognition toward known
                                            // names: each non-empty patch target label, the source
                                            // label, then every configured phrase. A failure while
                                            // adding phrases is logged, and recognition still
                                            // runs.
                                            var phraseList = PhraseListGrammar.FromRecognizer(recognizer);
                                            try
                                            {
                                                foreach (CallTarget PatchTarget in CallInfo.TalkGroupInfo.CallTargets)
                                                {
                                                    if (PatchTarget.targetlabel != null)
                                                    {
                                                        if (PatchTarget.targetlabel.Length > 0)
                                                        {
                                                            phraseList.AddPhrase(PatchTarget.targetlabel);
                                                        }
                                                    }
                                                }
                                                if (CallInfo.TalkGroupInfo.sourcelabel != null)
                                                {
                                                    if (CallInfo.TalkGroupInfo.sourcelabel.Length > 0)
                                                    {
                                                        phraseList.AddPhrase(CallInfo.TalkGroupInfo.sourcelabel);
                                                    }
                                                }

                                                var TranscribePhrases = Settings.TranscribePhrases;
                                                if (TranscribePhrases.Count > 0)
                                                {
                                                    foreach (var Phrase in TranscribePhrases)
                                                    {
                                                        phraseList.AddPhrase(Phrase.Text);
                                                    }
                                                }
                                                else
                                                {
                                                    log.DebugFormat("No Call Speech-to-text keyword phrases set.");
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                log.ErrorFormat("Error processing Azure Call Speech-to-text transcribe Phrases. Error:'{0}'", ex.Message);
                                            }

                                            // Subscribes to events.
                                            recognizer.Recognizing += (s, e) =>
                                            {
                                                log.DebugFormat("Azure Call Speech-to-text transcribe recognizing text. '{0}'", e.Result.Text);
                                            };

                                            // Each recognized segment is appended on a new line.
                                            // For example, segments "unit one" and "en route" give
                                            // "unit one" + newline + "en route". NoMatch segments
                                            // add nothing.
                                            recognizer.Recognized += (s, e) =>
                                            {
                                                if (e.Result.Reason == ResultReason.RecognizedSpeech)
                                                {
                                                    log.DebugFormat("Azure Call Speech-to-text transcribe recognized the following text. '{0}'", e.Result.Text);
                                                    if (RecText.Length > 0)
                                                    {
                                                        RecText = $"{RecText}{Environment.NewLine}{e.Result.Text}";
                                                    }
                                                    else
                                                    {
                                                        RecText = $"{e.Result.Text}";
                                                    }
                                                }
                                                else if (e.Result.Reason == ResultReason.NoMatch)
                                                {
                                                    log.InfoFormat("Azure Call Speech-to-text transcribe did not recognize text.");
                                                }
                                            };

                                            recognizer.Canceled += (s, e) =>
                                            {
                                                log.DebugFormat("Azure Call Speech-to-text transcribe CANCELED. Reason:'{0}'", e.Reason);
                                                if (e.Reason == CancellationReason.Error)
                                                {
                                                    log.ErrorFormat("Azure Call Speech-to-text transcribe CANCELED. ErrorCode:'{0}' ErrorDetails:'{1}'", e.ErrorCode, e.ErrorDetails);
                                                }
                                                // TrySetResult is used because both Canceled and
                                                // SessionStopped can fire for the same session, and
                                                // a second completion is then ignored instead of
                                                // throwing.
                                                stopRecognition.TrySetResult(0);
                                            };

                                            recognizer.SessionStarted += (s, e) =>
                                            {
                                                log.DebugFormat("Azure Call Speech-to-text transcribe Session started");
                                            };

                                            recognizer.SessionStopped += (s, e) =>
                                            {
                                                log.DebugFormat("Azure Call Speech-to-text transcribe Session stopped");
                                                stopRecognition.TrySetResult(0);
                                            };

                                            // Continuous mode keeps recognizing segment after
                                            // segment until the end of the WAV file ends the
                                            // session.
                                            await recognizer.StartContinuousRecognitionAsync().ConfigureAwait(false);

                                            // Waits for completion. Use Task.WaitAny to keep the task rooted.
                                            Task.WaitAny(new[] { stopRecognition.Task });

                                            // Stops the recognizer before it and the audio input
                                            // are disposed by the using blocks.
                                            await recognizer.StopContinuousRecognitionAsync().ConfigureAwait(false);
                                        }
                                    }
                                    // Stored before the Whisper step, which checks CallText to
                                    // decide whether to join its own result after this text.
                                    CallInfo.CallText = RecText;

                                    //Delete wav file for Azure if it was converted from mp3
                                    if (Path.GetExtension(CallAudioFilename).ToLower() == ".mp3")
                                    {
                                        try
                                        {
                                            File.Delete(CallAudioFilenameWAV);
                                        }
                                        catch (IOException ex)
                                        {
                                            log.DebugFormat("Error deleting WAV file '{0}': '{1}'", CallAudioFilenameWAV, ex.Message);
                                        }
                                        catch (Exception ex)
                                        {
                                            log.ErrorFormat("Error deleting WAV file '{0}': '{1}'", CallAudioFilenameWAV, ex.Message);
                                        }
                                    }
                                }
                                else
                                {
                                    log.ErrorFormat("Error processing Call Transcribe, invalid Azure subscription key or Azure region '{0}' settings.", Settings.TranscribeAzureRegion);
                                }
                            }

                            //OpenAI Whisper
                            if (Settings.TranscribeOpenAIEnabled)
                            {
                                // Builds a comma-separated prompt from the same sources as the
                                // Azure phrase list, in the same order. For example, target "Fire
                                // Dispatch", source "Engine 5" and phrase "Mutual Aid" give "Fire
                                // Dispatch, Engine 5, Mutual Aid".
                                var phraseList = "";
                                try
                                {
                                    foreach (CallTarget PatchTarget in CallInfo.TalkGroupInfo.CallTargets)
                                    {
                                        if (PatchTarget.targetlabel != null)
                                        {
                                            if (PatchTarget.targetlabel.Length > 0)
                                            {
                                                if (phraseList.Length > 0)
                                                {
                                                    phraseList = String.Format("{0}, {1}", phraseList, PatchTarget.targetlabel);
                                                }
                                                else
                                                {
                                                    phraseList = PatchTarget.targetlabel;
                                                }
                                            }
                                        }
                                    }
                                    if (CallInfo.TalkGroupInfo.sourcelabel != null)
                                    {
                                        if (CallInfo.TalkGroupInfo.sourcelabel.Length > 0)
                                        {
                                            if (phraseList.Length > 0)
                                            {
                                                phraseList = String.Format("{0}, {1}", phraseList, CallInfo.TalkGroupInfo.sourcelabel);
                                            }
                                            else
                                            {
                                                phraseList = CallInfo.TalkGroupInfo.sourcelabel;
                                            }
                                        }
                                    }

                                    var TranscribePhrases = Settings.TranscribePhrases;
                                    if (TranscribePhrases.Count > 0)
                                    {
                                        foreach (var Phrase in TranscribePhrases)
                                        {
                                            if (phraseList.Length > 0)
                                            {
                                                phraseList = String.Format("{0}, {1}", phraseList, Phrase.Text);
                                            }
                                            else
                                            {
                                                phraseList = Phrase.Text;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        log.DebugFormat("No OpenAI Call Speech-to-text keyword phrases set.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log.ErrorFormat("Error processing OpenAI Call Speech-to-text transcribe Phrases. Error:'{0}'", ex.Message);
                                }


                                // The original audio file is uploaded as is; Whisper does not use
                                // the Azure WAV copy.
                                var transcription = OpenAIWhisperRequest(CallAudioFilename, phraseList);
                                // A failed request yields a null Response or null Text, and both
                                // are normalised to "" so the length checks below are safe.
                                if (transcription == null || transcription.Text == null)
                                {
                                    transcription = new Response { Text = "" };
                                }

                                // Results of ten characters or fewer skip the hallucination checks
                                // and are kept as returned.
                                if (transcription.Text.Length > 10)
                                {
                                    try
                                    {
                                        // FilteredTranscriptionText exists only for the length
                                        // test below. When the test passes, the stored
                                        // transcription keeps its original text and case.
                                        var FilteredTranscriptionText = transcription.Text.ToLower();
                                        // When a prompt was sent, Whisper may echo it back. Every
                                        // prompt source is therefore removed as a whole phrase
                                        // first, then word by word.
                                        if (Settings.TranscribeOpenAIPrompt)
                                        {
                                            foreach (CallTarget PatchTarget in CallInfo.TalkGroupInfo.CallTargets)
                                            {
                                                if (PatchTarget.targetlabel != null)
                                                {
                                                    if (PatchTarget.targetlabel.Length > 0)
                                                    {
                                                        FilteredTranscriptionText = FilteredTranscriptionText.Replace(PatchTarget.targetlabel.ToLower(), "");
                                                    }
                                                }
                                            }
                                            if (CallInfo.TalkGroupInfo.sourcelabel != null)
                                            {
                                                if (CallInfo.TalkGroupInfo.sourcelabel.Length > 0)
                                                {
                                                    FilteredTranscriptionText = FilteredTranscriptionText.Replace(CallInfo.TalkGroupInfo.sourcelabel.ToLower(), "");
                                                }
                                            }

                                            var TranscribePhrases = Settings.TranscribePhrases;
                                            if (TranscribePhrases.Count > 0)
                                            {
                                                foreach (var Phrase in TranscribePhrases)
                                                {
                                                    FilteredTranscriptionText = FilteredTranscriptionText.Replace(Phrase.Text.ToLower(), "");
                                                }
                                            }

                                            //Since the prompt text is delimited by commas, remove commas and split by space to get all individual words to remove
                                            phraseList = phraseList.Replace(",", "");
                                            string[] phrases = phraseList.Split(' ');

                                            // Create a regex pattern that matches any of the phrases, ignoring words 1 character and smaller
                                            string pattern = string.Join("|", phrases
                                                .Where(word => word.Length > 1) // Ignore words that are 1 character and smaller
                                                .Select(Regex.Escape));

                                            // Remove the matched phrases from the text
                                            FilteredTranscriptionText = string.IsNullOrEmpty(pattern) ? FilteredTranscriptionText : Regex.Replace(FilteredTranscriptionText, pattern, "", RegexOptions.IgnoreCase).Trim();
                                        }

                                        // Whisper hallucination on silence/noise detection
                                        foreach (string Phrase in FilterPhraseList)
                                        {
                                            FilteredTranscriptionText = FilteredTranscriptionText.Replace(Phrase.ToLower(), "");
                                        }

                                        // The result is discarded when what is left is under 10%
                                        // of the returned length. For example, "Thank you for
                                        // watching." (23 characters) filters down to "", and 0 <
                                        // 2.3, so it is dropped. "Engine 5 responding" (19
                                        // characters) filters to "engine5responding" (17), which
                                        // is not below 1.9, so it is kept.
                                        if (FilteredTranscriptionText.Length < transcription.Text.Length * 0.1)
                                        {
                                            log.InfoFormat("OpenAI Call Speech-to-text transcription was almost entirely the prompt text, this is most likely a hallucination and will be ignored. Text returned: '{9}' Talkgroup info = '{0}', '{1}', '{2}', '{3}-{4}', '{5}-{6}', '{7}', '{8}'",
                                                CallInfo.TalkGroupInfo.systemid, CallInfo.TalkGroupInfo.frequency, CallInfo.TalkGroupInfo.receiver, CallInfo.TalkGroupInfo.targetid,
                                                CallInfo.TalkGroupInfo.targetlabel, CallInfo.TalkGroupInfo.sourceid, CallInfo.TalkGroupInfo.sourcelabel, CallInfo.CallDuration,
                                                CallInfo.StartTimeEpoch, transcription.Text);

                                            transcription.Text = "";
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log.ErrorFormat("Error processing OpenAI Call Speech-to-text transcribe hallucinations checks. Error:'{0}'", ex.Message);
                                    }
                                }

                                // If Azure produced no text or did not run, Whisper's text becomes
                                // the result. If Azure text exists and Whisper returned "", the
                                // Azure text is kept.
                                if (CallInfo.CallText != null)
                                {
                                    if (CallInfo.CallText.Length > 0)
                                    {
                                        // When Azure has already produced text and Whisper returned
                                        // text, the two results are joined as "azure text | whisper text".
                                        if (transcription.Text.Length > 0)
                                        {
                                            // Format arguments are reordered so the separator sits
                                            // between them. For example, "unit one" and "unit 1"
                                            // give "unit one | unit 1".
                                            CallInfo.CallText = String.Format("{0}{2}{1}", CallInfo.CallText, transcription.Text, " | ");
                                        }
                                    }
                                    else
                                    {
                                        CallInfo.CallText = transcription.Text;
                                    }
                                }
                                else
                                {
                                    CallInfo.CallText = transcription.Text;
                                }
                            }

                            //Save transcribe text and broadcast
                            if (CallInfo.CallText != null)
                            {
                                if (CallInfo.CallText.Length > 0)
                                {
                                    Trunking_Recorder.Database.Manager.UpdateCallText(CallInfo);
                                    WebServer.BroadcastCallUpdate(CallInfo);
                                }
                            }
                        }
                        else
                        {
                            // A missing audio file leaves CallText unchanged; RecText is "" at
                            // this point but is not assigned to the call.
                            log.ErrorFormat("Error processing Call Transcribe, Call Audio File does not exist. '{0}'", CallAudioFilename);
                        }
                    }
                }
                else
                {
                    // Argument 9 is the duration rounded to two decimals and argument 10 is the
                    // configured minimum in milliseconds. The indices in the message match that
                    // order.
                    log.InfoFormat("Call will not be transcribed due to being too short, Call Length: '{9}' Min length: '{10}'ms. Talkgroup info = '{0}', '{1}', '{2}', '{3}-{4}', '{5}-{6}', '{7}', '{8}'",
                        CallInfo.TalkGroupInfo.systemid, CallInfo.TalkGroupInfo.frequency, CallInfo.TalkGroupInfo.receiver, CallInfo.TalkGroupInfo.targetid,
                        CallInfo.TalkGroupInfo.targetlabel, CallInfo.TalkGroupInfo.sourceid, CallInfo.TalkGroupInfo.sourcelabel, CallInfo.CallDuration,
                        CallInfo.StartTimeEpoch, Math.Round(CallInfo.CallDuration, 2, MidpointRounding.AwayFromZero), Settings.TranscribeMinLengthMS);
                }
            }
            finally
            {
                // Release the lock
                CallLock.Release();
            }

            // Runs after the lock is released, so logging does not hold up another call. A null
            // CallText, for example from a call that was too short, logs nothing.
            if(CallInfo.CallText != null)
            {
                if (CallInfo.CallText.Length > 0)
                {
                    log.DebugFormat("Call Transcribe generated the following text. '{0}'", CallInfo.CallText);
                }
                else
                {
                    log.InfoFormat("Call Transcribe did not detect any text, Call Length: '{9}' Min length (ms): '{10}'. Talkgroup info = '{0}', '{1}', '{2}', '{3}-{4}', '{5}-{6}', '{7}', '{8}'",
                    CallInfo.TalkGroupInfo.systemid, CallInfo.TalkGroupInfo.frequency, CallInfo.TalkGroupInfo.receiver, CallInfo.TalkGroupInfo.targetid,
                    CallInfo.TalkGroupInfo.targetlabel, CallInfo.TalkGroupInfo.sourceid, CallInfo.TalkGroupInfo.sourcelabel, CallInfo.CallDuration,
                    CallInfo.StartTimeEpoch, Math.Round(CallInfo.CallDuration, 2, MidpointRounding.AwayFromZero), Settings.TranscribeMinLengthMS);
                }
            }
            // CallMonitor assigns this return value to the call's CallText.
            return CallInfo.CallText;
        }

        /// <summary>
        /// Posts one audio file as multipart form data to the Whisper transcription endpoint and
        /// parses the JSON reply into a Response. Every failure path logs, pauses for a random 0.5
        /// to 5 seconds, and yields the parse of "", which the caller treats as empty text.
        /// </summary>
        public static Response OpenAIWhisperRequest(string filePath, string phraseList)
        {
            // Trailing slashes and backslashes are trimmed first, so a setting ending in "/v1/"
            // compares as ending in "v1".
            var TranscribeOpenAIServer = Settings.TranscribeOpenAIServer.TrimEnd(new char[] { '\\', '/' });
            var FullTranscribeOpenAIServer = TranscribeOpenAIServer.ToLower();
            // The path is added only when the lowercased setting does not already contain it. A
            // base such as "server/v1" gets "/audio/transcriptions", and a plain "server" gets
            // "/v1/audio/transcriptions". A setting that already contains the path is used in its
            // lowercased form.
            if (!FullTranscribeOpenAIServer.Contains(OpenAIWhisperAPIURL))
            {
                if (FullTranscribeOpenAIServer.EndsWith("v1"))
                {
                    FullTranscribeOpenAIServer = $"{TranscribeOpenAIServer}{OpenAIWhisperAPIURL}";
                }
                else
                {
                    FullTranscribeOpenAIServer = $"{TranscribeOpenAIServer}/v1{OpenAIWhisperAPIURL}";
                }
            }

            log.DebugFormat("OpenAI Call Speech-to-text Server URL. '{0}'", FullTranscribeOpenAIServer);

            RestClientOptions ClientOptions = new RestClientOptions(FullTranscribeOpenAIServer)
            {
                UserAgent = $"Trunking Recorder/{TRVersion}"
            };

            // A new client is built per request with the computed URL as its base, so setting
            // changes take effect on the next call.
            RestClient client = new RestClient(ClientOptions).UseNewtonsoftJson();

            RestRequest request = new RestRequest();
            request.Timeout = TimeoutMS;
            request.Method = Method.Post;

            request.AddHeader("Authorization", "Bearer " + Settings.TranscribeOpenAISubKey);
            request.AddHeader("Content-Type", "multipart/form-data");
            // The audio is sent as the form field named file, which carries the file name taken
            // from filePath.
            request.AddFile("file", filePath, null);

            request.AddParameter("model", Settings.TranscribeOpenAIModel, true);
            log.DebugFormat("OpenAI Call Speech-to-text Model. '{0}'", Settings.TranscribeOpenAIModel);

            //Temperature for OpenAI, set to 0 for deterministic response. High set to 1.
            if (Settings.TranscribeOpenAITemperature >= 0 && Settings.TranscribeOpenAITemperature <= 1) //0 to 1
            {
                // Invariant culture keeps the decimal point, for example "0.2", whatever the
                // machine's regional format is. A value outside 0 to 1 is replaced by "0" and
                // logged as an error.
                request.AddParameter("temperature", Settings.TranscribeOpenAITemperature.ToString(System.Globalization.CultureInfo.InvariantCulture), true);
                log.DebugFormat("OpenAI Call Speech-to-text Temperature. '{0}'", Settings.TranscribeOpenAITemperature.ToString());
            }
            else
            {
                request.AddParameter("temperature", "0", true);
                log.ErrorFormat("OpenAI Call Speech-to-text Temperature Invalid. '{0}'", Settings.TranscribeOpenAITemperature.ToString());
            }
            request.AddParameter("language", Settings.TranscribeOpenAILanguage, true);
            log.DebugFormat("OpenAI Call Speech-to-text Language. '{0}'", Settings.TranscribeOpenAILanguage);

            // Add prompt as a standard parameter

            if (Settings.TranscribeOpenAIPrompt)
            {
                // The prompt is sent only when TranscribeOpenAIPrompt is on. The same flag decides
                // whether ProcessCall strips prompt echoes from the result.
                request.AddParameter("prompt", phraseList, true);
                log.DebugFormat("OpenAI Call Speech-to-text Prompt. '{0}'", phraseList);
            }

            // Add VAD filter as a standard parameter
            if (Settings.TranscribeOpenAIVADFilter)
            {
                request.AddParameter("vad_filter", "true", true);
                log.DebugFormat("OpenAI Call Speech-to-text VAD Filter. '{0}'", "true");
            }

            // Add response format as a standard parameter
            request.AddParameter("response_format", "json", true);

            // Stays "" on every failure path.
            string myResponse = "";
            try
            {
                // Passes the request, the worker's cancellation token and RetryPolicy to
                // ProcessUtilities.ExecuteWithPolicy. Under that policy, timeouts, listed status
                // codes and WebExceptions can be retried up to RetryCount times.
                RestResponse response = ProcessUtilities.ExecuteWithPolicy(client, request, cancellationToken, RetryPolicy);

                var messages = new List<string>();

                // Collects the whole exception chain. For example, an outer "Send failed" with
                // inner "Connection refused" gives "Send failed - Connection refused".
                if (response.ErrorException != null)
                {
                    var ex = response.ErrorException;

                    while (ex != null)
                    {
                        messages.Add(ex.Message);
                        ex = ex.InnerException;
                    }
                }

                var errorMessage = string.Join(" - ", messages);

                if (response.ResponseStatus == ResponseStatus.Completed)
                {
                    // Only HTTP 200 content is kept for parsing. Any other completed status is
                    // logged with its body, and "" is used instead.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        log.DebugFormat("OpenAI Whisper transcribe completed successfully, received '{2}' when trying to process a call. Status Code: '{0}' Error: '{1}'", response.StatusCode, errorMessage, (response.Content ?? string.Empty).Trim());
                        myResponse = response.Content;
                    }
                    else
                    {
                        log.ErrorFormat("OpenAI Whisper transcribe completed but failed, received '{2}' when trying to process a call. Status Code: '{0}' Error: '{1}'", response.StatusCode, errorMessage, (response.Content ?? string.Empty).Trim());
                        // The random pause spreads out the next request after a failure; it blocks
                        // the calling worker thread.
                        Thread.Sleep(RandomGen.Next(500, 5000));
                        myResponse = "";
                    }
                }
                else if (response.ResponseStatus == ResponseStatus.TimedOut)
                {
                    log.ErrorFormat("OpenAI Whisper transcribe timed out when trying to process a call. Status Code: '{0}' Error: '{1}'", response.StatusCode, errorMessage, (response.Content ?? string.Empty).Trim());
                    Thread.Sleep(RandomGen.Next(500, 5000));
                    myResponse = "";
                }
                else // Handle other response statuses similarly
                {
                    log.ErrorFormat("OpenAI Whisper transcribe failed, received '{2}' when trying to process a call. Status Code: '{0}' Error: '{1}'", response.StatusCode, errorMessage, (response.Content ?? string.Empty).Trim());
                    Thread.Sleep(RandomGen.Next(500, 5000));
                    myResponse = "";
                }
            }
            catch (Exception ex) // Catch any other exceptions
            {
                log.ErrorFormat("Error received when trying to upload call to Trunking Recorder. Error:'{0}'", ex.Message);
                Thread.Sleep(RandomGen.Next(500, 5000));
                myResponse=  "";
            }
            // Deserialises the saved content. ProcessCall handles a null Response or a null Text
            // as empty text.
            return JsonConvert.DeserializeObject<Transcribe.Response>(myResponse);
        }

        /// <summary>
        /// This only builds a speech config from the key and region and does not contact the
        /// service. A missing native runtime or any other error is reported as failure.
        /// </summary>
        public static bool TestAzure()
        {
            try
            {
                // Any error from building the config is reported as a failure, and the config
                // object itself is not used.
                var AzureSpeechConfig = SpeechConfig.FromSubscription(Settings.TranscribeAzureSubKey, Settings.TranscribeAzureRegion);
            }
            catch (DllNotFoundException)
            {
                log.ErrorFormat("Microsoft Visual C++ 2019 Redistributable 64-bit not installed. Call Speech-to-text transcribe test failed.");
                return false;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Call Speech-to-text transcribe test failed Error:{0}", ex.Message);
                return false;
            }
            // true means only that a config could be built from the current key and region.
            return true;
        }
    }
}
