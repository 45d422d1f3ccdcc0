using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DrWPF.Windows.Data;

namespace Trunking_Recorder
{
    /// <summary>
    /// Listens for Unitrunker voice receiver metadata and keeps the current state of each receiver.
    /// </summary>
    public class MetaData
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // UDP port on this machine where Unitrunker v2 sends its metadata lines, one line per datagram.
        // No port appears anywhere else in the program, so it is fixed here.
        public const int MetaDataUDPPort = 23140;

        // How often the v1 file is checked for new lines and the UDP wait times out.
        private const int PollMS = 250;

        // Call types of field 4 (Recording.cs header); the longest one that starts the text is taken.
        private static readonly string[] CallTypeNames = { "Antenna", "Arrive", "Audio", "Call Alert", "Call End", "Change", "Clear", "Default", "Delay", "Depart", "End", "End Voice",
            "Error", "Forward", "Grant", "Ident", "Join", "Leave", "Listen", "Mic Allow", "Mic Over", "Mic Sync", "Mute", "Noise Data", "Noise Voice",
            "Preview", "Rotate", "Scan", "Unit Call", "Unit Call Alert", "Unit Call Voice", "Unit Response" };

        // Current state of each voice receiver, keyed by receiver name + VCO, both lowercase (the key Recording builds)
        public static SortedDictionary<string, talkgroup> ReceiversMetaData = new SortedDictionary<string, talkgroup>();

        // Guards both the metadata entries and the per-device call state in Recording
        public static readonly object talkgroupinfoLock = new object();

        // Sound cards already announced for automatic recording, by their full name
        public static Dictionary<string, RecordingDevice> AutoVoiceRecordingDevices = new Dictionary<string, RecordingDevice>();

        public static event EventHandler<NewAudioRecordingDeviceEventArgs> NewAudioRecordingDevice;

        public AppWindow AppWindow { get; set; }

        private Thread listener;
        private volatile bool running;

        public static bool Subsribed()
        {
            return NewAudioRecordingDevice != null;
        }

        // Reads the Unitrunker v1 file (new lines as they are added) and the UDP datagrams of v2 on one thread
        public void Start(string MetaDataPath, string MetaDataFile)
        {
            string file = Path.Combine(MetaDataPath ?? "", MetaDataFile);
            running = true;
            listener = new Thread(() => Listen(file)) { IsBackground = true, Name = "MetaData" };
            listener.Start();
        }

        public void Stop()
        {
            // Not waited for: the thread may be raising NewAudioRecordingDevice, whose handler waits
            // for the UI thread that calls this. It ends within PollMS and closes the UDP port.
            running = false;
        }

        private void Listen(string file)
        {
            long filePosition = 0;
            UdpClient udp = null;
            try
            {
                udp = new UdpClient(MetaDataUDPPort);
                udp.Client.ReceiveTimeout = PollMS;
                log.InfoFormat("Listening for UDP MetaData on port {0}", MetaDataUDPPort);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Unable to listen for UDP MetaData on port {0}: {1}", MetaDataUDPPort, ex.Message);
            }

            // The file is read only from its end at start-up: what it holds then is old state.
            if (File.Exists(file))
            {
                filePosition = new FileInfo(file).Length;
            }

            while (running)
            {
                try
                {
                    if (udp != null)
                    {
                        IPEndPoint sender = null;
                        try
                        {
                            Update(System.Text.Encoding.UTF8.GetString(udp.Receive(ref sender)));
                        }
                        catch (SocketException)
                        {
                            // Timed out, nothing received
                        }
                    }
                    else
                    {
                        Thread.Sleep(PollMS);
                    }

                    if (File.Exists(file))
                    {
                        using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            // A shorter file was cleared or rewritten: read it from its start
                            if (fs.Length < filePosition)
                            {
                                filePosition = 0;
                            }
                            fs.Seek(filePosition, SeekOrigin.Begin);
                            byte[] data = new byte[fs.Length - filePosition];
                            int read = fs.Read(data, 0, data.Length);
                            // Only whole lines are taken; a line still being written is read next time
                            int end = read > 0 ? Array.LastIndexOf(data, (byte)'\n', read - 1) + 1 : 0;
                            foreach (string line in System.Text.Encoding.UTF8.GetString(data, 0, end).Split('\n'))
                            {
                                Update(line);
                            }
                            filePosition += end;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error reading MetaData: {0}", ex.Message);
                }
            }

            if (udp != null)
            {
                udp.Close();
            }
        }

        // Keeps one line as its receiver's new entry, refreshes the receiver list and announces a new
        // sound card for automatic recording
        private void Update(string line)
        {
            talkgroup info = ParseLine(line);
            if (info == null)
            {
                return;
            }

            RecordingDevice newDevice = null;
            lock (talkgroupinfoLock)
            {
                string key = info.receiver.ToLower() + info.receiverVCO.ToString().ToLower();
                talkgroup past;
                if (ReceiversMetaData.TryGetValue(key, out past))
                {
                    // The entry is replaced, never changed, because Recording keeps copies that share
                    // its targets. Recording's own fields carry over; the duplicate count only while
                    // the receiver stays on the same call.
                    info.isrecording = past.isrecording;
                    info.recordinglength = past.recordinglength;
                    if (past.targetid == info.targetid && past.siteid == info.siteid && past.systemid == info.systemid)
                    {
                        info.duplicate = past.duplicate;
                    }
                }
                ReceiversMetaData[key] = info;

                if (AppWindow != null)
                {
                    AppWindow.CurrentTalkgroup = new ObservableSortedDictionary<string, talkgroup>(new ReceiverComparer(), ReceiversMetaData);

                    // Checked on every line, so devices stopped by the midnight reset start again
                    if (Settings.VoiceRecordingDevicesAuto && AppWindow.IsRecording && info.receiverstream.Length > 0 && !AutoVoiceRecordingDevices.ContainsKey(info.receiverstream))
                    {
                        newDevice = new RecordingDevice { VoiceReceiverModel = info.receiver, VCO = info.receiverVCO, SoundCardName = info.receiverstream, Enabled = true };
                        AutoVoiceRecordingDevices.Add(info.receiverstream, newDevice);
                    }
                }
            }

            // Raised outside the lock: the handler waits for the UI thread, which takes the same lock
            if (newDevice != null && NewAudioRecordingDevice != null)
            {
                NewAudioRecordingDevice(this, new NewAudioRecordingDeviceEventArgs { receiverStream = newDevice.SoundCardName, recordingdevice = newDevice });
            }
        }

        /// <summary>
        /// Turns one metadata line into a receiver entry, or null when it is not one.
        /// The format is the one described in the Recording.cs header (fields 1-12 of the Unitrunker
        /// metadata, e.g. "V00003 B0000201 F000772090000 Mute MT Land Mobile Northwest Harris County
        /// FIRE RESPONDER R005DM RR150"); the same format is read from the v1 file and from the v2
        /// UDP datagrams.
        /// That format names no voice receiver, VCO or sound card, but Recording keys its entries by
        /// receiver + VCO and automatic recording needs the sound card. The plainest reading chosen
        /// here: the sender puts these three in front of the line, tab separated, because the names
        /// can hold spaces ("receiver\tVCO\tsound card\tV00003 ..."); the sound card may be empty.
        /// Fields 1-3 are the first three words without their letter. Field 4 is the longest call
        /// type of the list that the rest starts with. Field 5 is the next word. The last two words
        /// pack fields 8-11 ("R" + priority + mode, "R" + host file); the digits that end the last
        /// word are field 10, the talkgroup tag, the only number that names the talkgroup, so it is
        /// the target id as well as the target tag. Fields 6 and 7 (label and name) can both hold
        /// spaces and can't be told apart, so the words between are the target label together.
        /// The frequency (field 3, in Hz) is kept in MHz as "0.00000", as the call imports do.
        /// The line gives no caller, so the source is "" (unknown), which Recording expects; it is
        /// about a talkgroup, so the call type is "1" (Group).
        /// </summary>
        public static talkgroup ParseLine(string line)
        {
            string[] parts = (line ?? "").Trim('\uFEFF', '\r', '\n').Split('\t');
            int vco;
            if (parts.Length != 4 || parts[0].Trim().Length == 0 || !int.TryParse(parts[1], out vco))
            {
                return null;
            }

            string[] words = parts[3].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            long hz;
            if (words.Length < 4 || !words[0].StartsWith("V") || !words[1].StartsWith("B") || !words[2].StartsWith("F") || !long.TryParse(words[2].Substring(1), out hz))
            {
                return null;
            }
            string rest = string.Join(" ", words, 3, words.Length - 3) + " ";
            string action = CallTypeNames.Where(c => rest.StartsWith(c + " ")).OrderByDescending(c => c.Length).FirstOrDefault();
            if (action == null)
            {
                return null;
            }

            talkgroup info = new talkgroup
            {
                action = action,
                receiver = parts[0].Trim(),
                receiverVCO = vco,
                receiverstream = parts[2].Trim(),
                systemid = words[1].Substring(1),
                frequency = (hz / 1000000.0).ToString("0.00000"),
                sourceid = "",
                sourcelabel = "",
                sourcetag = "",
                calltype = "1"
            };

            string[] tgWords = rest.Substring(action.Length).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tgWords.Length >= 3)
            {
                string tag = new string(tgWords[tgWords.Length - 1].Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
                if (tag.Length > 0)
                {
                    info.targetid = tag;
                    info.targettag = tag;
                    info.targetlabel = string.Join(" ", tgWords, 1, tgWords.Length - 3);
                }
            }
            // Recording looks a "Listen" entry up by its target, so one without a talkgroup is no entry
            if (action == "Listen" && info.targetid == null)
            {
                return null;
            }
            return info;
        }
    }

    public class NewAudioRecordingDeviceEventArgs : EventArgs
    {
        public string receiverStream { get; set; }
        public RecordingDevice recordingdevice { get; set; }
    }
}
