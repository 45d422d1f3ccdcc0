using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;

namespace Trunking_Recorder
{
    /// <summary>
    /// One call stream: plays its queued calls on its sound card and writes the now-playing text to its
    /// metadata file, per Settings.StreamSettings(StreamID).
    /// </summary>
    public class Streaming
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public int StreamID { get; private set; }

        public BackgroundWorker StreamBW { get; set; } = new BackgroundWorker();

        public bool Starting { get; set; }

        private CallQueue Queue = new CallQueue();

        public Streaming(int StreamID)
        {
            this.StreamID = StreamID;
        }

        /// <summary>
        /// The DoWork body: plays each call as it becomes due until the worker is cancelled.
        /// </summary>
        public void Start(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            // Specify that the background task should be cancellable
            worker.WorkerSupportsCancellation = true;

            Settings.CallStreamSetting Setting = Settings.StreamSettings(StreamID);
            // Throws when the sound card is not found, so CallStreams shows the error
            Settings.SelectedStreamingOutputDevice(Setting.OutputDeviceName);
            log.Info($"Starting call stream ({StreamID}) on '{Setting.OutputDeviceName}'");
            CallStreams.AppWindow.IsStreaming = true;
            WriteMetaData(Setting.MetaDataFile, Setting.MetaDataFormatIdle);

            bool Idle = true;
            while (!worker.CancellationPending)
            {
                RecordingDatabase NewCall = Queue.Next(Setting.CallDelayMin, Setting.LockoutMin);
                if (NewCall == null)
                {
                    if (!Idle)
                    {
                        Idle = true;
                        WriteMetaData(Setting.MetaDataFile, Setting.MetaDataFormatIdle);
                        ShowStatus();
                    }
                    Thread.Sleep(300);
                    continue;
                }
                Idle = false;
                ShowStatus();
                WriteMetaData(Setting.MetaDataFile, new CustomMetaData().GetCustomMetadata(NewCall.TalkGroupInfo, Setting.MetaDataFormatCall, false, Calls().Length, NewCall.StartTime));
                Play(worker, Setting.OutputDeviceName, NewCall);
            }
            e.Cancel = true;

            log.Info($"Stopping call stream ({StreamID})");
            WriteMetaData(Setting.MetaDataFile, Setting.MetaDataFormatIdle);
            ShowStatus();
        }

        public void Clear()
        {
            Queue.Clear();
        }

        public void AddCall(RecordingDatabase Call)
        {
            Settings.CallStreamSetting Setting = Settings.StreamSettings(StreamID);
            // CallStreams hands every call to every stream, so a stream that is off keeps none
            if (Setting == null || !Setting.Enabled)
            {
                return;
            }
            Queue.Add(Call, Setting.TalkgroupMode, Setting.StreamingGroups);
        }

        public RecordingDatabase[] Calls()
        {
            return Queue.ToArray();
        }

        /// <summary>
        /// Plays the call's file on the named sound card (-1, the default device, when no name is set)
        /// and returns when it ends or the worker is cancelled.
        /// </summary>
        private void Play(BackgroundWorker worker, string OutputDeviceName, RecordingDatabase NewCall)
        {
            string CallAudioFilename = Path.Combine(Settings.AudioOutputFolder, NewCall.Filename);
            try
            {
                using (var Reader = new AudioFileReader(CallAudioFilename))
                using (var Output = new WaveOutEvent { DeviceNumber = Settings.AudioOutputDevice(OutputDeviceName) })
                {
                    Output.Init(Reader);
                    Output.Play();
                    while (Output.PlaybackState == PlaybackState.Playing && !worker.CancellationPending)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Call stream ({0}) could not play '{1}': '{2}'", StreamID, CallAudioFilename, ex.Message);
            }
        }

        private void WriteMetaData(string MetaDataFile, string MetaData)
        {
            if (string.IsNullOrEmpty(MetaDataFile))
            {
                return;
            }
            try
            {
                File.WriteAllText(MetaDataFile, MetaData);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Call stream ({0}) could not write metadata file '{1}': '{2}'", StreamID, MetaDataFile, ex.Message);
            }
        }

        private static void ShowStatus()
        {
            int Count = CallStreams.Streams.Values.Sum(s => s.Calls().Length);
            CallStreams.AppWindow.StatusBarStreamingText = Count > 0 ? $"Streaming {Count} Call(s)" : "";
        }
    }

    /// <summary>
    /// The calls waiting in one stream or upload. Calls of QueueSkip talkgroups go ahead of the others;
    /// a call is due CallDelayMin after its start and is dropped when LockoutMin more have passed (0: never).
    /// </summary>
    internal class CallQueue
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly List<RecordingDatabase> Calls = new List<RecordingDatabase>();
        // The QueueSkip calls are the first SkipCount entries, in the order they came
        private int SkipCount = 0;

        /// <summary>
        /// TalkgroupMode 0 takes every call, 1 only the selected talkgroups, 2 all except them. A group
        /// matches as in Transcribe: targetid or one of targetidlist, same system, enabled.
        /// </summary>
        public void Add(RecordingDatabase Call, int TalkgroupMode, List<Settings.DBTalkgroup> Groups)
        {
            Settings.DBTalkgroup Group = Groups?.Find(f => (f.targetid == Call.TalkGroupInfo.targetid || Call.TalkGroupInfo.targetidlist.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(f.targetid)) && f.systemid == Call.TalkGroupInfo.systemid && f.enabled == true);
            if ((TalkgroupMode == 1 && Group == null) || (TalkgroupMode == 2 && Group != null))
            {
                log.DebugFormat("NOT queued, talkgroup mode {3} '{0}-{1}' '{2}'", Call.TalkGroupInfo.targetid, Call.TalkGroupInfo.targetlabel, Call.TalkGroupInfo.systemid, TalkgroupMode);
                return;
            }
            lock (Calls)
            {
                if (Group != null && Group.queueskip > 0)
                {
                    Calls.Insert(SkipCount++, Call);
                }
                else
                {
                    Calls.Add(Call);
                }
            }
        }

        /// <summary>
        /// Takes the first call that is due, dropping any past its lockout; null when none is due.
        /// </summary>
        public RecordingDatabase Next(int CallDelayMin, int LockoutMin)
        {
            DateTime Now = TimeSynch.UtcNow;
            lock (Calls)
            {
                for (int i = 0; i < Calls.Count; i++)
                {
                    RecordingDatabase Call = Calls[i];
                    DateTime Due = Call.StartTime.AddMinutes(CallDelayMin);
                    if (Now >= Due)
                    {
                        Calls.RemoveAt(i);
                        if (i < SkipCount)
                        {
                            SkipCount--;
                        }
                        if (LockoutMin <= 0 || Now <= Due.AddMinutes(LockoutMin))
                        {
                            return Call;
                        }
                        log.DebugFormat("Dropped call older than the lockout of {0} min '{1}-{2}' '{3}'", LockoutMin, Call.TalkGroupInfo.targetid, Call.TalkGroupInfo.targetlabel, Call.StartTime);
                        i--;
                    }
                }
            }
            return null;
        }

        public void Clear()
        {
            lock (Calls)
            {
                Calls.Clear();
                SkipCount = 0;
            }
        }

        public RecordingDatabase[] ToArray()
        {
            lock (Calls)
            {
                return Calls.ToArray();
            }
        }
    }
}
