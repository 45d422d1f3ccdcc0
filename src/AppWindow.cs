/*
 * Holds the main window's bindable state as an INotifyPropertyChanged view model: flags for
 * startup, the HTTP server, the voice receiver, recording, call importing, streaming and
 * uploading, plus the title, a talkgroup collection and pieces of status-bar text. Setters store a
 * value and raise PropertyChanged through OnPropertyChanged. Many of them also raise it for the
 * derived properties that read them, so bindings to StatusBarText, IsRecordingImporting and
 * IsStreamingUploading refresh when an input changes. StatusBarText is never stored whole: its
 * getter rebuilds it on every read from the base text and five segments, two of which also consult
 * Settings flags.
 */
using System;
using System.ComponentModel;
using DrWPF.Windows.Data;

namespace Trunking_Recorder
{
    public class AppWindow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the event to a local before the null check, so a handler removed on another
        /// thread between the check and the call cannot lead to invoking null.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private bool _StartComplete = false;
        private bool _IsHTTPServerEnabled = false;
        private string _AppTitle;
        private string _StatusBarText;
        private bool _IsVoiceReceiverEnabled = false;
        private bool _IsRecording = false;
        private bool _IsCallImporting = false;
        private bool _IsCallUploading = false;
        private bool _IsStreaming = false;
        /// <summary>
        /// Assigning this public field directly raises no notification; only the CurrentTalkgroup
        /// setter does.
        /// </summary>
        public ObservableSortedDictionary<string, talkgroup> _CurrentTalkgroup = null;

        /// <summary>
        /// Unlike the status-bar setters, this setter and the other plain flag setters raise
        /// PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public bool StartComplete
        {
            get
            {
                return _StartComplete;
            }
            set
            {
                _StartComplete = value;
                OnPropertyChanged("StartComplete");
            }
        }
        public bool IsHTTPServerEnabled
        {
            get
            {
                return _IsHTTPServerEnabled;
            }
            set
            {
                _IsHTTPServerEnabled = value;
                OnPropertyChanged("IsHTTPServerEnabled");
            }
        }
        public string AppTitleValue
        {
            get
            {
                return _AppTitle;
            }
            set
            {
                _AppTitle = value;
                OnPropertyChanged("AppTitleValue");
            }
        }
        /// <summary>
        /// Reading builds the text fresh from the stored base, with null treated as empty. Each
        /// non-empty segment follows with a " - " prefix, in the order recording, importing,
        /// streaming, upload, transcribe.
        /// </summary>
        public string StatusBarText
        {
            get
            {
                string _StatusBarSubText = _StatusBarText ?? "";
                if (StatusBarRecordingText.Length > 0)
                {
                    _StatusBarSubText += String.Format(" - {0}", StatusBarRecordingText);
                }
                if (StatusBarCallImportingText.Length > 0)
                {
                    _StatusBarSubText += String.Format(" - {0}", StatusBarCallImportingText);
                }
                if (StatusBarStreamingText.Length > 0)
                {
                    _StatusBarSubText += String.Format(" - {0}", StatusBarStreamingText);
                }
                if (StatusBarCallUploadText.Length > 0)
                {
                    _StatusBarSubText += String.Format(" - {0}", StatusBarCallUploadText);
                }
                if (StatusBarCallTranscribeText.Length > 0)
                {
                    _StatusBarSubText += String.Format(" - {0}", StatusBarCallTranscribeText);
                }
                // Trimming leading dashes and spaces drops the first separator when the base is
                // empty; a null base with only the segment "Unitrunker recording" builds " -
                // Unitrunker recording" and returns "Unitrunker recording".
                return _StatusBarSubText.TrimStart('-', ' ');
            }
            // Writes only the base part and notifies only on a real change. Reading back after a
            // set therefore returns the base plus any current segments, not the assigned string.
            set
            {
                if (_StatusBarText != value)
                {
                    _StatusBarText = value;
                    OnPropertyChanged("StatusBarText");
                }
            }
        }
        private string _StatusBarRecordingText = "";
        /// <summary>
        /// When the voice receiver is enabled, the stored text becomes a suffix after a generated
        /// prefix; otherwise the stored text is returned as is, so an empty value adds no segment.
        /// </summary>
        public string StatusBarRecordingText
        {
            get
            {
                if (IsVoiceReceiverEnabled)
                {
                    string _StatusBarRecordSubTxt = "Unitrunker";
                    if (IsRecording)
                        _StatusBarRecordSubTxt += " recording";
                    else
                        _StatusBarRecordSubTxt += " recording Stopped";
                    // Example: enabled, not recording, stored " 5 calls " gives "Unitrunker
                    // recording Stopped 5 calls".
                    if (_StatusBarRecordingText.Length > 0)
                    {
                        return String.Format("{0} {1}", _StatusBarRecordSubTxt, _StatusBarRecordingText.Trim());
                    }
                    else
                    {
                        return _StatusBarRecordSubTxt;
                    }
                }
                else
                {
                    return _StatusBarRecordingText;
                }
            }
            // Stores only the suffix; StatusBarText is notified too because the composite getter
            // reads this property.
            set
            {
                if (_StatusBarRecordingText != value)
                {
                    _StatusBarRecordingText = value;
                    OnPropertyChanged("StatusBarRecordingText");
                    OnPropertyChanged("StatusBarText");
                }
            }
        }
        private string _StatusBarCallImportText = "";
        /// <summary>
        /// With call importing enabled in Settings, names each enabled source in the order
        /// SDRTrunk, ProScan, DSDPlus, joined by " &amp; ", then adds the importing state and the
        /// trimmed stored text. SDRTrunk and DSDPlus enabled, importing, and stored "3 queued" give
        /// "SDRTrunk &amp; DSDPlus importing 3 queued".
        /// </summary>
        public string StatusBarCallImportingText
        {
            get
            {
                if (Settings.CallImportingEnabled)
                {
                    string _StatusBarImportSubTxt = "";
                    if (Settings.SDRTrunkRecordingEnabled)
                    {
                        _StatusBarImportSubTxt += "SDRTrunk";
                    }
                    if (Settings.ProScanRecordingEnabled)
                    {
                        if (_StatusBarImportSubTxt.Length > 0)
                            _StatusBarImportSubTxt += " & ";
                        _StatusBarImportSubTxt += "ProScan";
                    }
                    if (Settings.DSDPlusRecordingEnabled)
                    {
                        if (_StatusBarImportSubTxt.Length > 0)
                            _StatusBarImportSubTxt += " & ";
                        _StatusBarImportSubTxt += "DSDPlus";
                    }
                    // With no source flag set, the prefix names nothing, so the result starts with
                    // a space, as in " importing".
                    if (IsCallImporting)
                        _StatusBarImportSubTxt += " importing";
                    else
                        _StatusBarImportSubTxt += " importing Stopped";
                    if (_StatusBarCallImportText.Length > 0)
                    {
                        return String.Format("{0} {1}", _StatusBarImportSubTxt, _StatusBarCallImportText.Trim());
                    }
                    else
                    {
                        return _StatusBarImportSubTxt;
                    }
                }
                else
                {
                    return _StatusBarCallImportText;
                }
            }
            set
            {
                if (_StatusBarCallImportText != value)
                {
                    _StatusBarCallImportText = value;
                    OnPropertyChanged("StatusBarCallImportingText");
                    OnPropertyChanged("StatusBarText");
                }
            }
        }
        /// <summary>
        /// The streaming, upload and transcribe segments are returned exactly as stored, with no
        /// generated prefix.
        /// </summary>
        private string _StatusBarStreamingText = "";
        public string StatusBarStreamingText
        {
            get
            {
                return _StatusBarStreamingText;
            }
            set
            {
                if (_StatusBarStreamingText != value)
                {
                    _StatusBarStreamingText = value;
                    OnPropertyChanged("StatusBarStreamingText");
                    OnPropertyChanged("StatusBarText");
                }
            }
        }
        private string _StatusBarCallUploadText = "";
        public string StatusBarCallUploadText
        {
            get
            {
                return _StatusBarCallUploadText;
            }
            set
            {
                if (_StatusBarCallUploadText != value)
                {
                    _StatusBarCallUploadText = value;
                    OnPropertyChanged("StatusBarCallUploadText");
                    OnPropertyChanged("StatusBarText");
                }
            }
        }
        private string _StatusBarCallTranscribeText = "";
        public string StatusBarCallTranscribeText
        {
            get
            {
                return _StatusBarCallTranscribeText;
            }
            set
            {
                if (_StatusBarCallTranscribeText != value)
                {
                    _StatusBarCallTranscribeText = value;
                    OnPropertyChanged("StatusBarCallTranscribeText");
                    OnPropertyChanged("StatusBarText");
                }
            }
        }
        public bool IsVoiceReceiverEnabled
        {
            get
            {
                return _IsVoiceReceiverEnabled;
            }
            set
            {
                _IsVoiceReceiverEnabled = value;
                OnPropertyChanged("IsVoiceReceiverEnabled");
                OnPropertyChanged("StatusBarText");
            }
        }
        /// <summary>
        /// Also notifies IsRecordingImporting, which ORs this flag with IsCallImporting, and
        /// StatusBarText, whose recording segment reads it.
        /// </summary>
        public bool IsRecording
        {
            get
            {
                return _IsRecording;
            }
            set
            {
                _IsRecording = value;
                OnPropertyChanged("IsRecording");
                OnPropertyChanged("StatusBarText");
                OnPropertyChanged("IsRecordingImporting");
            }
        }
        public bool IsCallImporting
        {
            get
            {
                return _IsCallImporting;
            }
            set
            {
                _IsCallImporting = value;
                OnPropertyChanged("IsCallImporting");
                OnPropertyChanged("StatusBarText");
                OnPropertyChanged("IsRecordingImporting");
            }
        }
        /// <summary>
        /// Also notifies IsStreamingUploading, the combined flag computed from this flag and
        /// IsCallUploading.
        /// </summary>
        public bool IsStreaming
        {
            get
            {
                return _IsStreaming;
            }
            set
            {
                _IsStreaming = value;
                OnPropertyChanged("IsStreaming");
                OnPropertyChanged("StatusBarText");
                OnPropertyChanged("IsStreamingUploading");
            }
        }
        public bool IsCallUploading
        {
            get
            {
                return _IsCallUploading;
            }
            set
            {
                _IsCallUploading = value;
                OnPropertyChanged("IsCallUploading");
                OnPropertyChanged("StatusBarText");
                OnPropertyChanged("IsStreamingUploading");
            }
        }
        /// <summary>
        /// Computed from the backing fields and has no setter. Bindings see it change only because
        /// the IsRecording and IsCallImporting setters raise its name.
        /// </summary>
        public bool IsRecordingImporting
        {
            get
            {
                if (_IsRecording == true || _IsCallImporting == true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// True when either streaming or call uploading is active.
        /// </summary>
        public bool IsStreamingUploading
        {
            get
            {
                if (_IsStreaming == true || _IsCallUploading == true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Only replacing the dictionary instance raises CurrentTalkgroup here.
        /// </summary>
        public ObservableSortedDictionary<string, talkgroup> CurrentTalkgroup
        {
            get
            {
                return _CurrentTalkgroup;
            }
            set
            {
                _CurrentTalkgroup = value;
                OnPropertyChanged("CurrentTalkgroup");
            }
        }
    }
}
