using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using System.Threading;
using System.Windows;
using NAudio.Lame;
using NAudio.Wave;
using System.Linq;
using Trunking_Recorder.Database;
using static Trunking_Recorder.MetaData;
using NAudio.CoreAudioApi;
using static Trunking_Recorder.CallAudioOutput;
using DrWPF.Windows.Data;
using System.Diagnostics.Eventing.Reader;
using System.Security.Policy;
using NAudio.Dsp;
using static Trunking_Recorder.CallStreams;
using System.Collections.Concurrent;

// This portion of the application is the core of the receiver and recording functions. The code
// recieves call events from the Unitrunker software, receives audio from the audio device, records
// the metadata, audio and creates a MP3 file for the call. The Unitrunker metadata has the following
// specified fields and order.
//
// V00003 B0000201 F000772090000 Mute MT Land Mobile Northwest Harris County FIRE RESPONDER R005DM RR150
//    
// Field 1: V00003 - Meta Version 3 (can be V00001, V00002 or V00003)
// Field 2: B0000201 - System ID
// Field 3: F000772090000 - Call Frequency (in HZ, i.e. 000.7720 mHZ, 00772.090 kHz, 000772090000 Hz)
// Field 4: Mute - Call Type (Antenna, Arrive, Audio, Call Alert, Call End, Change, Clear, Default, Delay, Depart, End, End Voice, 
//                            Error, Forward, Grant, Ident, Join, Leave, Listen, Mic Allow, Mic Over, Mic Sync, Mute, Noise Data, Noise Voice,
//                            Preview, Rotate, Scan, Unit Call, Unit Call Alert, Unit Call Voice, Unit Response)
// Field 5: MT - Display Tag
// Field 6: Land Mobile Northwest Harris County - Talkgroup Label
// Field 7: FIRE RESPONDER  - Talkgroup Name
// Field 8: 5   - Talkgroup dealer (priority)
// Field 9: DM  - Talkgroup Mode (Can be "", AC, E, AE, TE, SP, ATE, M, AM, TM, DM, C, AC, P, D, TD, AD, ATD, SC, ASC, TSC)
// Field 10: 150  - Talkgroup TAG
// Field 11: rr150 - Host file
// Field 12: Fire and EMS Fireground  - This field is no longer used


namespace Trunking_Recorder
{
    public class Recording
    {
        public const int WaveFormat = 0;
        public const int MP3Format = 1;

        public const int ContinuousFormat = 0;
        public const int ConversationFormat = 1;
        public const int IndividualFormat = 2;

        public const int ParkCoolDownMS = 1000;


        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static char[] InvalidFileChar = System.IO.Path.GetInvalidFileNameChars();

        // Definitions for the audio capture devices part of the software - Each stream is for a different DeviceNumber
        //
        Dictionary<int, AudioStream> RecordingStreams = new Dictionary<int, AudioStream>();  
        Dictionary<int, bool> AlreadyListening = new Dictionary<int, bool>();    // Keeps track of devices that are recording calls
        Dictionary<int, talkgroup> PastTalkgroup = new Dictionary<int, talkgroup>();
        Dictionary<string, CueWaveFileWriter> TalkgroupWaveWriters = new Dictionary<string, CueWaveFileWriter>();
        Dictionary<string, MP3Writer> TalkgroupMP3Writers = new Dictionary<string, MP3Writer>();
        Dictionary<string, RecordingDatabase> TalkgroupDatabase = new Dictionary<string, RecordingDatabase>();
        Watchdog NoCallWatchdog = new Watchdog();

        // Variables and definitions from the settings form
        AppWindow _AppWindowUpdate;     // delegate to update recording display
        
        public AppWindow AppWindow { get => _AppWindowUpdate; set => _AppWindowUpdate = value; }

        public int RecordingFormat { get; set; }
        public int AudioSampleRate { get; set; }
        public int AudioBitRate { get; set; }
        public int AudioChannels { get; set; }
        public int AudioFormat { get; set; }
        public int MP3BitRate { get; set; }

        public int RecordingCallTimeout { get; set; }
        public string AudioOutputFolder { get; set; }
        public bool CreateSubtitles { get; set; }
        public bool CustomAudioFilename { get; set; }

        public string CustomAudioFilenameFormat { get; set; }

        public MetaData UnitrunkerMetaData { get; set; }

        // Return a list of the in use audio devices being used for recording
        //
        public Dictionary<int, AudioStream> Streams => RecordingStreams;


        // Recording class, which receives call metadata and audio to record each call
        //
        // RecordingFormat:
        //      ContinuousFormat = 0;      : Record the entire transmisison stream continuously
        //      ConversationFormat = 1;    : Record a specific call until a new call starts
        //      IndividualFormat = 2;      : Record a specific call
        //
        // Audio Format
        //      WaveFormat = 0;          : Record audio in WAVE format
        //      MP3Format = 1;           : Record audio in MP3 format
        //
        public Recording()
        {
        }

        // Start a watchdog timer
        public void Start()
        {
            // The no call watchdog checks to see if Unitrunker has detected a control channel and is receiving "call" messages.
            // If is hasn't detected a control channel or is not receiving any "call" messages in the time frame, this could indicate that there's
            // an error or another issue with how it's being set up or configured. we're going to start counting for the time period and output
            // a warning message in the logs and present a popup windows notification to let the use know it may be configured incorrectly.

            
            if (!NoCallWatchdog.IsRunning()) {
                // The watchdog starts only when the alert is enabled and the minute count is
                // positive. When it is already running, it is left as is.
                if (Settings.NoCallUnitrunkerAlertEnabled && Settings.NoCallUnitrunkerAlertMin > 0) {
                    NoCallWatchdog.Start(Settings.NoCallUnitrunkerAlertMin, "Unitrunker");
                }
            }
        }


        /// <summary>
        /// Returns false only when MP3 is selected and LAME is not installed. A failure in
        /// StartRecording is logged and shown to the user, but the method still returns true.
        /// </summary>
        public Boolean StartDevice (int DeviceNumber, string AudioReceiverName, string VoiceReceiverVCO)
        {
            if (!RecordingStreams.ContainsKey(DeviceNumber)) {
                RecordingStreams.Add(DeviceNumber, new AudioStream());
            }
            
            RecordingStreams[DeviceNumber].AudioWaveIn = new WaveIn();
            RecordingStreams[DeviceNumber].VoiceReceiver = AudioReceiverName;
            RecordingStreams[DeviceNumber].DeviceNumber = DeviceNumber;
            RecordingStreams[DeviceNumber].VoiceReceiverVCO = VoiceReceiverVCO;
            // 3 buffers of 250 ms each means up to 750 ms of audio can be queued. Each
            // DataAvailable call delivers about a quarter second of audio.
            RecordingStreams[DeviceNumber].AudioWaveIn.NumberOfBuffers = 3;
            RecordingStreams[DeviceNumber].AudioWaveIn.BufferMilliseconds = 250;

            // Init past talkgroup info if not already created
            if (!PastTalkgroup.ContainsKey(DeviceNumber)) {
                PastTalkgroup.Add(DeviceNumber, new talkgroup());
            }

            // Clear currenet talkgroup info
            PastTalkgroup[DeviceNumber] = new talkgroup();

            // Setup flag to identify if radio is listening
            if (!AlreadyListening.ContainsKey(DeviceNumber)) {
                AlreadyListening.Add(DeviceNumber, false);
            }
            

            log.Debug("Starting audio recording");
            RecordingStreams[DeviceNumber].AudioWaveIn.DeviceNumber = DeviceNumber;
            if (AudioFormat == MP3Format)
            {
                if (!Configure.CheckLameIsInstalled()) {
                    return false;
                }
            }
            
            if (AudioFormat == MP3Format)
            {
                RecordingStreams[DeviceNumber].AudioWaveIn.WaveFormat = new WaveFormat(AudioSampleRate, AudioBitRate, AudioChannels);
            }
            else
            {
                // Record the audio in the uncompressed PCM format
                RecordingStreams[DeviceNumber].AudioWaveIn.WaveFormat = new WaveFormat(AudioSampleRate, AudioBitRate, AudioChannels);
            }
            log.Debug(string.Format("Recording format = {0},{1},{2}", AudioSampleRate, AudioBitRate, AudioChannels));

            RecordingStreams[DeviceNumber].AudioWaveIn.DataAvailable += RecordingAudioStream_DataAvailable;
            // The name of a removed or invalid device cannot be read, so it stays empty
            string ProductName = "";
            try {
                ProductName = WaveIn.GetCapabilities(DeviceNumber).ProductName;
                RecordingStreams[DeviceNumber].AudioWaveIn.StartRecording();
            }
            catch (Exception ex) {
                log.Error(string.Format("Error starting recording using device '{0}' ({1}) for Voice Receiver '{2}', Error received: '{3}'", ProductName, DeviceNumber, AudioReceiverName, ex.Message));
                // The dialog runs on its own thread so the caller is not blocked waiting for the
                // user.
                new Thread(() => { 
                    MessageBoxResult result = System.Windows.MessageBox.Show(string.Format("An error was encountered when trying to start audio recording using device '{0}' ({1}) for Voice Receiver '{2}'.\n\nError received: '{3}'\n\nThis issue may be caused by Windows 10 privacy settings preventing access to the virtual audio cables or microphone.\nWould you like to open the Microphone privacy options screen?", ProductName, DeviceNumber, AudioReceiverName, ex.Message), "Error starting audio recording", MessageBoxButton.YesNo, MessageBoxImage.Error);
                    if (result == MessageBoxResult.Yes) {
                        System.Diagnostics.Process.Start(string.Format("ms-settings:privacy-microphone"));
                    }
                }).Start();
                
                
            }

            log.Debug(string.Format("Recording using device '{0}' ({1}) for Voice Receiver '{2}'", ProductName, DeviceNumber, AudioReceiverName));
            
            return true;
        }

        // Recording audio stream, this is where we receive packets of audio
        //
        void RecordingAudioStream_DataAvailable(object sender, WaveInEventArgs e) {
            try {
                // Make sure we haven't already closed/disposed the streams
                if (RecordingStreams.Count == 0) {
                    // Once Stop() has cleared RecordingStreams, any buffer still arriving from a
                    // device has no stream entry to look up, so it is dropped here.
                    return;
                }

                // The sender's DeviceNumber is the dictionary key because StartDevice stores each
                // stream under the same number it gives WaveIn.DeviceNumber.
                int RecordingDeviceNumber = ((WaveIn)sender).DeviceNumber;

                // Both parts are lowercased and joined with no separator to build the
                // MetaData.ReceiversMetaData key. The same lowercase-and-join form is used
                // everywhere below, so any change to the key format has to be made in all of those
                // places.
                string RecordingVoiceReceiverName = RecordingStreams[RecordingDeviceNumber].VoiceReceiver.ToLower();
                string RecordingVoiceReceiverVCOName = RecordingStreams[RecordingDeviceNumber].VoiceReceiverVCO.ToLower();

                // When there is no metadata entry for this receiver, the empty talkgroup falls
                // through to the non-"Listen" branch below. That makes the packet count as a park
                // and not as audio.
                talkgroup talkgroupinfo = new talkgroup();
                try {
                    // make sure the VoiceReceiver exists in metadata, might not be set if the trunking software was restarted without a restart here
                    // will cause an exception and drop audio
                    if (MetaData.ReceiversMetaData.ContainsKey(RecordingVoiceReceiverName + RecordingVoiceReceiverVCOName)) {
                        talkgroupinfo = MetaData.ReceiversMetaData[RecordingVoiceReceiverName + RecordingVoiceReceiverVCOName];
                    }
                }
                catch (Exception ex) {
                    log.ErrorFormat("Error getting Receiver MetaData: {0}", ex.Message);
                    return;
                }
                // talkgroupinfoLock guards both the metadata entries and the per-device call state
                // while a packet is processed. Each WaveIn device raises its own callbacks, so two
                // devices can reach this code at once.
                lock (talkgroupinfoLock) {
                    // Check the Action being sent by the trunking software, only process and save "Listen" action audio
                    if (talkgroupinfo.action == "Listen") {
                        ReceiverCallSwitchCheck(RecordingDeviceNumber, RecordingVoiceReceiverName, RecordingVoiceReceiverVCOName, talkgroupinfo);

                        // Same target and frequency as the previous packet, and the source ID has
                        // only now become known. This branch adds the source to the call already
                        // being recorded and does not start a new file or database record. If it
                        // ran as a new call instead, one transmission would be split in two.
                        if (PastTalkgroup[RecordingDeviceNumber].sourceid == "" && talkgroupinfo.sourceid != "" &&
                            PastTalkgroup[RecordingDeviceNumber].calltargetid == talkgroupinfo.calltargetid &&
                            PastTalkgroup[RecordingDeviceNumber].frequency == talkgroupinfo.frequency) {

                            log.DebugFormat("We now have Call source info on receiver '{0}' Talkgroup info = '{1}', '{2}-{3}', '{4}-{5}'",
                                talkgroupinfo.receiver, talkgroupinfo.systemid,
                                talkgroupinfo.targetid, talkgroupinfo.targetlabel,
                                talkgroupinfo.sourceid, talkgroupinfo.sourcelabel);

                            TalkgroupDatabase[PastTalkgroup[RecordingDeviceNumber].calltargetid].TalkGroupInfo.sourceid = talkgroupinfo.sourceid;
                            TalkgroupDatabase[PastTalkgroup[RecordingDeviceNumber].calltargetid].TalkGroupInfo.sourcelabel = talkgroupinfo.sourcelabel;
                            TalkgroupDatabase[PastTalkgroup[RecordingDeviceNumber].calltargetid].TalkGroupInfo.sourcetag = talkgroupinfo.sourcetag;

                        } else if ((!AlreadyListening[RecordingDeviceNumber]) ||
                                    (PastTalkgroup[RecordingDeviceNumber].calltargetid != talkgroupinfo.calltargetid) ||
                                    (((PastTalkgroup[RecordingDeviceNumber].sourceid != talkgroupinfo.sourceid) && (talkgroupinfo.sourceid != "")) ||
                                    (PastTalkgroup[RecordingDeviceNumber].frequency != talkgroupinfo.frequency))) {

                            log.DebugFormat("New Call detected on receiver '{0}' Talkgroup info = '{1}', '{2}-{3}', '{4}-{5}'",
                                talkgroupinfo.receiver, talkgroupinfo.systemid,
                                talkgroupinfo.targetid, talkgroupinfo.targetlabel,
                                talkgroupinfo.sourceid, talkgroupinfo.sourcelabel);

                            ReceiverNewCall(RecordingDeviceNumber, talkgroupinfo);
                        }

                        // Since we are recording, save the past talkgroup
                        PastTalkgroup[RecordingDeviceNumber] = talkgroupinfo.CreateShallowCopy(talkgroupinfo);

                        // Save the audio packet to the audio files
                        if (!SaveAduioPacket(e, RecordingDeviceNumber, talkgroupinfo)) {
                            // A write failure shuts down every device, not only this one, so no
                            // further audio is written into a broken file.
                            Stop();
                            return;
                        }

                    } else {
                        // Not Listen
                        // Is Call is Parked (no longer recieving), close the audio file and cleanup resources
                        if (PastTalkgroup.ContainsKey(RecordingDeviceNumber)) {  // playing it safe
                            // calltargetid is null only in the blank talkgroup that StartDevice
                            // and StopAudioFileRecording leave behind. So a device that is not in
                            // a call skips park handling.
                            if (PastTalkgroup[RecordingDeviceNumber].calltargetid != null) {
                                ReceiverParkedCall(RecordingDeviceNumber);
                            }
                        }
                    }

                    RecordingStatus();
                }
            }
            catch (Exception ex) {
                log.ErrorFormat("Error processing call audio: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The first non-"Listen" packet only stamps ParkTime. The call actually ends on a later
        /// non-"Listen" packet that arrives at least ParkCoolDownMS (1000 ms) after that stamp. For
        /// example, with 250 ms buffers, a stamp at t=0 means the packets at 250, 500 and 750 ms
        /// are ignored and the call closes at about 1000 ms. This keeps short gaps in the control
        /// data from cutting one call into several files.
        /// </summary>
        private void ReceiverParkedCall(int RecordingDeviceNumber) {
            // Call was parked

            // Check if park cool down timer has been set. If so, and we are still within the cool down, we're return and ignore this as a parked call
            if (PastTalkgroup[RecordingDeviceNumber].ParkTime == default(DateTime)) {
                PastTalkgroup[RecordingDeviceNumber].ParkTime = TimeSynch.Now;

            } else {
                if ((TimeSynch.Now - PastTalkgroup[RecordingDeviceNumber].ParkTime).TotalMilliseconds < ParkCoolDownMS) {
                    log.Debug(string.Format("Call in cool down period. TargetID '{0}' Voice Receiver '{1}'", PastTalkgroup[RecordingDeviceNumber].calltargetid, RecordingDeviceNumber));
                    // still within the cool down period, ignore this park request, keep collecting audio as a continuous recording
                    return;  // use return, not continue, otherwise we'll start saving audio again after a park has been detected
                }

                // In Continuous mode the file stays open across calls. Only the database entry is
                // written here, and targetid is cleared so the next call starts a new record.
                if ((RecordingFormat == ConversationFormat || RecordingFormat == IndividualFormat) && AlreadyListening[RecordingDeviceNumber]) {
                    StopAudioFileRecording(PastTalkgroup[RecordingDeviceNumber].calltargetid, RecordingDeviceNumber);
                }

                AlreadyListening[RecordingDeviceNumber] = false;
                if (PastTalkgroup[RecordingDeviceNumber].calltargetid != null) {
                    if (TalkgroupDatabase.ContainsKey(PastTalkgroup[RecordingDeviceNumber].calltargetid)) {

                        // The call is logged before its TalkgroupDatabase entry is removed,
                        // because LogCallDatabase reads and updates that entry. In Continuous mode
                        // the file is still open, so the call's length is measured here.
                        CalcCallDuration(TalkgroupDatabase[PastTalkgroup[RecordingDeviceNumber].calltargetid]);
                        LogCallDatabase(TalkgroupDatabase[PastTalkgroup[RecordingDeviceNumber].calltargetid]);
                        // We won't delete the past talkgroup data, we'll need the filename for the next new call to properly close that file
                        if (RecordingFormat != ContinuousFormat) {
                            TalkgroupDatabase.Remove(PastTalkgroup[RecordingDeviceNumber].calltargetid);
                        }
                        else {
                            // targetid (and calltargetid with it) is cleared through a new target
                            // list, so ReceiverNewCall does not log this call again. The old list
                            // is shared with the call just logged and is left as it is.
                            PastTalkgroup[RecordingDeviceNumber].CallTargets = new List<CallTarget>();
                        }
                    }
                }
            }

        }

        private Boolean SaveAduioPacket(WaveInEventArgs e, int RecordingDeviceNumber, talkgroup talkgroupinfo) {
            // Save the audio packet
            if (AudioFormat == MP3Format) {  // MP3

                if (TalkgroupMP3Writers.ContainsKey(talkgroupinfo.calltargetid)) {
                    try {
                        // Only BytesRecorded bytes of the buffer hold audio. WaveIn reuses its
                        // buffers, so anything past that count can be old data.
                        TalkgroupMP3Writers[talkgroupinfo.calltargetid].MP3FileWriter.Write(e.Buffer, 0, e.BytesRecorded);
                        TalkgroupMP3Writers[talkgroupinfo.calltargetid].Position += e.BytesRecorded;
                    } catch (Exception ex) {
                        log.Error(string.Format("Error saving audio to MP3: {0}", ex.Message));
                        // The message box blocks this capture callback until the user closes it.
                        // The caller then stops all recording.
                        MessageBoxResult result = System.Windows.MessageBox.Show(string.Format("An error was encountered when trying to save audio '{0}'\n\nError received: '{1}'", talkgroupinfo.calltargetid, ex.Message), "Error saving audio", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }

                } else {
                    log.Error(string.Format("TalkgroupMP3Writers does not exist '{0}' Voice Receiver '{1}'", talkgroupinfo.calltargetid, RecordingDeviceNumber));
                }
            }

            // The WAV writer also runs in MP3 mode when transcription is enabled. In that case the
            // same packet goes to both files, so both keep the same length.
            if (AudioFormat == WaveFormat || Settings.TranscribeAzureEnabled) {  // WAVE
                if (TalkgroupWaveWriters.ContainsKey(talkgroupinfo.calltargetid)) {
                    try {
                        TalkgroupWaveWriters[talkgroupinfo.calltargetid].Write(e.Buffer, 0, e.BytesRecorded);
                    }
                    catch (Exception ex) {
                        log.Error(string.Format("Error saving audio to WAVE: {0}", ex.Message));
                        MessageBoxResult result = System.Windows.MessageBox.Show(string.Format("An error was encountered when trying to save audio '{0}'\n\nError received: '{1}'", talkgroupinfo.calltargetid, ex.Message), "Error saving audio", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }

                } else {
                    log.Error(string.Format("TalkgroupWaveWriters does not exist '{0}' Voice Receiver '{1}'", talkgroupinfo.calltargetid, RecordingDeviceNumber));
                }
            }
            return true;
        }

        /// <summary>
        /// The previous call on this device is closed and logged before the new call's file is
        /// created. This keeps the old call's duration measured from its own writer and not from
        /// the new one.
        /// </summary>
        private void ReceiverNewCall(int RecordingDeviceNumber, talkgroup talkgroupinfo) {

            int StartPos = 0;

            // In Conversation mode the previous file is closed only when the target changes. A new
            // speaker on the same talkgroup keeps writing to the same file.
            if (RecordingFormat == ConversationFormat &&
                PastTalkgroup[RecordingDeviceNumber].calltargetid != talkgroupinfo.calltargetid && PastTalkgroup[RecordingDeviceNumber].targetid != null) {

                StopAudioFileRecording(PastTalkgroup[RecordingDeviceNumber].calltargetid, RecordingDeviceNumber);

            } if (RecordingFormat == IndividualFormat && PastTalkgroup[RecordingDeviceNumber].calltargetid != null) {

                // In Individual mode every new call closes the previous file, even for the same
                // target. A new source on the same talkgroup therefore gets its own file.
                StopAudioFileRecording(PastTalkgroup[RecordingDeviceNumber].calltargetid, RecordingDeviceNumber);

            }

            // In Continuous mode nothing was closed above. The previous call's length is measured
            // from the still-open file and logged as a segment of it here.
            if (PastTalkgroup[RecordingDeviceNumber].targetid != null && PastTalkgroup[RecordingDeviceNumber].calltargetid != null) {
                if (TalkgroupDatabase[PastTalkgroup[RecordingDeviceNumber].calltargetid].TalkGroupInfo.calltargetid != null) {
                    if (TalkgroupDatabase.ContainsKey(PastTalkgroup[RecordingDeviceNumber].calltargetid)) {
                        CalcCallDuration(TalkgroupDatabase[PastTalkgroup[RecordingDeviceNumber].calltargetid]);
                        LogCallDatabase(TalkgroupDatabase[PastTalkgroup[RecordingDeviceNumber].calltargetid]);
                    }
                }
            }

            if (AudioFormat == MP3Format) {  // MP3

                string MP3Filename = "";
                // Create a new audio output file if one doesn't exist for this talkgroup
                if (!TalkgroupMP3Writers.ContainsKey(talkgroupinfo.calltargetid)) {
                    // CreateAudioOutputFile returns the file path without an extension. The
                    // transcription WAV below reuses that path, so the .mp3 and .wav files share a
                    // name.
                    MP3Filename = CreateAudioOutputFile(talkgroupinfo, RecordingDeviceNumber, MP3Format);
                }

                // Create a PCM file for transcribing so that we can record/buffer whitespace in real-time
                // In order to transcribe perfectly, we need the original WAV file (realtime files from radio are 8k, 16bit)
                // Make sure its not null since we might have already created it in the code above when CreateAudioOutputFile is called
                if (Settings.TranscribeAzureEnabled) {
                    if (!TalkgroupWaveWriters.ContainsKey(talkgroupinfo.calltargetid)) {
                        try {

                            // The name is empty when the MP3 writer already existed. In that case
                            // no transcription WAV is opened here, because CreateAudioOutputFile
                            // is the only place that supplies the name.
                            if (MP3Filename.Length > 0) {
                                TalkgroupWaveWriters.Add(talkgroupinfo.calltargetid, new CueWaveFileWriter(Path.Combine(AudioOutputFolder, MP3Filename + ".wav"), RecordingStreams[RecordingDeviceNumber].AudioWaveIn.WaveFormat));
                            }
                        } catch (Exception ex) {
                            log.Error(string.Format("Error adding Wave writer: {0}", ex.Message));
                        }
                    }
                }
            }

            // Wave Format
            if (AudioFormat == WaveFormat) {
                // Create a new audio output file if one doesn't exist for this talkgroup
                if (!TalkgroupWaveWriters.ContainsKey(talkgroupinfo.calltargetid)) {
                    CreateAudioOutputFile(talkgroupinfo, RecordingDeviceNumber, WaveFormat);
                }
            }

            try {
                // StartPos is the offset of this call inside the file, counted in samples.
                // Continuous and Conversation files hold several calls, so the subtitle start
                // comes from this offset and not from zero.
                StartPos = CalcAudioFileCurrentPosition(talkgroupinfo.calltargetid);
            } catch (Exception ex) {
                // CalcAudioFileCurrentPosition throws when no writer exists for the target, for
                // example when the file could not be created. The call then starts at offset 0.
                StartPos = 0;   // first call, file isn't created yet
            }

            if (TalkgroupDatabase.ContainsKey(talkgroupinfo.calltargetid)) {
                // A new record for each call in the same file: the previous call's record was handed
                // on to the notification, transcription and database queues and must not change.
                RecordingDatabase prev = TalkgroupDatabase[talkgroupinfo.calltargetid];
                TalkgroupDatabase[talkgroupinfo.calltargetid] = new RecordingDatabase { Filename = prev.Filename, SeqNo = prev.SeqNo, CallDuration = 0 };
                TalkgroupDatabase[talkgroupinfo.calltargetid].StartTime = TimeSynch.UtcNow;
                TalkgroupDatabase[talkgroupinfo.calltargetid].StartPosition = StartPos;
                // A copy is stored so that later changes to the live metadata entry do not change
                // the logged call info.
                TalkgroupDatabase[talkgroupinfo.calltargetid].TalkGroupInfo = talkgroupinfo.CreateShallowCopy(talkgroupinfo);
                TalkgroupDatabase[talkgroupinfo.calltargetid].RecordingDeviceNumber = RecordingDeviceNumber;
            } else {
                log.Error(string.Format("TalkgroupDatabase does not exist '{0}'", talkgroupinfo.calltargetid));
            }

            // The device is marked as in a call only after the file and database entry are set up.
            AlreadyListening[RecordingDeviceNumber] = true;
        }


        // Find the current audio file position which we'll use to calulate our subtitles
        //
        private int CalcAudioFileCurrentPosition(string calltargetid) {

            int Position = 0;
            if (calltargetid != null) {
                // Find position of this audio file (time offset) so we can create the subtitles
                if (AudioFormat == MP3Format) {  // MP3
                    if (TalkgroupMP3Writers.ContainsKey(calltargetid)) {
                        // Position is a byte count. It is turned into sample frames by dividing by
                        // bytes per sample (AudioBitRate / 8) and then by the channel count. For
                        // example, 16000 bytes of 16-bit mono is 16000 / 2 / 1 = 8000 frames,
                        // which is one second at 8000 Hz. Callers divide by AudioSampleRate to get
                        // seconds.
                        Position = (int)(TalkgroupMP3Writers[calltargetid].Position / (AudioBitRate / 8) / AudioChannels);
                    } else {
                        // This will not happen, but log it just in case something went wrong
                        throw new ApplicationException(string.Format("MP3 Audio File Writer doesn't exist"));
                    }

                } else { // Wave
                    if (TalkgroupWaveWriters.ContainsKey(calltargetid)) {
                        Position = (int)(TalkgroupWaveWriters[calltargetid].Position / (AudioBitRate / 8) / AudioChannels);
                    } else {
                        // This will not happen, but log it just in case something went wrong
                        throw new ApplicationException(string.Format("WAVE Audio File Writer doesn't exist"));
                    }
                }
            }

            return (Position);
        }

        private void CalcCallDuration(RecordingDatabase CallInfo) {

            int StopPosition;

            try {
                StopPosition = CalcAudioFileCurrentPosition(CallInfo.TalkGroupInfo.calltargetid);
            } catch (Exception ex) {
                // With no writer left for the target, CallDuration and StartPositionSec keep their
                // previous values.
                return;
            }

            // Both offsets are frames, so duration = (stop - start) / AudioSampleRate. For
            // example, start 8000 and stop 28000 at 8000 Hz gives 2.5 s.
            TimeSpan AudioStartPosition = TimeSpan.FromSeconds(CallInfo.StartPosition / AudioSampleRate);
            TimeSpan AudioStopPosition = TimeSpan.FromSeconds((double)StopPosition / (double)AudioSampleRate);
            double Duration = AudioStopPosition.Subtract(AudioStartPosition).TotalSeconds;
            CallInfo.CallDuration = Duration;
            CallInfo.StartPositionSec = AudioStartPosition;
        }


        // Check to see if this controller is already using the voice receiver and if in the right mode, alert the user
        private void ReceiverCallSwitchCheck(int RecordingDeviceNumber, string VoiceReceiverName, string VoiceVCONumber, talkgroup talkgroupinfo) {
            // The same target can be granted to two voice receivers at once. Here the second
            // device records it as well and the receiver's duplicate counter goes up.
            if (TalkgroupDatabase.ContainsKey(talkgroupinfo.calltargetid)) {
                if (TalkgroupDatabase[talkgroupinfo.calltargetid].RecordingDeviceNumber != RecordingDeviceNumber) {
                    
                    // Target ID is already being recorded, if not is Continuous mode, warn the callS
                    if (RecordingFormat != ContinuousFormat) {
                        // Check if its still or we haven't determine the device number somehow, don't warn then
                        if (TalkgroupDatabase[talkgroupinfo.calltargetid].RecordingDeviceNumber != -1) {
                            log.Warn(string.Format("TargetID '{0}' still active on Voice Receiver '{1}-{2}', will be recorded by '{3}-{4}' as duplicate call",
                                talkgroupinfo.calltargetid,
                                RecordingStreams[TalkgroupDatabase[talkgroupinfo.calltargetid].RecordingDeviceNumber].VoiceReceiver,
                                RecordingStreams[TalkgroupDatabase[talkgroupinfo.calltargetid].RecordingDeviceNumber].VoiceReceiverVCO,
                                RecordingStreams[RecordingDeviceNumber].VoiceReceiver,
                                RecordingStreams[RecordingDeviceNumber].VoiceReceiverVCO));


                            MetaData.ReceiversMetaData[VoiceReceiverName + VoiceVCONumber].duplicate += 1;
                        }
                    }
                }
            }

        }

        // Update the call status for the UI for all audio vitual cables/capture devices
        //
        private void RecordingStatus() {
            string newDurationFormatted = "";
            // Runs on every "Listen" packet and covers every device, not only the one that sent
            // the packet.
            foreach (KeyValuePair<int, talkgroup> item in PastTalkgroup) {
                // Initialize the audio device
                if (RecordingStreams[item.Key].VoiceReceiver != null) {
                    if (MetaData.ReceiversMetaData.ContainsKey(RecordingStreams[item.Key].VoiceReceiver.ToLower() + RecordingStreams[item.Key].VoiceReceiverVCO.ToLower())) {
                        // Check the Action being sent by trunking software, only process and save "Listen" action audio
                        if (MetaData.ReceiversMetaData[RecordingStreams[item.Key].VoiceReceiver.ToLower() + RecordingStreams[item.Key].VoiceReceiverVCO.ToLower()].action == "Listen") {

                            int AudioFilePosition;
                            try {
                                AudioFilePosition = CalcAudioFileCurrentPosition(item.Value.calltargetid);
                            } catch (Exception ex) {
                                AudioFilePosition = 0;
                            }

                            // The elapsed time is the whole file length, not only the current
                            // call. In Continuous mode that is why the timeout check below is
                            // skipped.
                            TimeSpan ts = TimeSpan.FromSeconds((double)AudioFilePosition / (double)AudioSampleRate);
                            if (RecordingCallTimeout > 0 && RecordingFormat != ContinuousFormat) {
                                if (ts.TotalSeconds > RecordingCallTimeout) {
                                    log.Warn(string.Format("TargetID '{0}' on Voice Receiver '{1}-{2}', has exceeded the Call recording timeout value. Recording of the call has been stopped",
                                        MetaData.ReceiversMetaData[RecordingStreams[item.Key].VoiceReceiver.ToLower() + RecordingStreams[item.Key].VoiceReceiverVCO.ToLower()].calltargetid,
                                        RecordingStreams[item.Key].VoiceReceiver,
                                        RecordingStreams[item.Key].VoiceReceiverVCO));

                                    // Close this file and mark the call as timed out
                                    lock (talkgroupinfoLock) {
                                        // Make sure final checks to see if the trunking software didn't send some information since it took so long
                                        if (MetaData.ReceiversMetaData.ContainsKey(RecordingStreams[item.Key].VoiceReceiver.ToLower() + RecordingStreams[item.Key].VoiceReceiverVCO.ToLower())) {
                                            // Setting the action to "Timed Out" makes the next
                                            // packet from this receiver take the non-"Listen"
                                            // path, which closes the call through the park logic.
                                            MetaData.ReceiversMetaData[RecordingStreams[item.Key].VoiceReceiver.ToLower() + RecordingStreams[item.Key].VoiceReceiverVCO.ToLower()].action = "Timed Out";
                                        }
                                        AppWindow.CurrentTalkgroup = new ObservableSortedDictionary<string, talkgroup>(new ReceiverComparer(), MetaData.ReceiversMetaData);
                                    }
                                }
                            }

                            // Format duration
                            if (ts.Hours > 0) {
                                newDurationFormatted = string.Format("{0}:{1}:{2}.{3}",
                                ts.Hours.ToString("0"), ts.Minutes.ToString("00"), ts.Seconds.ToString("00"), (ts.Milliseconds / 100).ToString("0"));
                            } else if (ts.Minutes > 0) {
                                newDurationFormatted = string.Format("{1}:{2}.{3}",
                                "", ts.Minutes.ToString("0"), ts.Seconds.ToString("00"), (ts.Milliseconds / 100).ToString("0"));

                            } else {
                                newDurationFormatted = string.Format("{2}.{3}",
                                "", "", ts.Seconds.ToString("0"), (ts.Milliseconds / 100).ToString("0"));
                            }

                            // Check if there's any changes so we're not updating the UI unnessarily
                            lock (talkgroupinfoLock) {
                                if (MetaData.ReceiversMetaData.ContainsKey(RecordingStreams[item.Key].VoiceReceiver.ToLower() + RecordingStreams[item.Key].VoiceReceiverVCO.ToLower())) {
                                    // The UI collection is rebuilt only when the displayed text
                                    // changes. Without this check it would be rebuilt on every
                                    // buffer.
                                    if (MetaData.ReceiversMetaData[RecordingStreams[item.Key].VoiceReceiver.ToLower() + RecordingStreams[item.Key].VoiceReceiverVCO.ToLower()].recordinglength != newDurationFormatted) {
                                        MetaData.ReceiversMetaData[RecordingStreams[item.Key].VoiceReceiver.ToLower() + RecordingStreams[item.Key].VoiceReceiverVCO.ToLower()].isrecording = true;
                                        MetaData.ReceiversMetaData[RecordingStreams[item.Key].VoiceReceiver.ToLower() + RecordingStreams[item.Key].VoiceReceiverVCO.ToLower()].recordinglength = newDurationFormatted;
                                        AppWindow.CurrentTalkgroup = new ObservableSortedDictionary<string, talkgroup>(new ReceiverComparer(), MetaData.ReceiversMetaData);
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }


        // Stop audio recording to a specific output audio file
        //
        private void StopAudioFileRecording(string talkgroupcalltargetid, int DeviceNumber) {

            Boolean stillinuse = false;

            if (talkgroupcalltargetid != null) {

                // Verify no other capture devices are still using this target (edge case)
                foreach (KeyValuePair<int, talkgroup> talkgroupdevice in PastTalkgroup) {
                    // Another device that is still in a call on the same target is writing into
                    // the same file, which is keyed by calltargetid. So the file is left open
                    // until the last device lets go of it.
                    if (AlreadyListening[talkgroupdevice.Key] && talkgroupdevice.Key != DeviceNumber) {
                        if (talkgroupdevice.Value.calltargetid == talkgroupcalltargetid) {
                            stillinuse = true;
                        }
                    }
                }

                if (!stillinuse) {

                    // Determine call duration before file got closed
                    CalcCallDuration(TalkgroupDatabase[talkgroupcalltargetid]);

                    // Close the audio file
                    if (AudioFormat == MP3Format) {
                        if (TalkgroupMP3Writers.ContainsKey(talkgroupcalltargetid)) {
                            TalkgroupMP3Writers[talkgroupcalltargetid].MP3FileWriter.Dispose(); // Close File
                            TalkgroupMP3Writers.Remove(talkgroupcalltargetid);
                            log.Debug(string.Format("Removing talkgroup ({0}) from TalkgroupMP3Writers", talkgroupcalltargetid));
                        }
                    }

                    // Check audio format or streaming format to see if we've created a Wave file or not
                    if (AudioFormat == WaveFormat || Settings.TranscribeAzureEnabled) {
                        if (TalkgroupWaveWriters.ContainsKey(talkgroupcalltargetid)) {
                            TalkgroupWaveWriters[talkgroupcalltargetid].Dispose();
                            TalkgroupWaveWriters.Remove(talkgroupcalltargetid);
                            log.Debug(string.Format("Removing talkgroup ({0}) from TalkgroupWaveWriters", talkgroupcalltargetid));
                        }
                    }

                    // Log talkgroup call information into our local database
                    if (TalkgroupDatabase.ContainsKey(talkgroupcalltargetid)) {
                        LogCallDatabase(TalkgroupDatabase[talkgroupcalltargetid]);
                        TalkgroupDatabase.Remove(talkgroupcalltargetid);
                    }
                } else {
                    log.Info(string.Format("Talkgroup ({0}) still in use, will not close audio file", talkgroupcalltargetid));
                }

            }

            // Remove Past Talkgroup
            PastTalkgroup[DeviceNumber] = new talkgroup();
        }


        // Create audio output file object
        //
        //
        // CreateAudioOutputFile
        // TalkGroupInfo - talkgroup info
        // DeviceNumber - Capture device
        // AudioFileFormat - Mp3Format , Waveformat
        private string CreateAudioOutputFile(talkgroup talkgroupinfo, int DeviceNumber, int AudioFileFormat) {
            string RelativePath = "";

            log.Debug(string.Format("Creating new audio file for targetid '{0}-{1}' Voice Receiver '{2}' Audio format '{3}'", talkgroupinfo.targetid, talkgroupinfo.systemid, DeviceNumber, (AudioFileFormat == MP3Format ? "MP3" : "WAV")));

            string CurrentDate = TimeSynch.Now.ToString("yyyy-MM-dd");

            // Generate the filename and path for the audio save file output
            RecordingDatabase CallInfo = new RecordingDatabase();
            CallInfo.TalkGroupInfo = talkgroupinfo;

            // The name comes from CallAudioOutput.CreateFile and has no extension. The extension
            // is added separately for each format below.
            // When the custom name can't be made, the default name is used (as CallImport does)
            RelativePath = CallAudioOutput.CreateFile(CallInfo, false, RecordingFormat) ?? CallAudioOutput.CreateFile(CallInfo, true, RecordingFormat);
            // if the file exists already, append a timestamp
            if (AudioFileFormat == MP3Format) {

                // Setup MP3 file recording
                ID3TagData tagData = new ID3TagData {
                    Title = string.Format("{0}-{1}", talkgroupinfo.targetid, talkgroupinfo.targetlabel),
                    Artist = string.Format("{0}-{1}", talkgroupinfo.systemid, talkgroupinfo.systemlabel),
                    Album = "",
                    Year = TimeSynch.Now.Year.ToString(),
                    Comment = "",
                    Genre = LameMP3FileWriter.Genres[101],		// Speech
                    Subtitle = ""
                };

                if (File.Exists(Path.Combine(AudioOutputFolder, RelativePath + ".mp3"))) {
                    if (CustomAudioFilename && CustomAudioFilenameFormat.Length > 0) {
                        log.Info(string.Format("Audio file already exists, current date and time will be added '{0}'", Path.Combine(AudioOutputFolder, RelativePath + ".mp3")));
                    }
                    // If the file already exists, a 17-digit local timestamp down to milliseconds
                    // (yyyyMMddHHmmssfff) is appended to the name. An existing recording is
                    // therefore never overwritten.
                    RelativePath = string.Format("{0}_{1}", RelativePath, TimeSynch.Now.ToString("yyyyMMddHHmmssfff"));
                }

                // Create the file we're going to record audio to
                try {
                    var MP3FileWriter = new LameMP3FileWriter
                        (Path.Combine(AudioOutputFolder, RelativePath + ".mp3"), RecordingStreams[DeviceNumber].AudioWaveIn.WaveFormat, MP3BitRate, tagData);

                    // Add a new recording stream to our list we're recording to
                    TalkgroupMP3Writers.Add(talkgroupinfo.calltargetid, new MP3Writer() {
                        MP3FileWriter = MP3FileWriter,
                        Filename = Path.Combine(AudioOutputFolder, RelativePath + ".mp3")
                    });
                }
                catch (Exception ex) {
                    log.Error(string.Format("Error adding MP3 writer: {0}", ex.Message));
                }

            } else if (AudioFileFormat == WaveFormat) {
                // Append the filename of the call if it already exists
                if (File.Exists(Path.Combine(AudioOutputFolder, RelativePath + ".wav"))) {
                    if (CustomAudioFilename && CustomAudioFilenameFormat.Length > 0) {
                        log.Info(string.Format("Audio file already exists, current date and time will be added '{0}'", Path.Combine(AudioOutputFolder, RelativePath + ".wav")));
                    }
                    RelativePath = string.Format("{0}_{1}", RelativePath, TimeSynch.Now.ToString("yyyyMMddHHmmssfff"));
                }

                // Create the file we're going to record audio to
                try {
                    // If the writer cannot be created, no entry is added. SaveAduioPacket then
                    // logs a missing writer on every packet for this target, and the call is still
                    // tracked in TalkgroupDatabase below.
                    TalkgroupWaveWriters.Add(talkgroupinfo.calltargetid, new CueWaveFileWriter(Path.Combine(AudioOutputFolder, RelativePath + ".wav"), RecordingStreams[DeviceNumber].AudioWaveIn.WaveFormat));
                }
                catch (Exception ex) {
                    log.Error(string.Format("Error adding Wave writer: {0}", ex.Message));
                }



            }

            // Track talkgroup in recording process and what audio filename its being saved as
            if (!TalkgroupDatabase.ContainsKey(talkgroupinfo.calltargetid)) {
                // Only the file name is set here. ReceiverNewCall fills in start time, position,
                // talkgroup info and device afterwards.
                TalkgroupDatabase.Add(talkgroupinfo.calltargetid, new RecordingDatabase());
                TalkgroupDatabase[talkgroupinfo.calltargetid].Filename = RelativePath;
            } else {
                log.Error(string.Format("TalkgroupDatabase already exists'{0}-{1}'", talkgroupinfo.targetid, talkgroupinfo.systemid));
            }
            return RelativePath;
        }


        // Stop recording audio to all the capture devices

        public void Stop() {
            // Close all the capture devices
            foreach (KeyValuePair<int, AudioStream> stream in RecordingStreams) {
                if (RecordingStreams[stream.Key].AudioWaveIn != null) {
                    log.InfoFormat("Stopping audio recording '{0}-{1}'", stream.Value.VoiceReceiver, stream.Value.VoiceReceiverVCO);
                    try {
                        // Capture is stopped before the files are closed, so no further
                        // DataAvailable callback writes into a disposed writer.
                        RecordingStreams[stream.Key].AudioWaveIn.StopRecording();
                        RecordingStreams[stream.Key].AudioWaveIn.Dispose();
                    } catch (Exception ex) {
                        log.Error(string.Format("Error stopping audio wavein stream: {0}", ex.Message));
                    }

                    if (PastTalkgroup.ContainsKey(stream.Key)) {
                        if (PastTalkgroup[stream.Key].targetid != null) {
                            if (TalkgroupDatabase.ContainsKey(PastTalkgroup[stream.Key].calltargetid)) {
                                StopAudioFileRecording(PastTalkgroup[stream.Key].calltargetid, stream.Key);
                            }
                        }
                    }
                }
                // This sets a property on the stored object, not a dictionary entry, so it is
                // allowed while the dictionary is being enumerated.
                RecordingStreams[stream.Key].AudioWaveIn = new WaveIn();
            }
            // TalkgroupDatabase is cleared without logging, so only calls closed through
            // StopAudioFileRecording above reach the database.
            PastTalkgroup.Clear();
            TalkgroupDatabase.Clear();

            // Close all the recording channels
            foreach (KeyValuePair<string, CueWaveFileWriter> TalkgroupWaveWriter in TalkgroupWaveWriters) {
                if (TalkgroupWaveWriter.Value != null) {
                    TalkgroupWaveWriter.Value.Dispose();
                }
            }

            foreach (KeyValuePair<string, MP3Writer> TalkgroupMP3Writer in TalkgroupMP3Writers) {
                if (TalkgroupMP3Writer.Value != null) {
                    if (TalkgroupMP3Writer.Value.MP3FileWriter != null) {
                        TalkgroupMP3Writer.Value.MP3FileWriter.Dispose();
                    }
                }
            }
            TalkgroupWaveWriters.Clear();
            TalkgroupMP3Writers.Clear();

            // Mark each device as no longer recording
            foreach (KeyValuePair<int, AudioStream> stream in RecordingStreams) {
                if (RecordingStreams[stream.Key].VoiceReceiverVCO != null) {
                    lock (talkgroupinfoLock) {
                        if (MetaData.ReceiversMetaData.ContainsKey(RecordingStreams[stream.Key].VoiceReceiver.ToLower() + RecordingStreams[stream.Key].VoiceReceiverVCO.ToLower())) {
                            MetaData.ReceiversMetaData[RecordingStreams[stream.Key].VoiceReceiver.ToLower() + RecordingStreams[stream.Key].VoiceReceiverVCO.ToLower()].isrecording = false;
                            MetaData.ReceiversMetaData[RecordingStreams[stream.Key].VoiceReceiver.ToLower() + RecordingStreams[stream.Key].VoiceReceiverVCO.ToLower()].recordinglength = "";
                        }

                        // The UI collection is rebuilt for each device. Only the last rebuild is
                        // the one that shows.
                        AppWindow.CurrentTalkgroup = new ObservableSortedDictionary<string, talkgroup>(new ReceiverComparer(), MetaData.ReceiversMetaData);
                    }
                }
            }

            if (AppWindow != null) {
                AppWindow.IsRecording = false;
            }

            RecordingStreams.Clear();

            // Clear any auto device recordings
            lock (talkgroupinfoLock) {
                AutoVoiceRecordingDevices.Clear();
            }

            // Stop watchdog
            NoCallWatchdog.Stop();
        }


        // Stop a specific capture device from recording
        public void Stop (string VoiceReceiver, string VoiceReceiverVCO) {
            int cnt = 0;
            int DeviceNumber = 0;

            // We're going to use simple index numbers for AudioSourceName, SDRSourceName so multiple
            // SDRs can have the same names, only, we can't really guarentee which SDR we're stopping when
            // searching by names, so as a backup, we'll also search to make sure at least "one" is stopped
            foreach (var stream in RecordingStreams) {

                // Several streams can share the same receiver and VCO names. Only the last match
                // is stopped.
                if (RecordingStreams[stream.Key].VoiceReceiver == VoiceReceiver && RecordingStreams[stream.Key].VoiceReceiverVCO == VoiceReceiverVCO) {
                    cnt += 1;
                    DeviceNumber = stream.Key;
                }
            }

            if (cnt > 0) {
                if (RecordingStreams[DeviceNumber].AudioWaveIn != null) {
                    log.InfoFormat("Stopping recording using device '{2}' for Voice Receiver '{0}-{1}'", VoiceReceiver, VoiceReceiverVCO, WaveIn.GetCapabilities(DeviceNumber).ProductName);
                    try {
                        RecordingStreams[DeviceNumber].AudioWaveIn.StopRecording();
                        RecordingStreams[DeviceNumber].AudioWaveIn.Dispose();
                    } catch (Exception ex) {
                        log.Error(string.Format("Error stopping audio wavein stream: {0}", ex.Message));
                    }

                    if (PastTalkgroup.ContainsKey(DeviceNumber)) {
                        if (PastTalkgroup[DeviceNumber].targetid != null) {
                            if (TalkgroupDatabase.ContainsKey(PastTalkgroup[DeviceNumber].calltargetid)) {
                                StopAudioFileRecording(PastTalkgroup[DeviceNumber].calltargetid, DeviceNumber);
                            }
                        }
                    }
                }

                lock (talkgroupinfoLock) {
                    // The key is built before the stream is replaced at the end, while
                    // VoiceReceiver is still set.
                    string VoiceReceiverKey = RecordingStreams[DeviceNumber].VoiceReceiver.ToLower() + RecordingStreams[DeviceNumber].VoiceReceiverVCO.ToLower();
                    if (MetaData.ReceiversMetaData.ContainsKey(VoiceReceiverKey)) {
                        MetaData.ReceiversMetaData[VoiceReceiverKey].isrecording = false;
                        MetaData.ReceiversMetaData[VoiceReceiverKey].recordinglength = "";
                    }

                    AppWindow.CurrentTalkgroup = new ObservableSortedDictionary<string, talkgroup>(new ReceiverComparer(), MetaData.ReceiversMetaData);
                }

                // The keys are full sound card names and ProductName is a shortened one: match as AutoDevice does
                string ProductName = WaveIn.GetCapabilities(DeviceNumber).ProductName;
                lock (talkgroupinfoLock) {
                    foreach (string k in AutoVoiceRecordingDevices.Keys.Where(k => k.StartsWith(ProductName) || k.Replace("Input", "Output").StartsWith(ProductName)).ToList()) {
                        AutoVoiceRecordingDevices.Remove(k);
                    }
                }

                // The device number stays in RecordingStreams with an empty stream. Unlike the
                // full Stop(), this does not remove the device.
                RecordingStreams[DeviceNumber] = new AudioStream();
            }

        }

        // LogCallDatabase
        // TalkGroupInfo - talkgroup info
        // others need to be filled from Audio File object
        public Boolean LogCallDatabase(RecordingDatabase CallInfo) {

            //Check if call length
            string audioFileExtension;
            // The stored name has no extension until the file's first call is logged. A later
            // call in the same file takes over that name, extension included, so the check stops
            // it being added twice.
            if (AudioFormat == MP3Format) {  // MP3
                audioFileExtension = ".mp3";
                if (!CallInfo.Filename.EndsWith(audioFileExtension)) {
                    CallInfo.Filename = CallInfo.Filename + audioFileExtension;
                }
            } else { // WAV 
                audioFileExtension = ".wav";
                if (!CallInfo.Filename.EndsWith(audioFileExtension)) {
                    CallInfo.Filename = CallInfo.Filename + audioFileExtension;
                }
            }

            // Check the length of the call, if its no greater than or equal to the min length specified in the settings,
            // skip recording this call
            if (Settings.AudioMinLengthMS > 0 || Settings.AudioMaxLengthMS > 0) {
                // Duration is rounded to hundredths before the limits are compared. For example,
                // with AudioMinLengthMS = 1500 the limit is 1.5 s, so 1.494 s rounds to 1.49 and
                // is dropped, while 1.496 s rounds to 1.50 and is kept.
                double length = Math.Round(CallInfo.CallDuration, 2, MidpointRounding.AwayFromZero);
                // && binds tighter than ||, so the maximum is enforced only when AudioMaxLengthMS
                // > 0. With a minimum of 0, the first test can never be true.
                if (length < Convert.ToDouble(Settings.AudioMinLengthMS) / 1000.0 || length > Convert.ToDouble(Settings.AudioMaxLengthMS) / 1000.0 && Settings.AudioMaxLengthMS > 0) {

                    if (length < Convert.ToDouble(Settings.AudioMinLengthMS) / 1000.0) {
                        log.InfoFormat("Call will not be saved due to being too short, Call Length: '{9}' Min length: '{10}'. Talkgroup info = '{0}', '{1}', '{2}', '{3}-{4}', '{5}-{6}', '{7}', '{8}'",
                            CallInfo.TalkGroupInfo.systemid, CallInfo.TalkGroupInfo.frequency, CallInfo.TalkGroupInfo.receiver, CallInfo.TalkGroupInfo.targetid,
                            CallInfo.TalkGroupInfo.targetlabel, CallInfo.TalkGroupInfo.sourceid,
                            CallInfo.TalkGroupInfo.sourcelabel, CallInfo.CallDuration, CallInfo.StartTimeEpoch,
                            Math.Round(CallInfo.CallDuration, 2, MidpointRounding.AwayFromZero), Convert.ToDouble(Settings.AudioMinLengthMS) / 1000.0);

                    } else {
                        log.InfoFormat("Call will not be saved due to being too long, Call Length: '{9}' Max length: '{10}'. Talkgroup info = '{0}', '{1}', '{2}', '{3}-{4}', '{5}-{6}', '{7}', '{8}'",
                            CallInfo.TalkGroupInfo.systemid, CallInfo.TalkGroupInfo.frequency, CallInfo.TalkGroupInfo.receiver, CallInfo.TalkGroupInfo.targetid,
                            CallInfo.TalkGroupInfo.targetlabel, CallInfo.TalkGroupInfo.sourceid,
                            CallInfo.TalkGroupInfo.sourcelabel, CallInfo.CallDuration, CallInfo.StartTimeEpoch,
                            Math.Round(CallInfo.CallDuration, 2, MidpointRounding.AwayFromZero), Convert.ToDouble(Settings.AudioMaxLengthMS) / 1000.0);

                    }

                    // Only a file that holds this call alone and is closed is deleted: the other
                    // calls of a Continuous or Conversation file are kept.
                    if (CallInfo.StartPosition == 0 && !AudioFilesInUse().Contains(Path.Combine(AudioOutputFolder, CallInfo.Filename)) && File.Exists(Path.Combine(AudioOutputFolder, CallInfo.Filename))) {
                        try {
                            File.Delete(Path.Combine(AudioOutputFolder, CallInfo.Filename));


                            // Delete the /call_audio transcription WAV file (if this was a WAV)
                            if (Settings.TranscribeAzureEnabled) {
                                // In MP3 mode the transcription WAV has the same base name, so
                                // changing the extension finds it.
                                string wavFilename = Path.ChangeExtension(CallInfo.Filename, "wav");
                                try {
                                    if (File.Exists(Path.Combine(AudioOutputFolder, wavFilename))) {
                                        File.Delete(Path.Combine(AudioOutputFolder, wavFilename));
                                    }
                                }
                                catch (Exception ex) {
                                    log.ErrorFormat("Error deleting call audio transcribe file '{0}': '{1}'", wavFilename, ex.Message);
                                }
                            }

                        }
                        catch (Exception ex) {
                            log.ErrorFormat("Error deleting call audio file '{0}': '{1}'", CallInfo.Filename, ex.Message);
                        }
                    }

                    // A dropped call still clears the device claim and resets the watchdog, the
                    // same as a saved call.
                    TalkgroupDatabase[CallInfo.TalkGroupInfo.calltargetid].RecordingDeviceNumber = -1;

                    // Reset watchdog for no paging calls, do this now so we don't set anything off while processing calls
                    NoCallWatchdog.Reset();
                    return false;
                }
            }

            // Create the subtitles
            if (CreateSubtitles) {
                try {
                    // The file is opened in append mode, and SeqNo counts up for each record. So
                    // every call in a Continuous or Conversation file adds one more cue to the
                    // same .srt file.
                    using (StreamWriter m_streamWriter = new StreamWriter(Path.Combine(AudioOutputFolder, CallInfo.Filename + ".srt"), true)) {
                        TimeSpan stopPosition = CallInfo.StartPositionSec.Add(TimeSpan.FromSeconds(CallInfo.CallDuration));
                        // Milliseconds are printed as three digits, e.g. 450 ms as ",450".
                        m_streamWriter.WriteLine("{0}\r\n{1}:{2}:{3},{4} --> {5}:{6}:{7},{8}\r\n{9}\r\n{10}\r\n",
                        ++CallInfo.SeqNo,
                        CallInfo.StartPositionSec.Hours.ToString("00"), CallInfo.StartPositionSec.Minutes.ToString("00"), CallInfo.StartPositionSec.Seconds.ToString("00"), CallInfo.StartPositionSec.Milliseconds.ToString("000"),
                        stopPosition.Hours.ToString("00"), stopPosition.Minutes.ToString("00"), stopPosition.Seconds.ToString("00"), stopPosition.Milliseconds.ToString("000"),
                        CallInfo.StartTime.ToLocalTime().ToString("h:mm:sstt"),
                        "Source:" + CallInfo.TalkGroupInfo.sourceid + "-" + CallInfo.TalkGroupInfo.sourcelabel);
                    }
                } catch (Exception ex) {
                    log.Error(string.Format("Error writing Subtitles: {0}", ex.Message));
                }
            }

            // To speed up saving recording to database, we're going to use a queue
            // we'll store calls that need to be saved and add it to the database at the beginning
            // of this routine, in case any of the previous attemps failed to connect to the database
            lock (Trunking_Recorder.Database.Manager.DBCallQueue) {
                while (Trunking_Recorder.Database.Manager.DBCallQueue.Count > 0) {
                    // Peek, and Dequeue only after a successful insert. A call that fails stays at
                    // the head of the queue and is tried again on the next call. The break then
                    // leaves later entries untouched.
                    RecordingDatabase queuedCallInfo = Trunking_Recorder.Database.Manager.DBCallQueue.Peek();
                    log.Debug(string.Format("Saving previous call to DB '{0}'", queuedCallInfo.TalkGroupInfo.sourceid));

                    try {
                        long currentCallID = Trunking_Recorder.Database.Manager.InsertCall(queuedCallInfo);
                        queuedCallInfo.CallID = currentCallID;
                            
                        // Push thie incoming call to the notifcations thread
                        Notifications.AddCall(queuedCallInfo);

                        // Push the incoming call to the Transcription thread
                        Transcribe.AddCall(queuedCallInfo);

                        // remove the record from the queue, we saved it
                        Trunking_Recorder.Database.Manager.DBCallQueue.Dequeue();
                    }
                    catch (Exception ex) {
                        log.Error(string.Format("Error saving queue call to Database, will retry later: {0}", ex.Message.Replace(Environment.NewLine, "-")));
                        // if there was an error, stop trying to process the queue, we'll try again later
                        break;
                    }

                }

            }

            // Now save the CURRENT CALL
            try {
                log.DebugFormat("Saving call to DB 'Talkgroup info = '{0}', '{1}', '{2}', '{3}-{4}', '{5}-{6}', '{7}', '{8}'", 
                    CallInfo.TalkGroupInfo.systemid, CallInfo.TalkGroupInfo.frequency, CallInfo.TalkGroupInfo.receiver, CallInfo.TalkGroupInfo.targetid, 
                    CallInfo.TalkGroupInfo.targetlabel, CallInfo.TalkGroupInfo.sourceid, 
                    CallInfo.TalkGroupInfo.sourcelabel, CallInfo.CallDuration, CallInfo.StartTimeEpoch);
                long currentCallID = Trunking_Recorder.Database.Manager.InsertCall(CallInfo);
                CallInfo.CallID = currentCallID;
                log.DebugFormat("Saved call to DB, CallID '{0}", currentCallID);


                // Push thie incoming call to the notifcations thread
                Notifications.AddCall(CallInfo);

                // Push the incoming call to the Transcription thread
                Transcribe.AddCall(CallInfo);

                // Push the call data to the browser
                WebServer.BroadcastCall(CallInfo);

            }
            catch (Exception ex) {
                // We were unable to insert the call into the database (despite having tried over and over again), error out, but save the call in a queue
                // that we'll save later
                log.Error(string.Format("Error saving call to Database, will retry later: {0}", ex.Message.Replace(Environment.NewLine, "-")));
                lock (Trunking_Recorder.Database.Manager.DBCallQueue) {
                    // The failed call is queued with its CallID unset. Notifications and
                    // transcription for it happen only when the queue is drained later.
                    Trunking_Recorder.Database.Manager.DBCallQueue.Enqueue(CallInfo);
                }
            }

            // If we have a new audio output file in use (file) for this talkgroup, send it over to the C.A.L.L.S. portion of the server
            // This is done last, just to give a few seconds in case anyone needs access to the files
            string audioOutputFilename = null;
            if (AudioFormat == MP3Format) {  // MP3
                if (TalkgroupMP3Writers.Count > 0) {
                    if (TalkgroupMP3Writers.ContainsKey(CallInfo.TalkGroupInfo.calltargetid)) {
                        audioOutputFilename = TalkgroupMP3Writers[CallInfo.TalkGroupInfo.calltargetid].Filename;
                    }
                }

            } else { // WAV 
                if (TalkgroupWaveWriters.Count > 0) {
                    if (TalkgroupWaveWriters.ContainsKey(CallInfo.TalkGroupInfo.calltargetid)) {
                        audioOutputFilename = TalkgroupWaveWriters[CallInfo.TalkGroupInfo.calltargetid].Filename;
                    }
                }
            }

            // The call is passed on only when the writer still open for this target is not writing
            // this same file. This is true once the file has been closed, or when a newer file for
            // the target has replaced it.
            if (audioOutputFilename != Path.Combine(AudioOutputFolder, CallInfo.Filename)) {
                CallStreams.AddCall(CallInfo);
                CallStreams.AddUploadCall(CallInfo);
            }

            // -1 tells ReceiverCallSwitchCheck that no device holds this target any more.
            TalkgroupDatabase[CallInfo.TalkGroupInfo.calltargetid].RecordingDeviceNumber = -1;

            // Reset watchdog for no paging calls
            NoCallWatchdog.Reset();
            return true;
        }

        public List<RecordingDatabase> InProgress() {
            List<RecordingDatabase> CallsInProgress = new List<RecordingDatabase>();
            // Find position of this audio file (time offset) so we can create the subtitles
            foreach (KeyValuePair<string, RecordingDatabase> talkgroup in TalkgroupDatabase) {

                // Reading durations updates each record in place, so callers see the live duration
                // of each call in progress.
                if (talkgroup.Value.TalkGroupInfo != null) {
                    CalcCallDuration(talkgroup.Value);
                    CallsInProgress.Add(talkgroup.Value);
                }
            }

            return CallsInProgress;
        }

        public List<string> AudioFilesInUse() {

            List<string> filesInUse = new List<string>();
            // Find position of this audio file (time offset) so we can create the subtitles
            if (AudioFormat == MP3Format) {  // MP3
                foreach (KeyValuePair<string, MP3Writer> talkgroup in TalkgroupMP3Writers) {
                    filesInUse.Add(talkgroup.Value.Filename);
                }
            } else { // Wave
                foreach (KeyValuePair<string, CueWaveFileWriter> talkgroup in TalkgroupWaveWriters) {
                    filesInUse.Add(talkgroup.Value.Filename);
                }
            }
            return filesInUse;
        }

        /// <summary>
        /// Exact match on ProductName. Returns -1 when no capture device matches.
        /// </summary>
        public int Device (string DeviceName) {
            for (int device = 0; device < WaveIn.DeviceCount; device++) {
                if (WaveIn.GetCapabilities(device).ProductName == DeviceName) {
                    return device;
                }
            }
            return -1;
        }

        /// <summary>
        /// Matches by prefix because the WaveIn product name is a shortened form of the full device
        /// name. The caller passes the full name and the device reports the shortened one.
        /// </summary>
        public int AutoDevice(string DeviceName) {
            if (DeviceName.Length > 0) {

                // Remember, this is a list of its shortened name
                for (int device = 0; device < WaveIn.DeviceCount; device++) {
                    if (DeviceName.StartsWith(WaveIn.GetCapabilities(device).ProductName)) {
                        return device;
                    }
                }

                // Remember, this is a list of its shortened name
                for (int device = 0; device < WaveIn.DeviceCount; device++) { 

                    // A work around for devices whose log just mentions its 'output' not input, so need to catch that edge case
                    // since the audio relay won't know what the audio device name is if its shortened to the max string length
                    if (DeviceName.Replace("Input", "Output").StartsWith(WaveIn.GetCapabilities(device).ProductName)) {
                        return device;
                    }
                }
            }
            return -1;
        }


    }
}
