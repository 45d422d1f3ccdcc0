/*
 * Holds the application's configuration in one static class that WPF windows bind to. Simple
 * options read and write Properties.Settings.Default, which a portable provider keeps in
 * settings.config under the local application data folder. The per-stream, per-upload,
 * per-transcribe and per-purge lists are loaded from and saved back through Database.Manager. The
 * static constructor first points the provider at that file and migrates an older per-version
 * user.config, then fills the fixed choice lists, the sound-device lists and the database-backed
 * collections. Many setters reject bad input by throwing ApplicationException and report changes
 * through the StaticPropertyChanged event, which WPF watches for static-property bindings. Each
 * search box's view filter always returns true and only sets the Visibility of the talkgroup rows
 * inside every setting.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Windows;
using NAudio.Wave;
using System.Linq;
using NAudio.CoreAudioApi;
using System.IO;
using System.Security;
using Trunking_Recorder.Database;

namespace Trunking_Recorder
{
    /// <summary>
    /// Being static, every window shares one set of collections and one StaticPropertyChanged
    /// event; the static constructor runs on the first touch of any member and does all the
    /// loading, including database queries and sound-device enumeration, before that member is
    /// used.
    /// </summary>
    public static class Settings
    {

        #region Classes

        /// <summary>
        /// Talkgroup row listed inside stream, upload, transcribe and purge settings; it raises
        /// PropertyChanged for enabled and Visibility so a bound check box and the row's visibility
        /// follow changes made in code, such as those made by the Filter methods.
        /// </summary>
        public class DBTalkgroup : INotifyPropertyChanged
        {
            // id = UID
            // streamid = which radio stream this comm should be OUT on
            public string targetid { get; set; }
            public string targetlabel { get; set; }
            public string targettag { get; set; }
            public string systemid { get; set; }
            public string systemtype { get; set; }
            public int queueskip { get; set; }
            public int daystokeep { get; set; }
            public int streamid { get; set; }
            public int id { get; set; }

            /// <summary>
            /// Rows start unselected; the setter raises PropertyChanged on every assignment,
            /// including one that stores the value already held.
            /// </summary>
            private bool _enabled = false;
            public bool enabled
            {
                get => _enabled;
                set
                {
                    _enabled = value;
                    OnPropertyChanged(nameof(enabled)); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Starts Visible, so a list shows every row until a Filter call collapses the rows
            /// that do not match the search text.
            /// </summary>
            private Visibility visibility = Visibility.Visible;
            public Visibility Visibility
            {
                get { return visibility; }
                set { visibility = value; OnPropertyChanged(nameof(Visibility)); }
            }

            /// <summary>
            /// Public so other code can raise a change for any property name; with no subscribers
            /// nothing is raised.
            /// </summary>
            public void OnPropertyChanged(string name)
            {
                // Copying the delegate to a local before the null check means a handler removed on
                // another thread between the check and the call cannot leave a null delegate to
                // invoke.
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
        }

        /// <summary>
        /// Source record pairing an ID with its label and tag, and the system it belongs to.
        /// </summary>
        public class DBUser
        {
            public string sourceid { get; set; }
            public string sourcelabel { get; set; }
            public string sourcetag { get; set; }
            public string systemid { get; set; } // if blank it applies for all systems
        }

        public class DBSite
        {
            // siteid + systemid is UID
            public string sitelabel { get; set; }
            public string siteid { get; set; }
            public string systemid { get; set; }
        }
        public class DBReceiver
        {
            // receiverid is UID
            public string receiverlabel { get; set; }
            public string receiverid { get; set; }
        }
        public class DBSystem
        {
            // systemid is UID
            public string systemlabel { get; set; }
            public string systemid { get; set; }
            /// <summary>
            /// Formats an eight-character P25 system ID as WACN-SYSID by splitting after the fifth
            /// character: systemtype "P25" with systemid "ABCDE123" gives "ABCDE-123". Any other
            /// type, any other length, or either part failing to parse as hexadecimal returns
            /// systemid unchanged, so "ABCDG123" comes back as it is.
            /// </summary>
            public string systemidformated
            {
                get
                {
                    // Three spellings of the type are accepted; the comparison is exact and
                    // case-sensitive, so a type of "p25" falls through to the plain ID.
                    if (systemtype == "APCO P25" || systemtype == "APCOP25" || systemtype == "P25")
                    {
                        if (systemid.Length == 8)
                        {
                            // likely P25
                            string wacn = systemid.Substring(0, 5);
                            string sysid = systemid.Substring(5, 3);
                            int n = 0;
                            // The parsed numbers are discarded; the two TryParse calls only
                            // confirm both parts are hexadecimal before the original text is
                            // joined with a dash. Five hex digits reach at most 0xFFFFF, well
                            // inside the int range.
                            if (int.TryParse(wacn, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out n))
                            {
                                if (int.TryParse(sysid, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out n))
                                {
                                    return string.Format("{0}-{1}",wacn,sysid);
                                }
                            }
                        }
                    }
                    return systemid;
                }
            }
            public string systemtype { get; set; }
        }

        /// <summary>
        /// One call-streaming output: the sound card to play on, the talkgroups that pass under
        /// TalkgroupMode (0 all, 1 only the selected rows, 2 all except the selected rows, as
        /// listed by GetStreamingTalkgroupModes), delay and lockout minutes, and the metadata file
        /// with its call and idle text formats.
        /// </summary>
        public class CallStreamSetting
        {
            public int ID { get; set; }
            public bool Enabled { get; set; }
            public string Description { get; set; }
            public string OutputDeviceName { get; set; }
            public int TalkgroupMode { get; set; }
            public int CallDelayMin { get; set; }
            public string MetaDataFile { get; set; }
            public string MetaDataFormatCall { get; set; }
            public string MetaDataFormatIdle { get; set; }
            public int LockoutMin { get; set; }
            /// <summary>
            /// Filter walks this list without a null check, so it must be assigned before any
            /// search runs; AddCallStream and MigrateCallStreamSettings both assign it.
            /// </summary>
            public List<DBTalkgroup> StreamingGroups { get; set; } // hide if showing all

            /// <summary>
            /// Marks each talkgroup row visible when SearchValue occurs, ignoring case, in its ID,
            /// label, tag or system ID; a null SearchValue shows every row. An empty string matches
            /// any non-null field, because IndexOf("") returns 0, so only a row with all four
            /// fields null stays collapsed. Example: the search "fire" shows a row labelled "County
            /// Fire Dispatch" and hides one labelled "Police".
            /// </summary>
            public void Filter(string SearchValue)
            {
                foreach (DBTalkgroup dg in StreamingGroups)
                {
                    // Each row is collapsed first and then re-shown by any one matching field, so
                    // the four checks act as an OR; a row matching in two fields is simply set
                    // Visible twice.
                    dg.Visibility = Visibility.Collapsed;
                    if (SearchValue != null)
                    {
                        if (dg.targetid != null)
                        {
                            if (dg.targetid.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.targetlabel != null)
                        {
                            if (dg.targetlabel.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.targettag != null)
                        {
                            if (dg.targettag.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.systemid != null)
                        {
                            if (dg.systemid.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                    }
                    else
                    {
                        dg.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// One call-upload destination: server URL and credentials, upload Type (values from
        /// GetStreamingTypes), talkgroup mode and list, delay and lockout, and the site or system
        /// whose calls it sends, kept as the SiteID and SystemID pair.
        /// </summary>
        public class CallUploadSetting
        {
            /// <summary>
            /// Backing field for Enabled; a new upload starts disabled until Enabled is set.
            /// </summary>
            bool CallUploadEnable = false;
            public int ID { get; set; }
            /// <summary>
            /// Setting Enabled raises the static CallUploadsEnabled and MP3BitRate notifications,
            /// because CallUploadsEnabled is computed across all uploads and controls bound to
            /// either name have to re-read it.
            /// </summary>
            public bool Enabled
            {
                get { return CallUploadEnable; }
                set
                {
                    CallUploadEnable = value;
                    NotifyStaticPropertyChanged("CallUploadsEnabled");
                    NotifyStaticPropertyChanged("MP3BitRate");
                }
            } // used to turn On or Off uploading
            public string Description { get; set; }
            public int Type { get; set; }
            public int TalkgroupMode { get; set; }
            public int CallDelayMin { get; set; }
            public string AuthKey { get; set; }
            public string AuthID { get; set; }
            public string ServerURL { get; set; }
            public string SystemID { get; set; }
            public string SiteID { get; set; }
            /// <summary>
            /// Finds the ConfigureSite in the static site list whose CombinedSite matches SiteID
            /// and SystemID and returns that same DBSite instance, so a combo box bound here
            /// selects an entry that is really in SiteList. With an empty list or no match, a fresh
            /// empty DBSite is returned, which matches no list entry.
            /// </summary>
            public DBSite Site
            {
                get
                {
                    // Locks the shared _Sites collection, the same lock GetSiteLists holds while
                    // it clears and refills the list, so a lookup never runs against a half-built
                    // list.
                    lock (_Sites)
                    {
                        if (_Sites.Count > 0)
                        {
                            ConfigureSite _SiteFound = _Sites.FirstOrDefault(f => f.CombinedSite.siteid == SiteID && f.CombinedSite.systemid == SystemID);
                            if (_SiteFound != null)
                            {
                                return _SiteFound.CombinedSite;
                            }
                            else
                            {
                                return new DBSite();
                            }
                        }
                        else
                        {
                            return new DBSite();
                        }
                    }
                }
                set
                {
                    // A null coming from a combo box is ignored, so the stored pair survives a
                    // list refresh; otherwise both IDs are copied, and choosing the all-systems
                    // entry stores "-1" and "-1".
                    if (value != null)
                    {
                        SiteID = value.siteid;
                        SystemID = value.systemid;
                    }
                }
            }
            public int LockoutMin { get; set; }
            /// <summary>
            /// Filter walks this list without a null check, so it must be set before searching;
            /// AddCallUpload always supplies a list, empty if no site exists.
            /// </summary>
            public List<DBTalkgroup> CallUploadGroups { get; set; } // hide if showing all

            /// <summary>
            /// Same matching as CallStreamSetting.Filter, applied to this upload's talkgroups:
            /// case-insensitive substring over ID, label, tag and system ID, with a null search
            /// showing every row.
            /// </summary>
            public void Filter(string SearchValue)
            {
                foreach (DBTalkgroup dg in CallUploadGroups)
                {
                    dg.Visibility = Visibility.Collapsed;
                    if (SearchValue != null)
                    {
                        if (dg.targetid != null)
                        {
                            if (dg.targetid.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.targetlabel != null)
                        {
                            if (dg.targetlabel.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.targettag != null)
                        {
                            if (dg.targettag.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.systemid != null)
                        {
                            if (dg.systemid.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                    }
                    else
                    {
                        dg.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a DBSite key with the text a combo box shows; GetSiteLists builds these, and
        /// CallUploadSetting.Site resolves its ID pair against them.
        /// </summary>
        public class ConfigureSite
        {
            public DBSite CombinedSite { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// One transcription rule: Enabled, a Type and the talkgroup rows it covers;
        /// GetCallTranscribeSettings seeds one enabled Type 1 rule when the database holds none.
        /// </summary>
        public class CallTranscribeSetting
        {
            public int ID { get; set; }
            public bool Enabled { get; set; }
            public int Type { get; set; }
            public List<DBTalkgroup> GroupMembers
            {
                get
                {
                    return _GroupMembers;
                }
                set
                {
                    _GroupMembers = value;
                }
            }

            /// <summary>
            /// Starts as an empty list so Filter can run on a newly created rule before any members
            /// are assigned.
            /// </summary>
            private List<DBTalkgroup> _GroupMembers = new List<DBTalkgroup>();

            /// <summary>
            /// Case-insensitive substring search over each member's ID, label, tag and system ID; a
            /// null search shows all members, and a member with no matching field is collapsed.
            /// </summary>
            public void Filter(string SearchValue)
            {
                foreach (DBTalkgroup dg in GroupMembers)
                {
                    dg.Visibility = Visibility.Collapsed;
                    if (SearchValue != null)
                    {
                        if (dg.targetid != null)
                        {
                            if (dg.targetid.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.targetlabel != null)
                        {
                            if (dg.targetlabel.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.targettag != null)
                        {
                            if (dg.targettag.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.systemid != null)
                        {
                            if (dg.systemid.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                    }
                    else
                    {
                        dg.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// One purge rule; GetCallPurgeSettings makes sure a Type 1 rule, shown through
        /// CallPurgeTalkgroupSettings, and a Type 2 rule, shown through CallPurgeSystemSettings,
        /// exist.
        /// </summary>
        public class CallPurgeSetting
        {
            public int ID { get; set; }
            public bool Enabled { get; set; }
            public int Type { get; set; }
            public List<DBTalkgroup> GroupMembers
            {
                get
                {
                    return _GroupMembers;
                }
                set
                {
                    _GroupMembers = value;
                }
            }

            /// <summary>
            /// Initialized empty so Filter never meets a null list on a freshly added rule.
            /// </summary>
            private List<DBTalkgroup> _GroupMembers = new List<DBTalkgroup>();

            /// <summary>
            /// Applies the search text to this rule's members the same way the other Filter methods
            /// do, setting only Visibility and never removing a row.
            /// </summary>
            public void Filter(string SearchValue)
            {
                foreach (DBTalkgroup dg in GroupMembers)
                {
                    dg.Visibility = Visibility.Collapsed;
                    if (SearchValue != null)
                    {
                        if (dg.targetid != null)
                        {
                            if (dg.targetid.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.targetlabel != null)
                        {
                            if (dg.targetlabel.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.targettag != null)
                        {
                            if (dg.targettag.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                        if (dg.systemid != null)
                        {
                            if (dg.systemid.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                dg.Visibility = Visibility.Visible;
                            }
                        }
                    }
                    else
                    {
                        dg.Visibility = Visibility.Visible;
                    }
                }
            }
        }
        #endregion

        // private variables

        static ObservableCollection<AudioSources> _AudioSources = new ObservableCollection<AudioSources>();
        /// <summary>
        /// Choice lists and database-backed lists live in these static collections and are exposed
        /// to bindings by the properties below; some Get methods clear and refill the same
        /// instance, while others swap in a new one and raise a notification.
        /// </summary>
        static ObservableCollection<AudioSources> _AudioOutputSources = new ObservableCollection<AudioSources>();
        static ObservableCollection<CallStreamSetting> _CallStreamsSettings = new ObservableCollection<CallStreamSetting>();
        /// <summary>
        /// Phrases reuse ConfigureRate: Text holds the phrase, Rate is 0 for phrases loaded from
        /// settings and 1 for phrases added in the UI.
        /// </summary>
        static ObservableCollection<ConfigureRate> _TranscribePhrases = new ObservableCollection<ConfigureRate>();
        static ObservableCollection<CallUploadSetting> _CallUploadsSettings = new ObservableCollection<CallUploadSetting>();
        static ObservableCollection<CallTranscribeSetting> _CallTranscribeSettings = new ObservableCollection<CallTranscribeSetting>();
        static ObservableCollection<CallPurgeSetting> _CallPurgeSettings = new ObservableCollection<CallPurgeSetting>();
        /// <summary>
        /// Upload site choices; GetSiteLists and CallUploadSetting.Site both lock on this
        /// collection object itself.
        /// </summary>
        static ObservableCollection<ConfigureSite> _Sites = new ObservableCollection<ConfigureSite>();
        static ObservableCollection<ConfigureRate> _StreamingTalkgroupMode = new ObservableCollection<ConfigureRate>();
        static ObservableCollection<ConfigureRate> _StreamingTalkgroupType = new ObservableCollection<ConfigureRate>();
        static ObservableCollection<ConfigureRate> _DatabaseEngines = new ObservableCollection<ConfigureRate>();
        static ObservableCollection<ConfigureRate> _SearchOperatorMode = new ObservableCollection<ConfigureRate>();
        static ObservableCollection<ConfigureRate> _RecordingFormat = new ObservableCollection<ConfigureRate>();
        static ObservableCollection<ConfigureRate> _DisplayFormat = new ObservableCollection<ConfigureRate>();
        static ObservableCollection<ConfigureRate> _HTTPThemes = new ObservableCollection<ConfigureRate>();
        static ObservableCollection<ConfigureRate> _AudioFormat = new ObservableCollection<ConfigureRate>();
        static ObservableCollection<ConfigureRate> _RecordingPurgeTimes = new ObservableCollection<ConfigureRate>();
        static ObservableCollection<ConfigureValue> _AzureRegions = new ObservableCollection<ConfigureValue>();

        /// <summary>
        /// Each search string feeds the filter delegate set on its view; a view stays null until
        /// its list first loads without error, which is why the search setters call Refresh through
        /// the null-conditional operator.
        /// </summary>
        static ICollectionView _CallStreamsSettingsView;
        static string _CallStreamsSettingsSearchValue = null;

        static string _CallUploadsSettingsSearchValue = null;
        static ICollectionView _CallUploadsSettingsView;

        static string _CallTranscribeMembersSearchValue = null;
        static ICollectionView _CallTranscribeMembersView;

        static string _CallPurgeMembersSearchValue = null;
        static ICollectionView _CallPurgeMembersView;

        static CustomMetaData CustomMetaDataProcessor = new CustomMetaData();

        /// <summary>
        /// The device lists are rebuilt under their own lock objects, and MP3BitRateLock guards the
        /// replacement of _MP3BitRate.
        /// </summary>
        static object AudioOutputSourcesLock = new object();
        static object AudioSourcesLock = new object();
        static object MP3BitRateLock = new object();

        // Recording Formats
        public const int WaveFormat = 0;
        /// <summary>
        /// Values stored in the AudioFormat setting; GetAudioFormat pairs 0 with Wav and 1 with
        /// Mp3.
        /// </summary>
        public const int MP3Format = 1;
        /// <summary>
        /// GetMP3BitRate rebuilds this as a new instance each time rather than clearing it.
        /// </summary>
        static ObservableCollection<ConfigureRate> _MP3BitRate = new ObservableCollection<ConfigureRate>();

        /// <summary>
        /// Static field initializers run before the static constructor body, so this path is
        /// already set when ConfigureSettings hands it to the settings provider and when
        /// MigrateDefaultSettings looks for settings.config and the older folder inside it.
        /// </summary>
        public static string SettingsDirectory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Trunking_Recorder");

        static ObservableCollection<ConfigureRate> _HTTPColumnModes = new ObservableCollection<ConfigureRate>();
        /// <summary>
        /// Number of entries HTTPDefaultColumns should hold, slots 0 to 20;
        /// UpdateHTTPDefaultColumns grows shorter arrays toward this length.
        /// </summary>
        const int HTTPColumns = 21;
        /// <summary>
        /// Parallel to _HTTPColumnModes: the same Rate maps to a CSS token, which
        /// GetHTTPColummCSSMode returns.
        /// </summary>
        static ObservableCollection<ConfigureRate> _HTTPColumnCSSModes = new ObservableCollection<ConfigureRate>();

        /// <summary>
        /// Statuses 408, 500, 502, 503 and 504, kept as a public array for HTTP code to compare a
        /// failed response's status against.
        /// </summary>
        public static System.Net.HttpStatusCode[] httpStatusCodesToRetry =
        {
            System.Net.HttpStatusCode.RequestTimeout,       // 408
            System.Net.HttpStatusCode.InternalServerError,  // 500
            System.Net.HttpStatusCode.BadGateway,           // 502
            System.Net.HttpStatusCode.ServiceUnavailable,   // 503
            System.Net.HttpStatusCode.GatewayTimeout        // 504
        };

        /// <summary>
        /// log4net logger named after the Settings type; the database load and save methods log
        /// their failures here instead of throwing them.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Routines
        /// <summary>
        /// Runs once, on the first access to any Settings member. The provider setup and migration
        /// come first, so every later read of Properties.Settings.Default comes from
        /// settings.config. The device lists then query NAudio, and the stream, upload, transcribe
        /// and purge lists query the database through Manager. The search-operator list is not
        /// filled here.
        /// </summary>
        static Settings()
        {
            ConfigureSettings();

            // Save() writes the phrase list back, so it is loaded before anything can save
            GetTranscribePhrases();

            // The audio, display and theme lists are fixed text; filling them early lets bound
            // combo boxes find their selected entries on first display.
            GetAudioFormat();

            GetDisplayFormat();
            GetHTTPThemes();

            // audio sources for recording
            GetRecordingDevices();

            // audio sources for stream audio
            GetOutputDevices();

            // select call settings
            GetStreamingTalkgroupModes();
            GetStreamingTypes();

            // Database settings
            GetDatabaseEngines();

            // Azure regions
            GetAzureRegions();

            // Fills the column modes and their CSS tokens together; GetSelectedHTTPColummMode and
            // GetHTTPColummCSSMode read from these two lists.
            GetHTTPColumnModes();

            // call stream settings
            GetCallStreamingSettings();

            // call upload settings
            GetCallUploadingSettings();

            // call transcribe settings
            GetCallTranscribeSettings();

            // call purge settings
            GetCallPurgeSettings();

            GetRecordingPurgeTimes();
            GetRecordingFormat();

            // Builds the bit-rate list and raises SelectedMP3BitRate, so a bound combo box picks
            // up the stored rate once the list exists.
            GetMP3BitRate();
        }

        /// <summary>
        /// Points the portable settings provider at SettingsDirectory\settings.config, applies it
        /// to Properties.Settings.Default, then copies values from an older user.config when
        /// settings.config does not exist yet; the return value is always 1.
        /// </summary>
        public static int ConfigureSettings()
        {
            // Use folder value for these settings
            Bluegrams.Application.PortableSettingsProvider.SettingsFileName = "settings.config";
            Bluegrams.Application.PortableSettingsProviderBase.SettingsDirectory = SettingsDirectory;

            // Attach some config settings to a sub-section inside the config file in a specified order. 
            Bluegrams.Application.PortableSettingsProvider.ApplyProvider(Trunking_Recorder.Properties.Settings.Default);

            // migrate settings if needed
            MigrateDefaultSettings();

            return 1;
        }

        /// <summary>
        /// Copies the phrase list into its setting, then saves every Properties.Settings.Default
        /// value; the database-backed lists are saved only by their own Save methods.
        /// </summary>
        public static void Save()
        {
            // only works if trying to save
            SaveTranscribePhrases();

            Trunking_Recorder.Properties.Settings.Default.Save();
        }

        #region Gets
        /// <summary>
        /// Clears and refills the same collection instance, so a combo box bound to AudioFormat
        /// keeps its source; Rate is the value stored in the AudioFormat setting.
        /// </summary>
        public static void GetAudioFormat()
        {
            if (_AudioFormat.Count > 0)
            {
                _AudioFormat.Clear();
            }

            _AudioFormat.Add(
                new ConfigureRate { Rate = WaveFormat, Text = "Wav" }
            );
            _AudioFormat.Add(
                new ConfigureRate { Rate = MP3Format, Text = "Mp3" }
            );
        }

        /// <summary>
        /// Rate is the hour of day, 0 to 23, stored as text in RecordingPurgeTime; Rate 14, for
        /// example, is shown as "2:00 p.m.".
        /// </summary>
        public static void GetRecordingPurgeTimes()
        {
            if (_RecordingPurgeTimes.Count > 0)
            {
                _RecordingPurgeTimes.Clear();
            }
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 0, Text = "12:00 midnight" });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 1, Text = "1:00 a.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 2, Text = "2:00 a.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 3, Text = "3:00 a.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 4, Text = "4:00 a.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 5, Text = "5:00 a.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 6, Text = "6:00 a.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 7, Text = "7:00 a.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 8, Text = "8:00 a.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 9, Text = "9:00 a.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 10, Text = "10:00 a.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 11, Text = "11:00 a.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 12, Text = "12:00 noon" });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 13, Text = "1:00 p.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 14, Text = "2:00 p.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 15, Text = "3:00 p.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 16, Text = "4:00 p.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 17, Text = "5:00 p.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 18, Text = "6:00 p.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 19, Text = "7:00 p.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 20, Text = "8:00 p.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 21, Text = "9:00 p.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 22, Text = "10:00 p.m." });
            _RecordingPurgeTimes.Add(new ConfigureRate { Rate = 23, Text = "11:00 p.m." });
        }

        /// <summary>
        /// Rate is the TalkgroupMode stored on stream and upload settings: 0 passes every
        /// talkgroup, 1 only the selected rows, 2 every talkgroup except the selected rows.
        /// </summary>
        public static void GetStreamingTalkgroupModes()
        {
            if (_StreamingTalkgroupMode.Count > 0)
            {
                _StreamingTalkgroupMode.Clear();
            }
            _StreamingTalkgroupMode.Add(
                new ConfigureRate { Rate = 0, Text = "All Talkgroups" }
            );
            _StreamingTalkgroupMode.Add(
                new ConfigureRate { Rate = 1, Text = "Only the selected Talkgroups" }
            );
            _StreamingTalkgroupMode.Add(
                new ConfigureRate { Rate = 2, Text = "All EXCEPT the selected Talkgroups" }
            );
        }

        /// <summary>
        /// Rates start at 1 and are the Type values of upload settings;
        /// CallUploadsBroadcastifyEnabled and AddCallUpload both work with Type 1.
        /// </summary>
        public static void GetStreamingTypes()
        {
            if (_StreamingTalkgroupType.Count > 0)
            {
                _StreamingTalkgroupType.Clear();
            }
            _StreamingTalkgroupType.Add(
                new ConfigureRate { Rate = 1, Text = "Broadcastify Calls" }
            );
            _StreamingTalkgroupType.Add(
                new ConfigureRate { Rate = 2, Text = "Trunking Recorder" }
            );
            _StreamingTalkgroupType.Add(
                new ConfigureRate { Rate = 3, Text = "Rdio Scanner" }
            );
        }

        /// <summary>
        /// Rate 1 is the engine value the SQL setters test before requiring a server, a database
        /// name and credentials; with Rate 0 none of those are required.
        /// </summary>
        public static void GetDatabaseEngines()
        {
            if (_DatabaseEngines.Count > 0)
            {
                _DatabaseEngines.Clear();
            }
            _DatabaseEngines.Add(
                new ConfigureRate { Rate = 0, Text = "SQLite" }
            );
            _DatabaseEngines.Add(
                new ConfigureRate { Rate = 1, Text = "Microsoft SQL Server" }
            );
        }

        /// <summary>
        /// Value holds the lowercase region identifier and Text the display name; the list is fixed
        /// in code and cleared before each refill.
        /// </summary>
        public static void GetAzureRegions()
        {
            if (_AzureRegions.Count > 0)
            {
                _AzureRegions.Clear();
            }
            _AzureRegions.Add(
                new ConfigureValue { Value = "centralus", Text = "Central US" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "eastus", Text = "East US" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "eastus2", Text = "East US 2" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "northcentralus", Text = "North Central US" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "southcentralus", Text = "South Central US" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "westcentralus", Text = "West Central US" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "westus", Text = "West US" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "westus2", Text = "West US 2" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "westus3", Text = "West US 3" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "canadacentral", Text = "Canada Central" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "brazilsouth", Text = "Brazil South" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "eastasia", Text = "East Asia" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "southeastasia", Text = "Southeast Asia" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "australiaeast", Text = "Australia East" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "centralindia", Text = "Central India" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "japaneast", Text = "Japan East" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "japanwest", Text = "Japan West" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "koreacentral", Text = "Korea Central" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "northeurope", Text = "North Europe" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "westeurope", Text = "West Europe" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "francecentral", Text = "France Central" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "uksouth", Text = "UK South" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "southafricanorth", Text = "South Africa North" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "germanywestcentral", Text = "Germany West Central" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "norwayeast", Text = "Norway East" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "switzerlandnorth", Text = "Switzerland North" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "switzerlandwest", Text = "Switzerland West" }
            );
            _AzureRegions.Add(
                new ConfigureValue { Value = "uaenorth", Text = "UAE North" }
            );
        }

        /// <summary>
        /// Rebuilds the upload site choices from the database in three levels: one entry for all
        /// systems with siteid and systemid "-1", then for each system an entry with siteid "-1",
        /// followed by one entry per site of that system. Example: system 100 labelled North with
        /// sites 1 and 2 gives "All Calls on System: 100 (North)", "Site: 1, System: 100 (North)"
        /// and "Site: 2, System: 100 (North)".
        /// </summary>
        public static void GetSiteLists()
        {
            // Both queries run before the lock is taken, so the lock is held only while the list
            // is rewritten; a query that throws reaches the caller before _Sites is touched.
            List<DBSystem> _AllSystems = Manager.ListAllSystems();
            List<DBSite> _AllSites = Manager.ListAllSites();

            lock (_Sites)
            {
                if (_Sites.Count > 0)
                {
                    _Sites.Clear();
                }
                // The all-systems entry always comes first; AddCallUpload takes
                // _Sites.FirstOrDefault as its default site.
                _Sites.Add(
                    new ConfigureSite { CombinedSite = new DBSite { siteid = "-1", systemid = "-1" , sitelabel = ""}, Text = "All Calls from all Systems" }
                );

                foreach (Settings.DBSystem system in _AllSystems)
                {
                    string SystemExtraLabel = string.Format(" [{0}]", system.systemid);
                    // The system part of the label ends up as " System: id", with " (label)"
                    // appended only when the system label is non-empty.
                    SystemExtraLabel = string.Format(" System: {0}", system.systemid);
                    if (system.systemlabel != null)
                    {
                        if (system.systemlabel.Length > 0)
                        {
                            SystemExtraLabel = string.Format(" System: {0} ({1})", system.systemid, system.systemlabel);
                        }
                    }
                    _Sites.Add(
                        new ConfigureSite { CombinedSite = new DBSite { siteid = "-1", systemid = system.systemid, sitelabel = "" }, Text = string.Format("All Calls on{0}", SystemExtraLabel) }
                    );

                    foreach (Settings.DBSite site in _AllSites)
                    {
                        // Sites are attached to systems by matching systemid, so a site whose
                        // systemid matches no listed system gets no entry.
                        if (site.systemid == system.systemid)
                        {
                            string SiteExtraLabel = "";
                            if (site.sitelabel != null)
                            {
                                if (site.sitelabel.Length > 0)
                                {
                                    SiteExtraLabel = string.Format(" ({0})", site.sitelabel);
                                }
                            }

                            // The stored DBSite copies only the two IDs with an empty sitelabel;
                            // the readable label, "(label)" for a labelled site, lives in Text
                            // only.
                            _Sites.Add(
                                new ConfigureSite { CombinedSite = new DBSite { siteid = site.siteid, systemid = system.systemid, sitelabel = "" }, Text = string.Format("Site: {0}{1},{2}", site.siteid, SiteExtraLabel, SystemExtraLabel) }
                            );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Filled lazily by the SearchOperator getter; Rate 0 combines search terms with OR and
        /// Rate 1 with AND.
        /// </summary>
        public static void GetSearchOperatorModes()
        {
            if (_SearchOperatorMode.Count > 0)
            {
                _SearchOperatorMode.Clear();
            }
            _SearchOperatorMode.Add(
                new ConfigureRate { Rate = 0, Text = "OR searches" }
            );
            _SearchOperatorMode.Add(
                new ConfigureRate { Rate = 1, Text = "AND searches" }
            );
        }

        /// <summary>
        /// Rates come from Recording's format constants, so the stored RecordingFormat value is
        /// compared with those constants directly.
        /// </summary>
        public static void GetRecordingFormat()
        {
            if (_RecordingFormat.Count > 0)
            {
                _RecordingFormat.Clear();
            }
            _RecordingFormat.Add(
                new ConfigureRate { Rate = Recording.ContinuousFormat, Text = "New file each day" }
            );
            _RecordingFormat.Add(
                new ConfigureRate { Rate = Recording.ConversationFormat, Text = "New file each conversation" }
            );
            _RecordingFormat.Add(
                new ConfigureRate { Rate = Recording.IndividualFormat, Text = "New file each transmission" }
            );
        }

        /// <summary>
        /// Rate is the DisplayFormat setting value: 0 decimal, 1 hexadecimal, 2 fleet.
        /// </summary>
        public static void GetDisplayFormat()
        {
            if (_DisplayFormat.Count > 0)
            {
                _DisplayFormat.Clear();
            }
            _DisplayFormat.Add(
                new ConfigureRate { Rate = 0, Text = "Decimal" }
            );
            _DisplayFormat.Add(
                new ConfigureRate { Rate = 1, Text = "Hexadecimal" }
            );
            _DisplayFormat.Add(
                new ConfigureRate { Rate = 2, Text = "Fleet" }
            );
        }

        /// <summary>
        /// Rate is the HTTPDefaultTheme setting value: 0 Light, 1 Night.
        /// </summary>
        public static void GetHTTPThemes()
        {
            if (_HTTPThemes.Count > 0)
            {
                _HTTPThemes.Clear();
            }
            _HTTPThemes.Add(
                new ConfigureRate { Rate = 0, Text = "Light" }
            );
            _HTTPThemes.Add(
                new ConfigureRate { Rate = 1, Text = "Night" }
            );        
        }

        /// <summary>
        /// Builds a new bit-rate list under MP3BitRateLock and swaps the reference, so code still
        /// holding the old collection does not see it change; Rate is in kbps, 128 for "128 kbps".
        /// </summary>
        public static void GetMP3BitRate()
        {
            lock (MP3BitRateLock)
            {
                // bit rate
                _MP3BitRate = new ObservableCollection<ConfigureRate>();
                _MP3BitRate.Add(
                    new ConfigureRate { Rate = 16, Text = "16 kbps" }
                );
                _MP3BitRate.Add(
                    new ConfigureRate { Rate = 32, Text = "32 kbps" }
                );
                _MP3BitRate.Add(
                    new ConfigureRate { Rate = 64, Text = "64 kbps" }
                );
                _MP3BitRate.Add(
                    new ConfigureRate { Rate = 96, Text = "96 kbps" }
                );
                _MP3BitRate.Add(
                    new ConfigureRate { Rate = 128, Text = "128 kbps" }
                );
                _MP3BitRate.Add(
                    new ConfigureRate { Rate = 192, Text = "192 kbps" }
                );
                _MP3BitRate.Add(
                    new ConfigureRate { Rate = 256, Text = "256 kbps" }
                );
                // Raised inside the lock after the list is complete, so a bound selection re-reads
                // against the full list.
                NotifyStaticPropertyChanged("SelectedMP3BitRate");
            }
        }

        public static ObservableCollection<ConfigureRate> MP3BitRate
        {
            get { return _MP3BitRate; }
        }

        /// <summary>
        /// Returns the entry whose Rate equals the stored MP3BitRate, null when no entry matches (a
        /// stored 48, say), and an empty ConfigureRate when the list is empty. A null value from
        /// the UI leaves the stored rate unchanged.
        /// </summary>
        public static ConfigureRate SelectedMP3BitRate
        {
            get
            {
                if (_MP3BitRate.Count > 0)
                {
                    return MP3BitRate.FirstOrDefault(x => x.Rate == Trunking_Recorder.Properties.Settings.Default.MP3BitRate);
                }
                else
                {
                    return new ConfigureRate();
                }
            }
            set
            {
                if (value != null)
                {
                    Trunking_Recorder.Properties.Settings.Default.MP3BitRate = value.Rate;
                }
            }
        }

        /// <summary>
        /// Fills two parallel lists in which the same Rate gives a readable mode and its CSS token;
        /// both are cleared when either holds entries, so they stay the same length. Rate 0 shows a
        /// column on every device, 1 to 5 from a minimum screen size upward, and 6 never.
        /// </summary>
        public static void GetHTTPColumnModes()
        {
            if ((_HTTPColumnModes.Count > 0) || (_HTTPColumnCSSModes.Count > 0))
            {
                _HTTPColumnModes.Clear();
                _HTTPColumnCSSModes.Clear();
            }

            // show to aware of settings
            _HTTPColumnModes.Add(
                new ConfigureRate { Rate = 0, Text = "All Devices" }
            );
            _HTTPColumnCSSModes.Add(
                new ConfigureRate { Rate = 0, Text = "all" }
            );

            // media query to match
            _HTTPColumnModes.Add(
                new ConfigureRate { Rate = 1, Text = "Desktops or larger" }
            );
            _HTTPColumnCSSModes.Add(
                new ConfigureRate { Rate = 1, Text = "min-desktop" }
            );
            _HTTPColumnModes.Add(
                new ConfigureRate { Rate = 2, Text = "Tablet landscape or larger" }
            );
            _HTTPColumnCSSModes.Add(
                new ConfigureRate { Rate = 2, Text = "min-tablet-l" }
            );
            _HTTPColumnModes.Add(
                new ConfigureRate { Rate = 3, Text = "Tablet portrait or larger" }
            );
            _HTTPColumnCSSModes.Add(
                new ConfigureRate { Rate = 3, Text = "min-tablet-p" }
            );
            _HTTPColumnModes.Add(
                new ConfigureRate { Rate = 4, Text = "Phone landscape or larger" }
            );
            _HTTPColumnCSSModes.Add(
                new ConfigureRate { Rate = 4, Text = "min-mobile-l" }
            );
            _HTTPColumnModes.Add(
                new ConfigureRate { Rate = 5, Text = "Phone portrait or larger" }
            );
            _HTTPColumnCSSModes.Add(
                new ConfigureRate { Rate = 5, Text = "min-mobile-p" }
            );

            // never show
            _HTTPColumnModes.Add(
                new ConfigureRate { Rate = 6, Text = "Do not display" }
            );
            _HTTPColumnCSSModes.Add(
                new ConfigureRate { Rate = 6, Text = "never" }
            );
        }

        #endregion

        #region Settings

        #region Database Ops

        public static ObservableCollection<ConfigureRate> DatabaseEngines
        {
            get { return _DatabaseEngines; }
        }

        /// <summary>
        /// Stores the Rate picked from DatabaseEngines; a value of 1 makes the server, database
        /// name, username and password setters reject empty input.
        /// </summary>
        public static int DatabaseEngine
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.DatabaseEngine;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.DatabaseEngine = value;
                NotifyStaticPropertyChanged("DatabaseEngine");
            }
        }

        public static string SQLServer
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SQLServer;
            }
            set
            {
                // An empty server name is rejected only while engine 1 is selected; with engine 0
                // the empty value is stored as given.
                if ((value.Length < 1) && (DatabaseEngine == 1))
                {
                    throw new System.ApplicationException("A valid SQL Server must be specified");
                }
                Trunking_Recorder.Properties.Settings.Default.SQLServer = value;
                NotifyStaticPropertyChanged("SQLServer");
            }
        }

        /// <summary>
        /// 0 means Windows integrated authentication and 1 a username and password; SQLWindowsAuth
        /// reads and writes this value as a boolean.
        /// </summary>
        public static int SQLAuthType
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SQLAuthType;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.SQLAuthType = value;
                NotifyStaticPropertyChanged("SQLAuthType");
            }
        }

        /// <summary>
        /// Boolean view of SQLAuthType: true exactly when SQLAuthType is 0.
        /// </summary>
        public static bool SQLWindowsAuth
        {
            get
            {
                if(SQLAuthType == 0)
                    return true;   // winauth (Integrated_security=true)
                else
                    return false;
            }
            set
            {
                if (value == true)
                    SQLAuthType = 0;   // winauth (Integrated_security=true)
                else    
                    SQLAuthType = 1;   // userid/password (Integrated_security=false)
                // Also raises SQLPassword and SQLUsername, because their emptiness checks depend
                // on this flag and bound fields must re-validate when it changes.
                NotifyStaticPropertyChanged("SQLWindowsAuth");
                NotifyStaticPropertyChanged("SQLPassword");
                NotifyStaticPropertyChanged("SQLUsername");
            }
        }

        public static string SQLDatabaseName
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SQLDatabaseName;
            }
            set
            {
                if ((value.Length < 1) && (DatabaseEngine == 1))
                {
                    throw new System.ApplicationException("A valid SQL Database name must be specified");
                }
                Trunking_Recorder.Properties.Settings.Default.SQLDatabaseName = value;
                NotifyStaticPropertyChanged("SQLDatabaseName");
            }
        }

        public static string SQLUsername
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SQLUsername;
            }
            set
            {
                // An empty username is accepted with engine 0 or with Windows authentication on;
                // only engine 1 with SQL authentication requires one.
                if ((value.Length < 1) && (DatabaseEngine == 1) && (!(SQLWindowsAuth)))
                {
                    throw new System.ApplicationException("A valid SQL Username must be specified");
                }
                Trunking_Recorder.Properties.Settings.Default.SQLUsername = value;
                NotifyStaticPropertyChanged("SQLUsername");
            }
        }

        /// <summary>
        /// Kept in settings as the output of SecureIt.EncryptString; each read passes the stored
        /// text through SecureIt.DecryptString.
        /// </summary>
        public static SecureString SQLPassword
        {
            get
            {
                return SecureIt.DecryptString(Trunking_Recorder.Properties.Settings.Default.SQLPassword);
            }
            set
            {
                // Same rule as SQLUsername: empty is accepted unless engine 1 and SQL
                // authentication are both selected.
                if ((value.Length < 1) && (DatabaseEngine == 1) && (!(SQLWindowsAuth)))
                {
                    throw new System.ApplicationException("SQL Server password must be specified");
                }
                Trunking_Recorder.Properties.Settings.Default.SQLPassword = SecureIt.EncryptString(value);
                NotifyStaticPropertyChanged("SQLPassword");
            }
        }

        public static bool SQLTrustServerCert
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SQLTrustServerCert;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.SQLTrustServerCert = value;
                NotifyStaticPropertyChanged("SQLTrustServerCert");
            }
        }


        #endregion

        #region General Options

        /// <summary>
        /// Returns the DisplayFormat entry whose Rate equals the stored setting, or null if none
        /// matches; a null value is ignored, and no change notification is raised.
        /// </summary>
        public static ConfigureRate SelectedDisplayFormat
        {
            get
            {
                return _DisplayFormat.FirstOrDefault(x => x.Rate == Trunking_Recorder.Properties.Settings.Default.DisplayFormat);
            }
            set
            {
                if (value != null)
                {
                    Trunking_Recorder.Properties.Settings.Default.DisplayFormat = value.Rate;
                }
            }
        }

        /// <summary>
        /// Returns the HTTPThemes entry whose Rate equals the stored theme, or null when the stored
        /// value has no entry; a null value is ignored.
        /// </summary>
        public static ConfigureRate SelectedHTTPTheme
        {
            get
            {
                return _HTTPThemes.FirstOrDefault(x => x.Rate == Trunking_Recorder.Properties.Settings.Default.HTTPDefaultTheme);
            }
            set
            {
                if (value != null)
                {
                    Trunking_Recorder.Properties.Settings.Default.HTTPDefaultTheme = value.Rate;
                }
            }
        }

        /// <summary>
        /// Writes one column's mode into HTTPDefaultColumns, first creating a 21-entry default
        /// array when the setting is null; column must be an index inside that array, 0 to 20 for
        /// the properties below.
        /// </summary>
        public static void SetSelectedHTTPColummMode(int column, ConfigureRate value)
        {
            if (value != null)
            {
                if (Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns == null)
                {
                    // Defaults by slot: time, target, target label, source and source label 0 (all
                    // devices); date 3; call length 4; voice type, call type and site 3; receiver
                    // 2; every other slot 6 (never shown).
                    Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns = new int[] { 0, 3, 0, 0, 0, 0, 4, 3, 3, 3, 6, 6, 6, 6, 2, 6, 6, 6, 6, 6, 6 };
                }
                Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns[column] = value.Rate;
            }
        }

        /// <summary>
        /// Returns the mode for one column: the first mode (All Devices) when no array is stored,
        /// "Do not display" (Rate 6) for an index outside the array, otherwise the mode matching
        /// the stored Rate, or null if that Rate has no mode. With a 17-entry array, column 20
        /// yields Rate 6.
        /// </summary>
        public static ConfigureRate GetSelectedHTTPColummMode(int column)
        {
            if (Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns != null)
            {
                if ((column >= 0) && (column < Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns.Length))
                {
                    return _HTTPColumnModes.FirstOrDefault(x => x.Rate == Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns[column]);
                }
                else
                {
                    return _HTTPColumnModes.FirstOrDefault(x => x.Rate == 6);
                }
            }
            else
            {
                return _HTTPColumnModes[0];
            }
        }

        /// <summary>
        /// Maps a mode Rate to its CSS token, for example 2 to "min-tablet-l"; First throws
        /// InvalidOperationException for a Rate outside 0 to 6, or when GetHTTPColumnModes has not
        /// filled the list.
        /// </summary>
        public static string GetHTTPColummCSSMode(int mode)
        {
            return _HTTPColumnCSSModes.First(x => x.Rate == mode).Text;
        }

        /// <summary>
        /// Each Selected...ColumnMode property is a fixed slot in HTTPDefaultColumns: 0 time, 1
        /// date, 2 target, 3 target label, 4 source, 5 source label, 6 call length, 7 voice type, 8
        /// call type, 9 site, 10 system ID, 11 system type, 12 audio start, 13 LCN, 14 receiver, 15
        /// filename, 16 site label, 17 frequency, 18 target tag, 19 source tag, 20 system label.
        /// </summary>
        public static ConfigureRate SelectedTimeColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(0);
            }
            set
            {
                SetSelectedHTTPColummMode(0, value);
            }
        }
        public static ConfigureRate SelectedDateColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(1);
            }
            set
            {
                SetSelectedHTTPColummMode(1, value);
            }
        }
        public static ConfigureRate SelectedTargetColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(2);
            }
            set
            {
                SetSelectedHTTPColummMode(2, value);
            }
        }
        public static ConfigureRate SelectedTargetLabelColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(3);
            }
            set
            {
                SetSelectedHTTPColummMode(3, value);
            }
        }
        public static ConfigureRate SelectedSourceColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(4);
            }
            set
            {
                SetSelectedHTTPColummMode(4, value);
            }
        }
        public static ConfigureRate SelectedSourceLabelColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(5);
            }
            set
            {
                SetSelectedHTTPColummMode(5, value);
            }
        }
        public static ConfigureRate SelectedCallLengthColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(6);
            }
            set
            {
                SetSelectedHTTPColummMode(6, value);
            }
        }
        public static ConfigureRate SelectedVoiceTypeColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(7);
            }
            set
            {
                SetSelectedHTTPColummMode(7, value);
            }
        }
        public static ConfigureRate SelectedCallTypeColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(8);
            }
            set
            {
                SetSelectedHTTPColummMode(8, value);
            }
        }
        public static ConfigureRate SelectedSiteColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(9);
            }
            set
            {
                SetSelectedHTTPColummMode(9, value);
            }
        }
        public static ConfigureRate SelectedSystemIDColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(10);
            }
            set
            {
                SetSelectedHTTPColummMode(10, value);
            }
        }
        /// <summary>
        /// Uses slot 20, the last, which UpdateHTTPDefaultColumns adds when it brings an array up
        /// to HTTPColumns entries; it does not sit next to the system ID's slot 10.
        /// </summary>
        public static ConfigureRate SelectedSystemLabelColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(20);
            }
            set
            {
                SetSelectedHTTPColummMode(20, value);
            }
        }
        public static ConfigureRate SelectedSystemTypeColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(11);
            }
            set
            {
                SetSelectedHTTPColummMode(11, value);
            }
        }
        public static ConfigureRate SelectedAudioStartPosColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(12);
            }
            set
            {
                SetSelectedHTTPColummMode(12, value);
            }
        }
        public static ConfigureRate SelectedLCNColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(13);
            }
            set
            {
                SetSelectedHTTPColummMode(13, value);
            }
        }
        public static ConfigureRate SelectedReceiverColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(14);
            }
            set
            {
                SetSelectedHTTPColummMode(14, value);
            }
        }

        public static ConfigureRate SelectedFilenameColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(15);
            }
            set
            {
                SetSelectedHTTPColummMode(15, value);
            }
        }

        public static ConfigureRate SelectedSiteLabelColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(16);
            }
            set
            {
                SetSelectedHTTPColummMode(16, value);
            }
        }

        public static ConfigureRate SelectedFrequencyColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(17);
            }
            set
            {
                SetSelectedHTTPColummMode(17, value);
            }
        }

        public static ConfigureRate SelectedTargetTagColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(18);
            }
            set
            {
                SetSelectedHTTPColummMode(18, value);
            }
        }

        public static ConfigureRate SelectedSourceTagColumnMode
        {
            get
            {
                return GetSelectedHTTPColummMode(19);
            }
            set
            {
                SetSelectedHTTPColummMode(19, value);
            }
        }

        /// <summary>
        /// RecordingPurgeTime is stored as text: "14" parses to 14 and returns the "2:00 p.m."
        /// entry, while text that does not parse leaves PurgeTime at 0, the value TryParse sets on
        /// failure, and returns the midnight entry.
        /// </summary>
        public static ConfigureRate SelectedRecordingPurgeTime
        {
            get
            {
                int PurgeTime = 0;
                if (int.TryParse(Trunking_Recorder.Properties.Settings.Default.RecordingPurgeTime, out PurgeTime))
                {
                    PurgeTime = Convert.ToInt32(Trunking_Recorder.Properties.Settings.Default.RecordingPurgeTime);
                }
                return _RecordingPurgeTimes.FirstOrDefault(x => x.Rate == PurgeTime);
            }
            set
            {
                if (value != null)
                {
                    // Stores the hour as text, so Rate 3 becomes "3".
                    Trunking_Recorder.Properties.Settings.Default.RecordingPurgeTime = value.Rate.ToString(); ;
                }
            }
        }

        #endregion

        #region Sound Card Routines

        // these are used for populated the combo for SELECTING which audio device to use for output
        public static ObservableCollection<AudioSources> AudioOutputSources
        {
            // Returns whichever list GetOutputDevices built last; because that method swaps in a
            // new instance, bindings follow through the AudioOutputSources notification rather
            // than through collection events.
            get { return _AudioOutputSources; }
        }

        // these are used for populated the combo for SELECTING which audio device to use for output
        public static void GetOutputDevices()
        {
            // Builds the list in a local collection under AudioOutputSourcesLock, sorts it by
            // product name and replaces the field in one assignment, so readers see either the
            // complete old list or the complete new one.
            lock (AudioOutputSourcesLock)
            {
                ObservableCollection<AudioSources> _AudioOutputSourcesOnHand = new ObservableCollection<AudioSources>();

                // Add recording devices to the array in an orderly manner.
                for (int i = 0; i < NAudio.Wave.WaveOut.DeviceCount; i++)
                {
                    // devicenumber keeps the WaveOut index i, so sorting by name does not lose the
                    // number that opens the device; the capabilities are queried once for each
                    // field filled.
                    _AudioOutputSourcesOnHand.Add(new AudioSources
                    {
                        devicenumber = i,
                        ProductName = NAudio.Wave.WaveOut.GetCapabilities(i).ProductName,
                        ProductGUID = NAudio.Wave.WaveOut.GetCapabilities(i).ProductGuid,
                        Channels = NAudio.Wave.WaveOut.GetCapabilities(i).Channels
                    });
                }

                _AudioOutputSources = new ObservableCollection<AudioSources>(_AudioOutputSourcesOnHand.OrderBy(i => i.ProductName));

                NotifyStaticPropertyChanged("AudioOutputSources");
            }
        }

        public static bool DebugModeEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.DebugMode;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.DebugMode = value;
                NotifyStaticPropertyChanged("DebugModeEnabled");
            }
        }

        public static bool VoiceRecordingDevicesAuto
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.VoiceRecordingDevicesAuto;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.VoiceRecordingDevicesAuto = value;
                NotifyStaticPropertyChanged("VoiceRecordingDevicesAuto");
            }
        }

        public static bool CreateSubtitlesEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.CreateSubtitles;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.CreateSubtitles = value;
                NotifyStaticPropertyChanged("CreateSubtitlesEnabled");
            }
        }

        public static bool RecSkipDupSiteCallsEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.RecSkipDupSiteCalls;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.RecSkipDupSiteCalls = value;
                NotifyStaticPropertyChanged("RecSkipDupSiteCallsEnabled");
            }
        }

        public static int RecordingCallTimeoutTime
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.RecordingCallTimeout;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.RecordingCallTimeout = value;
                NotifyStaticPropertyChanged("RecordingCallTimeoutTime");
            }
        }

        public static bool CustomAudioFilenameEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.CustomAudioFilename;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.CustomAudioFilename = value;
                NotifyStaticPropertyChanged("CustomAudioFilenameEnabled");
            }
        }


        // these are used for populated the combo for SELECTING which audio device to use for input
        public static void GetRecordingDevices()
        {
            // Unlike GetOutputDevices, it clears the existing collection first, so any code
            // holding the old instance sees it emptied; the field is then replaced by a new sorted
            // collection and AudioSources is raised.
            lock (AudioSourcesLock)
            { 
                if (_AudioSources.Count > 0)
                { 
                    _AudioSources.Clear();
                }

                ObservableCollection<AudioSources> _AudioSourcesOnHand = new ObservableCollection<AudioSources>();

                // Add recording devices to the array in an orderly manner.
                for (int i = 0; i < NAudio.Wave.WaveIn.DeviceCount; i++)
                {
                    // devicenumber keeps the WaveIn index, so it stays valid after the list is
                    // sorted by name.
                    _AudioSourcesOnHand.Add(new AudioSources
                    {
                        devicenumber = i,
                        ProductName = NAudio.Wave.WaveIn.GetCapabilities(i).ProductName,
                        ProductGUID = NAudio.Wave.WaveIn.GetCapabilities(i).ProductGuid,
                        Channels = NAudio.Wave.WaveIn.GetCapabilities(i).Channels
                    });
                }

                _AudioSources = new ObservableCollection<AudioSources>(_AudioSourcesOnHand.OrderBy(i => i.ProductName));

                NotifyStaticPropertyChanged("AudioSources");
            }
        }

        /// <summary>
        /// Refreshes the output list, then returns the device whose ProductName equals the given
        /// name exactly. With no match, an empty name returns null, meaning no card chosen, and any
        /// other name, null included, throws ArgumentException naming it.
        /// </summary>
        public static AudioSources SelectedStreamingOutputDevice(string OutputDeviceName)
        {
            GetOutputDevices();

            // Check if an audio sound card is already queued, throw error if not
            try
            {
                // First throws InvalidOperationException when nothing matches, and the catch turns
                // that into the result described above.
                return _AudioOutputSources.First(x => x.ProductName == OutputDeviceName);
            }
            catch (Exception)
            {
                if (OutputDeviceName == "")
                {
                    return null;
                }
                throw new ArgumentException($"Steaming sound card '{OutputDeviceName}' was not found");
            }
        }

        #endregion

        #region Trunking_Recorder UI related config

        public static ObservableCollection<ConfigureRate> AudioFormat
        {
            get { return _AudioFormat; }
        }

        /// <summary>
        /// Returns the entry whose Rate equals the stored AudioFormat (0 Wav, 1 Mp3), or null; a
        /// null value is ignored.
        /// </summary>
        public static ConfigureRate SelectedAudioFormat
        {
            get
            {
                return _AudioFormat.FirstOrDefault(x => x.Rate == Trunking_Recorder.Properties.Settings.Default.AudioFormat);
            }
            set
            {
                if (value != null)
                {
                    Trunking_Recorder.Properties.Settings.Default.AudioFormat = value.Rate;
                }
            }
        }

        /// <summary>
        /// An empty stored value means the default folder "Trunking Recorder" under the user's
        /// documents folder; any other stored path is passed through
        /// FileProcessing.FilterFolderPath. The setter needs a non-empty path to an existing
        /// directory and raises no notification.
        /// </summary>
        public static string AudioOutputFolder
        {
            get
            {
                if (Trunking_Recorder.Properties.Settings.Default.AudioOutputFolder == "")
                { 
                    return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Trunking Recorder");
                }
                else
                {
                    return FileProcessing.FilterFolderPath(Trunking_Recorder.Properties.Settings.Default.AudioOutputFolder);
                }
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("Audio output folder must be specified");
                }
                if (Directory.Exists(value))
                {
                    Trunking_Recorder.Properties.Settings.Default.AudioOutputFolder = value;
                }
                else
                {
                    throw new System.ApplicationException("Audio output folder must exist");
                }
            }
        }

        /// <summary>
        /// Searches WaveOut devices by exact product name and returns the device index, or -1 when
        /// none matches; it asks NAudio directly instead of using the sorted AudioOutputSources
        /// list.
        /// </summary>
        public static int AudioOutputDevice(string DeviceName)
        {
            for (int i = 0; i < NAudio.Wave.WaveOut.DeviceCount; i++)
            {
                if (NAudio.Wave.WaveOut.GetCapabilities(i).ProductName == DeviceName)
                { 
                    return i;
                }
            }

            // not found
            return -1;
        }

        public static string NTPServerName
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.NTPServerName;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.NTPServerName = value;
                NotifyStaticPropertyChanged("NTPServerName");
            }
        }

        // import controls
        public static bool CallImportingEnabled
        {
            // True when any of the three call importers is enabled; each importer's Enabled setter
            // raises CallImportingEnabled, so bindings re-read this value.
            get
            {
                return SDRTrunkRecordingEnabled || ProScanRecordingEnabled || DSDPlusRecordingEnabled;
            }
        }

        public static bool SDRTrunkRecordingEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SDRTrunkRecordingEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.SDRTrunkRecordingEnabled = value;
                NotifyStaticPropertyChanged("SDRTrunkRecordingEnabled");
                NotifyStaticPropertyChanged("CallImportingEnabled");
            }
        }

        /// <summary>
        /// An empty stored folder falls back to a recordings folder under the user profile. The
        /// setter accepts an existing directory or an empty string, which brings that fallback
        /// back, and throws for anything else.
        /// </summary>
        public static string SDRTrunkRecordingFolder
        {
            get
            {
                if (Trunking_Recorder.Properties.Settings.Default.SDRTrunkRecordingFolder == "")
                {
                    return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"SDRTrunk\recordings");
                }
                else
                {
                    return FileProcessing.FilterFolderPath(Trunking_Recorder.Properties.Settings.Default.SDRTrunkRecordingFolder);
                }
            }
            set
            {
                if ((Directory.Exists(value)) || (value.Length == 0))
                {
                    Trunking_Recorder.Properties.Settings.Default.SDRTrunkRecordingFolder = value;
                    NotifyStaticPropertyChanged("SDRTrunkRecordingFolder");
                }
                else
                {
                    throw new System.ApplicationException("SDRTrunk folder must exist");
                }
            }
        }

        public static bool ProScanRecordingEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.ProScanRecordingEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.ProScanRecordingEnabled = value;
                NotifyStaticPropertyChanged("ProScanRecordingEnabled");
                NotifyStaticPropertyChanged("CallImportingEnabled");
            }
        }

        /// <summary>
        /// An empty stored folder falls back to a fixed folder at the root of the drive that holds
        /// the Windows system folder, C:\ when that folder is C:\Windows\System32. Empty input is
        /// accepted as a reset; other paths must exist.
        /// </summary>
        public static string ProScanRecordingFolder
        {
            get
            {
                if (Trunking_Recorder.Properties.Settings.Default.ProScanRecordingFolder == "")
                {
                    return System.IO.Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)), @"ProScan\Recordings");
                }
                else
                {
                    return FileProcessing.FilterFolderPath(Trunking_Recorder.Properties.Settings.Default.ProScanRecordingFolder);
                }
            }
            set
            {
                if ((Directory.Exists(value)) || (value.Length == 0))
                {
                    Trunking_Recorder.Properties.Settings.Default.ProScanRecordingFolder = value;
                    NotifyStaticPropertyChanged("ProScanRecordingFolder");
                }
                else
                {
                    throw new System.ApplicationException("ProScan folder must exist");
                }
            }
        }
        /// <summary>
        /// Must be non-empty; unlike the folder setters, there is no empty reset here, and the
        /// DSDPlus counterpart below follows the same rule.
        /// </summary>
        public static string ProScanRecordingDefaultSystemID
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.ProScanRecordingDefaultSystemID;
            }
            set
            {
                if ((value.Length == 0))
                {
                    throw new System.ApplicationException("ProScan default System ID must be specified");
                }
                else
                {
                    Trunking_Recorder.Properties.Settings.Default.ProScanRecordingDefaultSystemID = value;
                    NotifyStaticPropertyChanged("ProScanRecordingDefaultSystemID");
                }
            }
        }
        public static string DSDPlusRecordingDefaultSystemID
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.DSDPlusRecordingDefaultSystemID;
            }
            set
            {
                if ((value.Length == 0))
                {
                    throw new System.ApplicationException("DSDPlus default System ID must be specified");
                }
                else
                {
                    Trunking_Recorder.Properties.Settings.Default.DSDPlusRecordingDefaultSystemID = value;
                    NotifyStaticPropertyChanged("DSDPlusRecordingDefaultSystemID");
                }
            }
        }

        public static bool DSDPlusRecordingEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.DSDPlusRecordingEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.DSDPlusRecordingEnabled = value;
                NotifyStaticPropertyChanged("DSDPlusRecordingEnabled");
                NotifyStaticPropertyChanged("CallImportingEnabled");
            }
        }

        /// <summary>
        /// Has no fallback: the stored value, empty included, goes to
        /// FileProcessing.FilterFolderPath as it is; the setter accepts an existing directory or an
        /// empty string.
        /// </summary>
        public static string DSDPlusRecordingFolder
        {
            get
            {
                return FileProcessing.FilterFolderPath(Trunking_Recorder.Properties.Settings.Default.DSDPlusRecordingFolder);
            }
            set
            {
                if ((Directory.Exists(value)) || (value.Length == 0))
                {
                    Trunking_Recorder.Properties.Settings.Default.DSDPlusRecordingFolder = value;
                    NotifyStaticPropertyChanged("DSDPlusRecordingFolder");
                }
                else
                {
                    throw new System.ApplicationException("DSDPlus folder must exist");
                }
            }
        }

        #endregion

        #region Live Audio Output Devices Settings

        // bind change event to Properties.Settings.Default_PropertyChanged
        public static ObservableCollection<AudioSources> AudioSources
        {
            // Returns the input-device list that GetRecordingDevices last built.
            get { return _AudioSources; }
        }

        #endregion

        #region Stream Configurations

        public static ObservableCollection<ConfigureRate> StreamingTalkgroupModes
        {
            get { return _StreamingTalkgroupMode; }
        }

        public static ObservableCollection<ConfigureValue> AzureRegions
        {
            get { return _AzureRegions; }
        }

        public static ObservableCollection<ConfigureRate> StreamingTalkgroupTypes
        {
            get { return _StreamingTalkgroupType; }
        }

        #region Call Stream Talkgroup Selection

        /// <summary>
        /// The setter ignores null and raises CallStreamsSettings; the search view stays attached
        /// to the collection GetCallStreamingSettings created.
        /// </summary>
        public static ObservableCollection<CallStreamSetting> CallStreamsSettings
        {
            get { return _CallStreamsSettings; }
            set
            {
                if (value != null)
                {
                    _CallStreamsSettings = value;
                    NotifyStaticPropertyChanged("CallStreamsSettings");
                }
            }
        }

        public static string CallStreamingSettingsSearch
        {
            set
            {
                // Only a changed value refreshes the view; null and the empty string are different
                // values here, and null shows every row.
                if (value != _CallStreamsSettingsSearchValue)
                {
                    _CallStreamsSettingsSearchValue = value;
                    // Refresh runs the filter delegate for each stream, which updates the rows'
                    // Visibility. A failed first load leaves no view; the next load applies the search.
                    _CallStreamsSettingsView?.Refresh();
                    NotifyStaticPropertyChanged("CallStreamingSettingsSearch");
                }
            }
            get { return _CallStreamsSettingsSearchValue; }
        }

        /// <summary>
        /// Replaces the stream list with a fresh copy from the database and attaches a search
        /// filter to its default view; the old collection and view are dropped, so the
        /// CallStreamsSettings notification is what moves bindings onto the new list.
        /// </summary>
        public static void GetCallStreamingSettings()
        {
            try
            {
                // A database failure is logged, and the previous list and view stay in place.
                _CallStreamsSettings = new ObservableCollection<CallStreamSetting>(Manager.SelectCallStreams());
                
                // GetDefaultView returns the view WPF shares for this collection instance, so the
                // filter set here is the one a bound grid uses.
                _CallStreamsSettingsView = CollectionViewSource.GetDefaultView(_CallStreamsSettings);
                // Assigning Filter makes the view evaluate every stream right away, so the rows
                // inside each stream take the current search text as soon as the list loads.
                _CallStreamsSettingsView.Filter = delegate (object o)
                {
                    CallStreamSetting _b = (CallStreamSetting)o;
                    _b.Filter(_CallStreamsSettingsSearchValue);
                    return true; // always return true meaning we're never filtering anything, only displaying different colors
                };
                NotifyStaticPropertyChanged("CallStreamsSettings");
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Database error loading the call streaming settings '{0}'", ex.Message));
            }
        }

        /// <summary>
        /// Reloads from the database before returning, so each call costs a query and replaces any
        /// edits held in the previous list.
        /// </summary>
        public static ObservableCollection<CallStreamSetting> SelectCallStreams()
        {
            GetCallStreamingSettings();
            return _CallStreamsSettings;
        }

        /// <summary>
        /// Appends an unsaved stream with ID 0, talkgroup rows from SelectCallStreamsGroups(0), a
        /// 60-minute lockout and default call and idle metadata formats; nothing is written until
        /// SaveCallStreamingSettings runs.
        /// </summary>
        public static void AddCallStream()
        {
            if (_CallStreamsSettings.Count < 0)
            {
                return;
            }
            List<DBTalkgroup> _TempTG;
            _TempTG = Database.Manager.SelectCallStreamsGroups(0);
            _CallStreamsSettings.Add(
                new CallStreamSetting()
                {
                    StreamingGroups = _TempTG,
                    LockoutMin = 60,
                    MetaDataFormatCall = "%tgtID-%tgtname",
                    MetaDataFormatIdle = "Scanning..."
                }
            );
            NotifyStaticPropertyChanged("CallStreamsSettings");
        }

        public static bool SaveCallStreamingSettings()
        {
            try
            {
                // Copies the observable list into a plain List before handing it to the database
                // layer; on failure the error goes only to the log and false is returned.
                Manager.UpdateCallStreams(new List<CallStreamSetting>(_CallStreamsSettings));
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Database error saving the call streaming settings '{0}'", ex.Message));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the parameterless overload, exceptions reach the caller;
        /// MigrateCallStreamSettings uses that to stop before it clears the old settings.
        /// </summary>
        public static void SaveCallStreamingSettings(List<CallStreamSetting> CallStreamSet)
        {
            Manager.UpdateCallStreams(CallStreamSet);
        }

        /// <summary>
        /// Returns the first loaded stream with that ID, or null; unsaved streams all carry ID 0,
        /// so asking for 0 finds the first of them.
        /// </summary>
        public static CallStreamSetting StreamSettings(int CallStreamID)
        {
            CallStreamSetting _SingleStream = _CallStreamsSettings.FirstOrDefault(x => x.ID == CallStreamID);

            if (_SingleStream != null)
            {
                return _SingleStream;
            }
            else
            {
                return null;
            }
        }

        #endregion

        #region Call Transcribe Talkgroup Selection
        /// <summary>
        /// Loads transcription rules; when the database returns none, one enabled Type 1 rule is
        /// created and written back at once, so later loads find it. As with streams, the view's
        /// filter only sets member Visibility.
        /// </summary>
        public static void GetCallTranscribeSettings()
        {
            try
            {
                _CallTranscribeSettings = new ObservableCollection<CallTranscribeSetting>(Manager.SelectCallTranscribes());
                if (_CallTranscribeSettings.Count == 0)
                {
                    _CallTranscribeSettings.Add(
                        new CallTranscribeSetting()
                        {
                            Enabled = true,
                            Type = 1
                        }
                    );
                    Manager.UpdateCallTranscribes(new List<CallTranscribeSetting>(_CallTranscribeSettings));
                }

                _CallTranscribeMembersView = CollectionViewSource.GetDefaultView(_CallTranscribeSettings);
                _CallTranscribeMembersView.Filter = delegate (object o)
                {
                    CallTranscribeSetting _b = (CallTranscribeSetting)o;
                    _b.Filter(_CallTranscribeMembersSearchValue);
                    return true; // always return true meaning we're never filtering anything, only displaying different colors
                };
                // The name of the property bound by the Configure window, so it follows the new list
                NotifyStaticPropertyChanged("CallTranscribeSettings");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The setter ignores null; the search view stays attached to the collection loaded by
        /// GetCallTranscribeSettings.
        /// </summary>
        public static ObservableCollection<CallTranscribeSetting> CallTranscribeSettings
        {
            get { return _CallTranscribeSettings; }
            set
            {
                if (value != null)
                {
                    _CallTranscribeSettings = value;
                    NotifyStaticPropertyChanged("CallTranscribeSettings");
                }
            }
        }

        public static string CallTranscribeMembersSearch
        {
            set
            {
                if (value != _CallTranscribeMembersSearchValue)
                {
                    _CallTranscribeMembersSearchValue = value;
                    // The view is null until a load succeeds; Refresh reruns each rule's Filter
                    // with the new text.
                    _CallTranscribeMembersView?.Refresh();
                    NotifyStaticPropertyChanged("CallTranscribeMembersSearch");
                }
            }
            get { return _CallTranscribeMembersSearchValue; }
        }

        /// <summary>
        /// Adds an enabled Type 1 rule with an empty member list; no static notification is needed
        /// because the collection raises its own change event.
        /// </summary>
        public static void AddCallTranscribeSetting()
        {
            if (_CallTranscribeSettings.Count < 0)
            {
                return;
            }
            _CallTranscribeSettings.Add(
                new CallTranscribeSetting()
                {
                    Enabled = true,
                    Type = 1
                }
            );
        }

        /// <summary>
        /// Writes every rule through Manager.UpdateCallTranscribes; a failure is logged and
        /// reported as false.
        /// </summary>
        public static bool SaveCallTranscribeSettings()
        {
            try
            {
                Manager.UpdateCallTranscribes(new List<CallTranscribeSetting>(_CallTranscribeSettings));
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Database error saving the call transcribe settings '{0}'", ex.Message));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads purge rules and makes sure a Type 1 and a Type 2 rule exist, writing back whenever
        /// one is added. From none it adds both; from a single rule it adds what is missing, so a
        /// lone Type 2 gains a Type 1 and a lone Type 0 gains only a Type 2. Two or more rules are
        /// kept as loaded.
        /// </summary>
        public static void GetCallPurgeSettings()
        {
            try
            {
                _CallPurgeSettings = new ObservableCollection<CallPurgeSetting>(Manager.SelectCallPurges());
                if (_CallPurgeSettings.Count == 0)
                {
                    _CallPurgeSettings.Add(
                        new CallPurgeSetting()
                        {
                            Enabled = true,
                            Type = 1
                        }
                    );
                    _CallPurgeSettings.Add(
                        new CallPurgeSetting()
                        {
                            Enabled = true,
                            Type = 2
                        }
                    );
                    Manager.UpdateCallPurges(new List<CallPurgeSetting>(_CallPurgeSettings));
                }
                else if (_CallPurgeSettings.Count == 1)
                {
                    if (!(_CallPurgeSettings.Any(x => x.Type == 2)))
                    {
                        _CallPurgeSettings.Add(
                            new CallPurgeSetting()
                            {
                                Enabled = true,
                                Type = 2
                            }
                        );
                        Manager.UpdateCallPurges(new List<CallPurgeSetting>(_CallPurgeSettings));
                    }

                    // Type 0 stands in for Type 1 here; a Type 1 rule is added only when neither
                    // type is present.
                    if (!(_CallPurgeSettings.Any(x => x.Type == 1)) && !(_CallPurgeSettings.Any(x => x.Type == 0)))
                    {
                        _CallPurgeSettings.Add(
                            new CallPurgeSetting()
                            {
                                Enabled = true,
                                Type = 1
                            }
                        );
                        Manager.UpdateCallPurges(new List<CallPurgeSetting>(_CallPurgeSettings));
                    }
                }

                _CallPurgeMembersView = CollectionViewSource.GetDefaultView(_CallPurgeSettings);
                _CallPurgeMembersView.Filter = delegate (object o)
                {
                    CallPurgeSetting _b = (CallPurgeSetting)o;
                    _b.Filter(_CallPurgeMembersSearchValue);
                    return true; // always return true meaning we're never filtering anything, only displaying different colors
                };
                // The names of the properties bound by the Configure window, so they follow the new list
                NotifyStaticPropertyChanged("CallPurgeSettings");
                // The Type 1 and Type 2 views are computed from the list, so their names are
                // raised as well.
                NotifyStaticPropertyChanged("CallPurgeTalkgroupSettings");
                NotifyStaticPropertyChanged("CallPurgeSystemSettings");
            }
            catch (Exception ex)
            {
            }
        }

        public static ObservableCollection<CallPurgeSetting> CallPurgeSettings
        {
            get { return _CallPurgeSettings; }
            set
            {
                if (value != null)
                {
                    _CallPurgeSettings = value;
                    NotifyStaticPropertyChanged("CallPurgeSettings");
                }
            }
        }

        /// <summary>
        /// Returns a one-item collection holding the first Type 1 rule, or the whole list when
        /// there is none. The setter puts value[0] back by ID, replacing every rule whose ID equals
        /// value[0].ID, so the edited item becomes the list entry.
        /// </summary>
        public static ObservableCollection<CallPurgeSetting> CallPurgeTalkgroupSettings
        {
            get 
            {
                foreach (CallPurgeSetting _c in _CallPurgeSettings)
                {
                    if (_c.Type == 1)
                    {
                        return new ObservableCollection<CallPurgeSetting>() { _c };
                    }
                }
                return _CallPurgeSettings;
            }
            set
            {
                if (value != null)
                {
                    for (int i = 0; i < _CallPurgeSettings.Count; i++)
                    {
                        if (_CallPurgeSettings[i].ID == value[0].ID)
                            _CallPurgeSettings[i] = value[0];
                    }

                    NotifyStaticPropertyChanged("CallPurgeSettings");
                }
            }
        }

        /// <summary>
        /// Same as CallPurgeTalkgroupSettings, but for the first Type 2 rule.
        /// </summary>
        public static ObservableCollection<CallPurgeSetting> CallPurgeSystemSettings
        {
            get 
            {
                foreach (CallPurgeSetting _c in CallPurgeSettings)
                {
                    if (_c.Type == 2)
                    {
                        return new ObservableCollection<CallPurgeSetting>() { _c };
                    }
                }
                return _CallPurgeSettings;
            }
            set
            {
                if (value != null)
                {
                    for (int i = 0; i < _CallPurgeSettings.Count; i++)
                    {
                        if (_CallPurgeSettings[i].ID == value[0].ID)
                            _CallPurgeSettings[i] = value[0];
                    }

                    NotifyStaticPropertyChanged("CallPurgeSettings");
                }
            }
        }

        public static string CallPurgeMembersSearch
        {
            set
            {
                if (value != _CallPurgeMembersSearchValue)
                {
                    _CallPurgeMembersSearchValue = value;
                    _CallPurgeMembersView?.Refresh();
                    NotifyStaticPropertyChanged("CallPurgeMembersSearch");
                }
            }
            get { return _CallPurgeMembersSearchValue; }
        }

        /// <summary>
        /// Adds an enabled rule whose Type is left at 0.
        /// </summary>
        public static void AddCallPurgeSetting()
        {
            if (_CallPurgeSettings.Count < 0)
            {
                return;
            }
            _CallPurgeSettings.Add(
                new CallPurgeSetting()
                {
                    Enabled = true,
                }
            );
        }

        public static bool SaveCallPurgeSettings()
        {
            try
            {
                Manager.UpdateCallPurges(new List<CallPurgeSetting>(_CallPurgeSettings));
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Database error saving the call purge settings '{0}'", ex.Message));
                return false;
            }
            return true;
        }
        #endregion

        #region External Transcribe Default Phrases
        /// <summary>
        /// Rebuilds the phrase list from the stored string collection, each phrase with Rate 0;
        /// when the setting is null, the current list is kept as it is.
        /// </summary>
        public static void GetTranscribePhrases()
        {
            if (Trunking_Recorder.Properties.Settings.Default.TranscribePhrases != null)
            {
                if (_TranscribePhrases.Count > 0)
                {
                    _TranscribePhrases.Clear();
                }
                foreach (string phrase in Trunking_Recorder.Properties.Settings.Default.TranscribePhrases)
                {
                    _TranscribePhrases.Add(
                        new ConfigureRate { Rate = 0, Text = phrase}
                    );
                }
            }
        }

        /// <summary>
        /// Replaces the stored phrases with the Text of every item, in order; Rate is not stored,
        /// so a phrase added with Rate 1 reloads with Rate 0.
        /// </summary>
        public static void SaveTranscribePhrases()
        {
            System.Collections.Specialized.StringCollection vStringCollection = new System.Collections.Specialized.StringCollection();
            if (_TranscribePhrases != null)
            {
                foreach (ConfigureRate v in _TranscribePhrases)
                {
                    vStringCollection.Add(v.Text);
                }
                Trunking_Recorder.Properties.Settings.Default.TranscribePhrases = vStringCollection;
            }
        }

        /// <summary>
        /// Removing an item that is not in the list changes nothing, but TranscribePhrases is
        /// raised either way.
        /// </summary>
        public static void DeleteTranscribePhrase(ConfigureRate Phrase)
        {
            if (!(_TranscribePhrases.Count < 0))
            {
                _TranscribePhrases.Remove(Phrase);
                NotifyStaticPropertyChanged("TranscribePhrases");
            }
        }

        /// <summary>
        /// Appends an empty phrase with Rate 1 for the user to type into; it is persisted only when
        /// Save runs.
        /// </summary>
        public static void AddTranscribePhrase()
        {
            if (!(_TranscribePhrases.Count < 0))
            {

                _TranscribePhrases.Add(
                    new ConfigureRate { Rate = 1, Text = ""}
                );
                NotifyStaticPropertyChanged("TranscribePhrases");
            }
        }

        // Settings backing field
        public static ObservableCollection<ConfigureRate> TranscribePhrases
        {
            // Bindings read this collection; assigning to it does nothing, so phrases change only
            // through the add and delete methods and through editing items in place.
            get { return _TranscribePhrases; }
            set
            { 
            }
        
        }

        #endregion

        #region Call Uploading

        public static string CallUploadsSettingsSearch
        {
            set
            {
                // Same pattern as the stream search: a changed value is stored, the view is
                // refreshed when it exists, and the property name is raised.
                if (value != _CallUploadsSettingsSearchValue)
                {
                    _CallUploadsSettingsSearchValue = value;
                    _CallUploadsSettingsView?.Refresh();
                    NotifyStaticPropertyChanged("CallUploadsSettingsSearch");
                }
            }
            get { return _CallUploadsSettingsSearchValue; }
        }

        /// <summary>
        /// Refreshes the site choices before loading uploads, so each upload's Site getter can
        /// match its SiteID and SystemID against a current list. A site query failure is not caught
        /// here and reaches the caller; an upload query failure is logged and leaves the old list.
        /// </summary>
        public static void GetCallUploadingSettings()
        {
            GetSiteLists();

            try
            {
                _CallUploadsSettings = new ObservableCollection<CallUploadSetting>(Trunking_Recorder.Database.Manager.SelectCallUploads());

                _CallUploadsSettingsView = CollectionViewSource.GetDefaultView(_CallUploadsSettings);
                _CallUploadsSettingsView.Filter = delegate (object o)
                {
                    CallUploadSetting _b = (CallUploadSetting)o;
                    _b.Filter(_CallUploadsSettingsSearchValue);
                    return true; // always return true meaning we're never filtering anything, only displaying different colors
                };
                NotifyStaticPropertyChanged("CallUploadsSettings");
                // CallUploadsEnabled is computed from the list, so it is raised whenever the list
                // is replaced.
                NotifyStaticPropertyChanged("CallUploadsEnabled");
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Database error loading the call upload settings '{0}'", ex.Message));
            }
        }

        /// <summary>
        /// Reloads both sites and uploads on every call before returning the list.
        /// </summary>
        public static ObservableCollection<CallUploadSetting> SelectCallUploads()
        {
            GetCallUploadingSettings();
            return _CallUploadsSettings;
        }

        /// <summary>
        /// Adds an enabled, unsaved Type 1 upload with a 60-minute lockout and the first site
        /// choice, the all-systems entry whose IDs are "-1", with talkgroup rows from
        /// SelectCallUploadsGroups(0, "-1"). With no site choices, the talkgroup list is empty and
        /// Site is an empty DBSite.
        /// </summary>
        public static void AddCallUpload()
        {
            if (_CallUploadsSettings.Count < 0)
            {
                return;
            }
            List<DBTalkgroup> _TempTG;
            _TempTG = new List<DBTalkgroup>();
            DBSite _TempSI;
            _TempSI = new DBSite();

            // An empty list triggers one rebuild; after a rebuild that succeeds the list holds at
            // least the all-systems entry, so FirstOrDefault finds it.
            if (_Sites.Count == 0)
            {
                GetSiteLists();
            }
            if (_Sites.FirstOrDefault() != null)
            {
                _TempTG = Trunking_Recorder.Database.Manager.SelectCallUploadsGroups(0, _Sites.FirstOrDefault().CombinedSite.systemid);
                _TempSI = _Sites.FirstOrDefault().CombinedSite;
            }

            // The initializer sets Enabled before the item is in the list, so the
            // CallUploadsEnabled notification it raises is raised again after Add.
            _CallUploadsSettings.Add(
                new CallUploadSetting()
                {
                    Enabled = true,
                    CallUploadGroups = _TempTG,
                    Type = 1,
                    LockoutMin = 60,
                    Site = _TempSI
                }
            );
            NotifyStaticPropertyChanged("CallUploadsSettings");
            NotifyStaticPropertyChanged("CallUploadsEnabled");
        }

        public static bool SaveCallUploadingSettings()
        {
            try
            {
                Trunking_Recorder.Database.Manager.UpdateCallUploads(new List<CallUploadSetting>(_CallUploadsSettings));
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Database error saving the call upload settings '{0}'", ex.Message));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Exceptions reach the caller, unlike the parameterless overload, which logs them and
        /// returns false.
        /// </summary>
        public static void SaveCallUploadingSettings(List<CallUploadSetting> CallUploadSet)
        {
            Trunking_Recorder.Database.Manager.UpdateCallUploads(CallUploadSet);
        }

        /// <summary>
        /// Returns the first upload with that ID, or null; unsaved uploads all share ID 0.
        /// </summary>
        public static CallUploadSetting CallUploadSettings(int CallUploadID)
        {
            CallUploadSetting _SingleCallUpload = _CallUploadsSettings.FirstOrDefault(x => x.ID == CallUploadID);

            if (_SingleCallUpload != null)
            {
                return _SingleCallUpload;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// True when at least one upload is enabled; false for an empty list.
        /// </summary>
        public static bool CallUploadsEnabled
        {
            get
            {
                return _CallUploadsSettings.Any(f => f.Enabled);
            }
        }

        /// <summary>
        /// True when at least one upload is both enabled and of Type 1.
        /// </summary>
        public static bool CallUploadsBroadcastifyEnabled
        {
            get
            {
                return _CallUploadsSettings.Any(f => f.Enabled && f.Type == 1);
            }
        }

        /// <summary>
        /// The setter ignores null and raises only CallUploadsEnabled; the search view stays
        /// attached to the collection loaded by GetCallUploadingSettings.
        /// </summary>
        public static ObservableCollection<CallUploadSetting> CallUploadsSettings
        {
            get
            {
                return _CallUploadsSettings;
            }
            set
            {
                if (value != null)
                {
                    _CallUploadsSettings = value;
                    NotifyStaticPropertyChanged("CallUploadsEnabled");
                }
            }
        }

        /// <summary>
        /// Exposes the choices GetSiteLists builds, in the order they were built, with the
        /// all-systems entry first.
        /// </summary>
        public static ObservableCollection<ConfigureSite> SiteList
        {
            get { return _Sites; }
        }

        /// <summary>
        /// Raw text form of the purge hour, which SelectedRecordingPurgeTime parses; this setter
        /// raises no notification.
        /// </summary>
        public static string RecordingPurgeTime
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.RecordingPurgeTime;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.RecordingPurgeTime = value;
            }
        }
        public static bool RecordingPurgeMetaEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.RecordingPurgeMetaEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.RecordingPurgeMetaEnabled = value;
                NotifyStaticPropertyChanged("RecordingPurgeMetaEnabled");
            }
        }
        public static bool RecordingPurgeEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.RecordingPurgeEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.RecordingPurgeEnabled = value;
                NotifyStaticPropertyChanged("RecordingPurgeEnabled");
            }
        }
        public static ObservableCollection<ConfigureRate> RecordingPurgeTimes
        {
            get { return _RecordingPurgeTimes; }
        }

        public static ObservableCollection<ConfigureRate> RecordingFormat
        {
            get { return _RecordingFormat; }
        }

        public static ObservableCollection<ConfigureRate> SearchOperatorModes
        {
            get { return _SearchOperatorMode; }
        }

        public static ObservableCollection<ConfigureRate> DisplayFormat
        {
            get { return _DisplayFormat; }
        }

        public static ObservableCollection<ConfigureRate> HTTPThemes
        {
            get { return _HTTPThemes; }
        }

        public static ObservableCollection<ConfigureRate> HTTPColumnModes
        {
            get { return _HTTPColumnModes; }
        }

        public static ObservableCollection<ConfigureRate> HTTPColumnCSSModes
        {
            get { return _HTTPColumnCSSModes; }
        }

        /// <summary>
        /// The stored SearchOperator must match exactly one mode, 0 or 1, because Single throws
        /// InvalidOperationException for no match; a null value from the UI is ignored.
        /// </summary>
        public static ConfigureRate SearchOperator
        {
            get
            {
                if (_SearchOperatorMode.Count() == 0)
                { // didn't do this in constructor, cause wanted the translation from the resources
                    GetSearchOperatorModes();
                }
                return _SearchOperatorMode.Single(x => x.Rate == Trunking_Recorder.Properties.Settings.Default.SearchOperator);
            }
            set
            {
                if (value != null)
                {
                    Trunking_Recorder.Properties.Settings.Default.SearchOperator = value.Rate;
                }
            }
        }

        /// <summary>
        /// Returns the recording-format entry for a given value, or null when none matches.
        /// </summary>
        public static ConfigureRate GetSelectedRecordingFormat(int format)
        {
            return _RecordingFormat.FirstOrDefault(x => x.Rate == format);
        }

        /// <summary>
        /// Returns the entry for the stored RecordingFormat, or null when none matches; the setter
        /// ignores null and raises SelectedRecordingFormat.
        /// </summary>
        public static ConfigureRate SelectedRecordingFormat
        {
            get
            {
                if (_RecordingFormat == null)
                {
                    return null;
                }
                else
                {
                    return _RecordingFormat.SingleOrDefault(x => x.Rate == Trunking_Recorder.Properties.Settings.Default.RecordingFormat);
                }
            }
            set
            {
                if (value != null)
                {
                    Trunking_Recorder.Properties.Settings.Default.RecordingFormat = value.Rate;
                    NotifyStaticPropertyChanged("SelectedRecordingFormat");
                }
            }
        }

        /// <summary>
        /// Joins two resource texts with a blank line; CustomFilenameText below puts the same
        /// shared metadata text after its own.
        /// </summary>
        public static string CustomStreamMetadataText
        {
            get
            {
                return Trunking_Recorder.Properties.Resources.CustomStreamText + "\n\n" + Trunking_Recorder.Properties.Resources.CustomMetadataText;
            }
        }

        public static string CustomFilenameText
        {
            get
            {
                return Trunking_Recorder.Properties.Resources.CustomFilenameText + "\n\n" + Trunking_Recorder.Properties.Resources.CustomMetadataText;
            }
        }

        // Custom Audio Filename setting
        public static string CustomAudioFilenameFormat
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.CustomAudioFilenameFormat;
            }
            set
            {
                // Empty input throws; a successful set raises CustomAudioFilenameFormatExample
                // rather than this property's own name, so bindings on that name re-read.
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("Custom audio filename format must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.CustomAudioFilenameFormat = value;
                NotifyStaticPropertyChanged("CustomAudioFilenameFormatExample");
            }
        }


        public static string CertificateText
        {
            get
            {
                string domain = "";
                if (WebServerPublicURL.Length > 0)
                {
                    try
                    {
                        domain = new Uri(WebServerPublicURL).Host;
                    }
                    catch (Exception ex)
                    {
                        domain = "www.example.com";
                    }
                }
                else
                {
                    domain = "www.example.com";
                }

                return string.Format(Trunking_Recorder.Properties.Resources.CertificateText, domain);
            }
        }

        /// <summary>
        /// Stored as a double in DBLastOptimize; no notification is raised.
        /// </summary>
        public static double DBLastOptimizeTime
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.DBLastOptimize;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.DBLastOptimize = value;
            }
        }

        #endregion

        #endregion

        #region Windows Version Detection

        /// <summary>
        /// True on the NT platform with major version 6 or above; any other platform returns false
        /// whatever its version.
        /// </summary>
        public static bool IsWinVistaOrHigher()
        {
            System.OperatingSystem OsInfo = System.Environment.OSVersion;
            // don't include unsupported WIN ME
            return ((OsInfo.Platform == System.PlatformID.Win32NT) && ((OsInfo.Version.Major >= 6)));
        }

        #endregion

        // Implement INotifyPropertyChanged interface and notify (raise event about) changes in a static class
        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;
        /// <summary>
        /// Raises StaticPropertyChanged with a null sender, the form WPF watches for on static
        /// properties; with no subscribers nothing is raised.
        /// </summary>
        private static void NotifyStaticPropertyChanged(string propertyName)
        {
            if (StaticPropertyChanged != null) StaticPropertyChanged(null, new PropertyChangedEventArgs(propertyName));
        }

        #region Email Support
        /// <summary>
        /// Shares the stored SMTPEnabled value with the SMTPEnabled property below, and both raise
        /// "SMTPEnabled".
        /// </summary>
        public static bool CallNotificationEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SMTPEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.SMTPEnabled = value;
                NotifyStaticPropertyChanged("SMTPEnabled");
            }
        }
        public static bool SMTPEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SMTPEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.SMTPEnabled = value;
                NotifyStaticPropertyChanged("SMTPEnabled");
            }
        }
        public static bool SMTPRequiresAuth
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SMTPRequiresAuth;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.SMTPRequiresAuth = value;
                NotifyStaticPropertyChanged("SMTPRequiresAuth");
            }
        }

        public static bool SMTPUseSSL
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SMTPUseSSL;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.SMTPUseSSL = value;
                NotifyStaticPropertyChanged("SMTPUseSSL");
            }
        }

        /// <summary>
        /// Rejects empty input regardless of SMTPRequiresAuth or any other SMTP flag.
        /// </summary>
        public static string SMTPAuthUsername
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SMTPAuthUsername;
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("SMTP email username must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.SMTPAuthUsername = value;
                NotifyStaticPropertyChanged("SMTPAuthUsername");
            }
        }
        public static string HTTPSecureCertAcctKey
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPSecureCertAcctKey;
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("Cert Acct Key must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.HTTPSecureCertAcctKey = value;
                NotifyStaticPropertyChanged("HTTPSecureCertAcctKey");
            }
        }

        /// <summary>
        /// Kept as SecureIt.EncryptString output and decrypted on each read; empty input throws.
        /// </summary>
        public static SecureString SMTPAuthPassword
        {
            get
            {
                return SecureIt.DecryptString(Trunking_Recorder.Properties.Settings.Default.SMTPAuthPassword);
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("SMTP email password must be specified");
                }
                Trunking_Recorder.Properties.Settings.Default.SMTPAuthPassword = SecureIt.EncryptString(value);
                NotifyStaticPropertyChanged("SMTPAuthPassword");
            }
        }

        public static string SMTPServer
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SMTPServer;
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("Email server address must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.SMTPServer = value;
                NotifyStaticPropertyChanged("SMTPServer");
            }
        }
        /// <summary>
        /// Accepts 0 to 65535 inclusive, so 0 passes the check.
        /// </summary>
        public static int SMTPPort
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SMTPPort;
            }
            set
            {
                if ((value < 0) || (value > 65535))
                {
                    throw new System.ApplicationException("A valid Email server port must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.SMTPPort = value;
                NotifyStaticPropertyChanged("SMTPPort");
            }
        }

        public static string SMTPFromEmailAddress
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SMTPFromEmailAddress;
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("Email from address must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.SMTPFromEmailAddress = value;
                NotifyStaticPropertyChanged("SMTPFromEmailAddress");
            }
        }

        public static string SMTPAdminEmailAddress
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.SMTPAdminEmailAddress;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.SMTPAdminEmailAddress = value;
                NotifyStaticPropertyChanged("SMTPAdminEmailAddress");
            }
        }

        /// <summary>
        /// Each alert flag reads its own stored setting, this one NoCallAlertEnabled; the matching
        /// minute values are kept by the NoCall...AlertMin properties further down.
        /// </summary>
        public static bool NoCallUnitrunkerAlertEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.NoCallAlertEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.NoCallAlertEnabled = value;
                NotifyStaticPropertyChanged("NoCallUnitrunkerAlertEnabled");
            }
        }

        public static bool NoCallSDRTrunkImportAlertEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.NoCallImportAlertEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.NoCallImportAlertEnabled = value;
                NotifyStaticPropertyChanged("NoCallSDRTrunkImportAlertEnabled");
            }
        }
        public static bool NoCallProScanImportAlertEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.ProScanNoCallImportAlertEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.ProScanNoCallImportAlertEnabled = value;
                NotifyStaticPropertyChanged("NoCallProScanImportAlertEnabled");
            }
        }
        public static bool NoCallDSDPlusImportAlertEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.DSDPlusNoCallImportAlertEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.DSDPlusNoCallImportAlertEnabled = value;
                NotifyStaticPropertyChanged("NoCallDSDPlusImportAlertEnabled");
            }
        }

        public static bool DisableUnitrunkerStartupChecks
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.DisableUnitrunkerStartupChecks;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.DisableUnitrunkerStartupChecks = value;
                NotifyStaticPropertyChanged("DisableUnitrunkerStartupChecks");
            }
        }

        #endregion

        #region HTTP Server

        // Port to listen on
        public static int HTTPServerPort
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPServerPort;
            }
            set
            {
                // Zero is rejected only while the plain server is enabled; HTTPServerEnabled's
                // setter raises HTTPServerPort, so the check is looked at again when the flag
                // changes.
                if ((value == 0) && (HTTPServerEnabled == true))
                {
                    throw new System.ApplicationException("Webserver port must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.HTTPServerPort = value;
                NotifyStaticPropertyChanged("HTTPServerPort");
            }
        }

        public static int HTTPSecureServerPort
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPSecureServerPort;
            }
            set
            {
                // The secure port is checked against the secure server's flag, not the plain one's
                if ((value == 0) && (HTTPSecureServerEnabled == true))
                {
                    throw new System.ApplicationException("Webserver secure port must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.HTTPSecureServerPort = value;
                NotifyStaticPropertyChanged("HTTPSecureServerPort");
            }
        }

        public static int WebCallRowsTotalMax
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.WebCallRowsTotalMax;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.WebCallRowsTotalMax = value;
                NotifyStaticPropertyChanged("WebCallRowsTotalMax");
            }
        }

        public static int DatabaseCacheMem
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.DatabaseCacheMem;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.DatabaseCacheMem = value;
                NotifyStaticPropertyChanged("DatabaseCacheMem");
            }
        }

        /// <summary>
        /// Empty means no custom folder and is returned as empty; a non-empty value must be an
        /// existing directory and is read back through FilterFolderPath.
        /// </summary>
        public static string DatabaseOutputFolder
        {
            get
            {
                if (Trunking_Recorder.Properties.Settings.Default.DatabaseOutputFolder == "")
                {
                    return "";   // no default for this
                }
                else
                {
                    return FileProcessing.FilterFolderPath(Trunking_Recorder.Properties.Settings.Default.DatabaseOutputFolder);
                }
            }
            set
            {
                if (value.Length == 0)
                {
                    Trunking_Recorder.Properties.Settings.Default.DatabaseOutputFolder = "";   // empty is default
                }
                else if (Directory.Exists(value))
                {
                    Trunking_Recorder.Properties.Settings.Default.DatabaseOutputFolder = value;
                }
                else
                {
                    throw new System.ApplicationException("Database output folder must exist");
                }
            }
        }

        public static string HTTPSecureCertPFXPath
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPSecureCertPFXPath;
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("HTTP Secure Cert PFX file path must be specified");
                }
                Trunking_Recorder.Properties.Settings.Default.HTTPSecureCertPFXPath = value;
                NotifyStaticPropertyChanged("HTTPSecureCertPFXPath");
            }
        }

        public static string BroadcastifyCallURL
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.BroadcastifyCallURL;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.BroadcastifyCallURL = value;
                NotifyStaticPropertyChanged("BroadcastifyCallURL");
            }
        }

        /// <summary>
        /// Kept encrypted through SecureIt; empty input throws, and this setter raises no
        /// notification.
        /// </summary>
        public static SecureString HTTPSecureCertPFXPass
        {
            get
            {
                return SecureIt.DecryptString(Trunking_Recorder.Properties.Settings.Default.HTTPSecureCertPFXPass);
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("Webserver Certificate PFX password must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.HTTPSecureCertPFXPass = SecureIt.EncryptString(value);
            }
        }

        /// <summary>
        /// Raises HTTPServerPort instead of its own name, because the port's zero check depends on
        /// this flag.
        /// </summary>
        public static bool HTTPServerEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPServerEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.HTTPServerEnabled = value;
                NotifyStaticPropertyChanged("HTTPServerPort");
            }
        }

        /// <summary>
        /// Raises HTTPSecureServerPort for the same reason: the secure port's zero check reads this
        /// flag.
        /// </summary>
        public static bool HTTPSecureServerEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPSecureServerEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.HTTPSecureServerEnabled = value;
                NotifyStaticPropertyChanged("HTTPSecureServerPort");
            }
        }

        public static bool HTTPSecureServerRedirect
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPSecureServerRedirect;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.HTTPSecureServerRedirect = value;
                NotifyStaticPropertyChanged("HTTPSecureServerRedirect");
            }
        }

        public static string HTTPServerUsername
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPServerUsername;
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("Webserver Username must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.HTTPServerUsername = value;
                NotifyStaticPropertyChanged("HTTPServerUsername");
            }
        }

        public static SecureString HTTPServerPassword
        {
            get
            {
                return SecureIt.DecryptString(Trunking_Recorder.Properties.Settings.Default.HTTPServerPassword);
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("Webserver Password must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.HTTPServerPassword = SecureIt.EncryptString(value);
                NotifyStaticPropertyChanged("HTTPServerPassword");
            }
        }

        public static string HTTPServerAdminUsername
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPServerAdminUsername;
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("Webserver Admin Username must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.HTTPServerAdminUsername = value;
                NotifyStaticPropertyChanged("HTTPServerAdminUsername");
            }
        }

        public static SecureString HTTPServerAdminPassword
        {
            get
            {
                return SecureIt.DecryptString(Trunking_Recorder.Properties.Settings.Default.HTTPServerAdminPassword);
            }
            set
            {
                if (value.Length == 0)
                {
                    throw new System.ApplicationException("Webserver Admin Password must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.HTTPServerAdminPassword = SecureIt.EncryptString(value);
                NotifyStaticPropertyChanged("HTTPServerAdminPassword");
            }
        }

        // Port to listen on
        public static int WebsocketPort
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.WebsocketPort;
            }
            set
            {
                // Zero is rejected whether or not any server is enabled, and WebsocketSecurePort
                // below follows the same rule.
                if ((value == 0))
                {
                    throw new System.ApplicationException("Websocket port must be specified");
                }
                Trunking_Recorder.Properties.Settings.Default.WebsocketPort = value;
                NotifyStaticPropertyChanged("WebsocketPort");
            }
        }

        // Port to listen on
        public static int WebsocketSecurePort
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.WebsocketSecurePort;
            }
            set
            {
                if ((value == 0))
                {
                    throw new System.ApplicationException("Websocket secure port must be specified");
                }
                Trunking_Recorder.Properties.Settings.Default.WebsocketSecurePort = value;
                NotifyStaticPropertyChanged("WebsocketSecurePort");
            }
        }

        // Server's public URL
        public static string WebServerPublicURL
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.WebServerPublicURL;
            }
            set
            {
                // A non-empty URL must begin with "http", which admits both http and https
                // addresses; an empty value clears it, and CertificateText then uses its example
                // host.
                if ((value.Length > 0) && (!(value.StartsWith("http"))))
                {
                    throw new System.ApplicationException("A valid Public URL must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.WebServerPublicURL = value;
                NotifyStaticPropertyChanged("WebServerPublicURL");
            }
        }

        public static bool HTTPNowPlayingTag
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPNowPlayingTag;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.HTTPNowPlayingTag = value;
                NotifyStaticPropertyChanged("HTTPNowPlayingTag");
            }
        }

        public static bool HTTPNowPlayingTarget
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPNowPlayingTarget;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.HTTPNowPlayingTarget = value;
                NotifyStaticPropertyChanged("HTTPNowPlayingTarget");
            }
        }

        public static bool HTTPNowPlayingDateTime
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPNowPlayingDateTime;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.HTTPNowPlayingDateTime = value;
                NotifyStaticPropertyChanged("HTTPNowPlayingDateTime");
            }
        }

        public static bool HTTPNowPlayingSource
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPNowPlayingSource;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.HTTPNowPlayingSource = value;
                NotifyStaticPropertyChanged("HTTPNowPlayingSource");
            }
        }

        public static int AudioMinLengthMS
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.AudioMinLengthMS;
            }
            set
            {
                // 0 to 30000 ms, that is up to 30 seconds.
                if ((value < 0) || (value > 30000))
                {
                    throw new System.ApplicationException("A valid Audio Min Length must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.AudioMinLengthMS = value;
                NotifyStaticPropertyChanged("AudioMinLengthMS");
            }
        }

        public static int AudioMaxLengthMS
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.AudioMaxLengthMS;
            }
            set
            {
                // 0 to 1000000 ms, about 16.7 minutes.
                if ((value < 0) || (value > 1000000))
                {
                    throw new System.ApplicationException("A valid Audio Max Length must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.AudioMaxLengthMS = value;
                NotifyStaticPropertyChanged("AudioMaxLengthMS");
            }
        }
        public static int HTTPDefaultTheme
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPDefaultTheme;
            }
            set
            {
                // Accepts 0 to 3 inclusive.
                if ((value <0) || (value > 3))
                {
                    throw new System.ApplicationException("A valid HTTP Default Theme must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.HTTPDefaultTheme = value;
                NotifyStaticPropertyChanged("HTTPDefaultTheme");
            }
        }

        public static string WebServerPublicURLExample
        {
            get
            {
                string _TitleText;
                _TitleText = "";

                string HostName = "";
                string DomainName = "";
                string HostDomain = "localhost";
                try
                {
                    System.Net.NetworkInformation.IPGlobalProperties computerProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                    HostName = computerProperties.HostName;
                    DomainName = computerProperties.DomainName;
                }
                catch (Exception ex)
                {
                }
                
                if (HostName != null)
                {
                    if (HostName.Length > 0)
                    {
                        HostDomain = HostName;
                    }
                }
                if (DomainName != null)
                {
                    if (DomainName.Length > 0)
                    {
                        // The domain is appended even when the host part is still the "localhost"
                        // fallback.
                        HostDomain = String.Format("{0}.{1}",HostDomain, DomainName);
                    }
                }
                if (HostName != null)
                {
                    if (HTTPServerPort != 80)
                    {
                        _TitleText = String.Format("http://{0}:{1}",HostDomain,HTTPServerPort);
                    }
                    else
                    {
                        _TitleText = String.Format("http://{0}",HostDomain);
                    }
                }
                return _TitleText;
            }
        }

        public static bool HTTPServerPasswordEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPServerPasswordEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.HTTPServerPasswordEnabled = value;
                NotifyStaticPropertyChanged("HTTPServerPasswordEnabled");
            }
        }

        public static bool HTTPServerAdminEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPServerAdminEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.HTTPServerAdminEnabled = value;
                NotifyStaticPropertyChanged("HTTPServerAdminEnabled");
            }
        }

        public static bool HTTPSecureCertAuto
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.HTTPSecureCertAuto;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.HTTPSecureCertAuto = value;
                NotifyStaticPropertyChanged("HTTPSecureCertAuto");
            }
        }

        // Number of minutes waited before an alert is generated when no calls are being received
        public static int NoCallUnitrunkerAlertMin
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.NoCallAlertMin;
            }
            set
            {
                // 1 to 1440 minutes, from one minute up to a full day; neither this setter nor the
                // three similar ones below raise a notification.
                if ((value < 1) || (value > 1440))
                {
                    throw new System.ApplicationException("A valid minute setting must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.NoCallAlertMin = value;
            }
        }

        public static int NoCallSDRTrunkImportAlertMin
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.NoCallImportAlertMin;
            }
            set
            {
                if ((value < 1) || (value > 1440))
                {
                    throw new System.ApplicationException("A valid minute setting must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.NoCallImportAlertMin = value;
            }
        }

        public static int NoCallProScanImportAlertMin
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.ProScanNoCallImportAlertMin;
            }
            set
            {
                if ((value < 1) || (value > 1440))
                {
                    throw new System.ApplicationException("A valid minute setting must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.ProScanNoCallImportAlertMin = value;
            }
        }

        public static int NoCallDSDPlusImportAlertMin
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.DSDPlusNoCallImportAlertMin;
            }
            set
            {
                if ((value < 1) || (value > 1440))
                {
                    throw new System.ApplicationException("A valid minute setting must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.DSDPlusNoCallImportAlertMin = value;
            }
        }
        #endregion

        #region Call Transcribing OpenAI/Azure

        /// <summary>
        /// True when either transcription service is enabled; both Enabled setters raise
        /// TranscribeCalls.
        /// </summary>
        public static bool TranscribeCalls
        {
            get
            {
                return TranscribeOpenAIEnabled || TranscribeAzureEnabled;
            }
        }

        /// <summary>
        /// Backed by the stored setting named TranscribeCalls. The setter raises the Azure key,
        /// region, endpoint and language names, so their checks, which apply only while this is on,
        /// are re-read.
        /// </summary>
        public static bool TranscribeAzureEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeCalls;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.TranscribeCalls = value;
                NotifyStaticPropertyChanged("TranscribeAzureEnabled");
                NotifyStaticPropertyChanged("TranscribeAzureSubKey");
                NotifyStaticPropertyChanged("TranscribeAzureRegion");
                NotifyStaticPropertyChanged("TranscribeAzureEndpoint");
                NotifyStaticPropertyChanged("TranscribeAzureLanguage");
                NotifyStaticPropertyChanged("TranscribeCalls");
            }

        }
        public static int TranscribeMinLengthMS
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeMinLengthMS;
            }
            set
            {
                if ((value < 0) || (value > 30000))
                {
                    throw new System.ApplicationException("A valid Transcribe Min Length must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.TranscribeMinLengthMS = value;
                NotifyStaticPropertyChanged("TranscribeMinLengthMS");
            }
        }

        public static string TranscribeAzureSubKey
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeAzureSubKey;
            }
            set
            {
                // Length must be 1 to 256 only while Azure transcription is on; when it is off,
                // any string is stored.
                if (((value.Length < 1) || (value.Length > 256)) && TranscribeAzureEnabled)
                {
                    throw new System.ApplicationException("A valid Azure subscription key must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.TranscribeAzureSubKey = value;
                NotifyStaticPropertyChanged("TranscribeAzureSubKey");
            }
        }
        public static string TranscribeAzureRegion
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeAzureRegion;
            }
            set
            {
                // Region text must be 1 to 50 characters while Azure transcription is on, such as
                // "eastus" from AzureRegions.
                if (((value.Length < 1) || (value.Length > 50)) && TranscribeAzureEnabled)
                {
                    throw new System.ApplicationException("A valid Azure region must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.TranscribeAzureRegion = value;
                NotifyStaticPropertyChanged("TranscribeAzureRegion");
            }
        }
        public static string TranscribeAzureEndpoint
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeAzureEndpoint;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.TranscribeAzureEndpoint = value;
                NotifyStaticPropertyChanged("TranscribeAzureEndpoint");
            }
        }

        public static string TranscribeAzureLanguage
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeAzureLanguage;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.TranscribeAzureLanguage = value;
                NotifyStaticPropertyChanged("TranscribeAzureLanguage");
            }
        }

        public static string TranscribeOpenAISubKey
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAISubKey;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAISubKey = value;
                NotifyStaticPropertyChanged("TranscribeOpenAISubKey");
            }
        }

        public static string TranscribeOpenAILanguage
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAILanguage;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAILanguage = value;
                NotifyStaticPropertyChanged("TranscribeOpenAILanguage");
            }
        }

        public static string TranscribeOpenAIServer
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAIServer;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAIServer = value;
                NotifyStaticPropertyChanged("TranscribeOpenAIServer");
            }
        }
        public static string TranscribeOpenAIModel
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAIModel;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAIModel = value;
                NotifyStaticPropertyChanged("TranscribeOpenAIModel");
            }
        }

        public static bool TranscribeOpenAIVADFilter
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAIVADFilter;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAIVADFilter = value;
                NotifyStaticPropertyChanged("TranscribeOpenAIVADFilter");
            }
        }

        public static decimal TranscribeOpenAITemperature
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAITemperature;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAITemperature = value;
                NotifyStaticPropertyChanged("TranscribeOpenAITemperature");
            }
        }
        
        public static bool TranscribeOpenAIEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAIEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAIEnabled = value;
                NotifyStaticPropertyChanged("TranscribeOpenAIEnabled");
                NotifyStaticPropertyChanged("TranscribeCalls");
            }

        }

        // Enables use of a transcription prompt for improved accuracy
        public static bool TranscribeOpenAIPrompt
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAIPrompt;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.TranscribeOpenAIPrompt = value;
                NotifyStaticPropertyChanged("TranscribeOpenAIPrompt");
            }
        }
        #endregion

        #region ServerID Tag Configuration
        public static string ContactInfo
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.ContactInfo;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.ContactInfo = value;
                NotifyStaticPropertyChanged("ContactInfo");
            }
        }
        // ServerID identifies this instance; the default "TR" resolves to the computer and domain name
        public static string ServerID
        {
            get
            {
                string _Serverid = Trunking_Recorder.Properties.Settings.Default.ServerID;
                if (_Serverid == "TR")
                {
                    // use computername & domain name
                    string HostName = "";
                    string DomainName = "";
                    // Used as it is when the lookup throws or returns an empty host; otherwise
                    // host "pc1" with domain "example.lan" yields "pc1.example.lan".
                    string HostDomain = "Trunking Recorder";
                    try
                    {
                        System.Net.NetworkInformation.IPGlobalProperties computerProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                        HostName = computerProperties.HostName;
                        DomainName = computerProperties.DomainName;
                    }
                    catch (Exception ex)
                    {
                    }

                    if (HostName != null)
                    {
                        if (HostName.Length > 0)
                        {
                            HostDomain = HostName;
                        }
                    }
                    if (DomainName != null)
                    {
                        if (DomainName.Length > 0)
                        {
                            HostDomain = String.Format("{0}.{1}", HostDomain, DomainName);
                        }
                    }

                    return HostDomain;
                }
                else
                    return Trunking_Recorder.Properties.Settings.Default.ServerID;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.ServerID = value;
                NotifyStaticPropertyChanged("ServerID");
            }
        }
        #endregion

        #region Call POST Receiving configuration

        public static int APIDuplicateCheckOffsetMS
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.APIDuplicateCheckOffsetMS;
            }
            set
            {
                // 100 to 30000 ms is enforced only while uploads are accepted and duplicate
                // checking is on; otherwise any value is stored. The length offset below follows
                // the same rule.
                if (((value < 100) || (value > 30000)) && APIAcceptCallUploads && APIDuplicateCheckEnabled)
                {
                    throw new System.ApplicationException("A valid API Call Upload Start Time Offset must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.APIDuplicateCheckOffsetMS = value;
                NotifyStaticPropertyChanged("APIDuplicateCheckOffsetMS");
            }
        }

        public static int APIDuplicateCheckDurationOffsetMS
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.APIDuplicateCheckDurationOffsetMS;
            }
            set
            {
                if (((value < 100) || (value > 30000)) && APIAcceptCallUploads && APIDuplicateCheckEnabled)
                {
                    throw new System.ApplicationException("A valid API Call Upload Length Offset must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.APIDuplicateCheckDurationOffsetMS = value;
                NotifyStaticPropertyChanged("APIDuplicateCheckDurationOffsetMS");
            }
        }

        public static bool APIDuplicateCheckIgnoreSiteID
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.APIDuplicateCheckIgnoreSiteID;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.APIDuplicateCheckIgnoreSiteID = value;
                NotifyStaticPropertyChanged("APIDuplicateCheckIgnoreSiteID");
            }
        }


        public static bool APIAcceptCallUploads
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.APIAcceptCallUploads;
            }
            // Stores the flag first, then makes sure the auth key is at least 10 characters: a
            // shorter key, whether the flag is being turned on or off, is replaced by a
            // 15-character generated password with at least one non-alphanumeric character.
            // Assigning it through APICallUploadAuthKey passes that setter's 10 to 128 check and
            // raises its notification.
            set
            {
                Trunking_Recorder.Properties.Settings.Default.APIAcceptCallUploads = value;
                NotifyStaticPropertyChanged("APIAcceptCallUploads");

                // Generates a random password for API access if empty
                if (APICallUploadAuthKey.Length < 10)
                {
                    string randompassword = System.Web.Security.Membership.GeneratePassword(15, 1);
                    APICallUploadAuthKey = randompassword;
                }
            }
        }
        public static bool APIDuplicateCheckEnabled
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.APIDuplicateCheckEnabled;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.APIDuplicateCheckEnabled = value;
                NotifyStaticPropertyChanged("APIDuplicateCheckEnabled");
            }
        }
        public static bool APICallUploadIgnoreLabelUpdates
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.APICallUploadIgnoreLabelUpdates;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.APICallUploadIgnoreLabelUpdates = value;
                NotifyStaticPropertyChanged("APICallUploadIgnoreLabelUpdates");
            }
        }
        public static string APICallUploadAuthKey
        { 
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.APICallUploadAuthKey;
            }
            set
            {
                // A length of 10 to 128 is required only while uploads are accepted.
                if (((value.Length < 10) || (value.Length > 128)) && APIAcceptCallUploads)
                {
                    throw new System.ApplicationException("A valid API Call Upload Auth key must be specified");
                }

                Trunking_Recorder.Properties.Settings.Default.APICallUploadAuthKey = value;
                NotifyStaticPropertyChanged("APICallUploadAuthKey");
            }
        }

        public static string AdditionalMediaServers
        {
            get
            {
                return Trunking_Recorder.Properties.Settings.Default.AdditionalMediaServers;
            }
            set
            {
                Trunking_Recorder.Properties.Settings.Default.AdditionalMediaServers = value;
                NotifyStaticPropertyChanged("AdditionalMediaServers");
            }
        }

        #endregion

        #endregion // of Setings

        #endregion

        /// <summary>
        /// Combine the messages of this exception and all its inner exceptions.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string GetAllMessages(this Exception ex)
        {
            // Walks the InnerException chain from the outer exception inward, skipping null or
            // empty messages, and joins the rest with single spaces: "Save failed" wrapping "Disk
            // full" gives "Save failed Disk full". A null argument throws ArgumentNullException.
            if (ex == null) throw new ArgumentNullException("ex");
            var sb = new System.Text.StringBuilder();
            for (; ex != null; ex = ex.InnerException)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                {
                    if (sb.Length > 0) sb.Append(" ");
                    sb.Append(ex.Message);
                }
            }

            return sb.ToString();
        }

        #region Settings update
        /// <summary>
        /// Runs the stream-settings migration, which needs the database, then pads the HTTP column
        /// array; the static constructor does not call it.
        /// </summary>
        public static void SettingsUpdate()
        {
            MigrateCallStreamSettings();
            UpdateHTTPDefaultColumns();
        }

        /// <summary>
        /// Migrates settings from the old per-version user.config into the portable settings file.
        /// </summary>
        public static void MigrateDefaultSettings()
        {

            // Name of the older folder, looked for directly inside SettingsDirectory.
            const string oldSettingsFolder = "Trunking_Recorder.exe_Url_mshbwaicnmlaalpuq3rzimxa42muykzg";
            string newSettingsFolder = Settings.SettingsDirectory;
            string newSettingsPath = Path.Combine(newSettingsFolder, "settings.config");
            string oldSettingsPath = Path.Combine(newSettingsFolder, oldSettingsFolder);

            log.DebugFormat("Starting settings migration check");

            // Migration happens only while settings.config is absent; once the provider has saved
            // that file, later starts skip all of this.
            if (!File.Exists(newSettingsPath)) // new settings file does not exit, attempt to migrate
            {
                log.DebugFormat("New 'settings.config' file '{0}' does not exist", newSettingsPath);
                if (System.IO.Directory.Exists(oldSettingsPath)) // old settings directory exits, attempt to migrate
                {
                    log.DebugFormat("Old settings directory exists '{0}'", oldSettingsPath);
                    var directoryNames = new List<string>();
                    var dinfo = new DirectoryInfo(oldSettingsPath);
                    // Collects the names of every subdirectory at any depth; each name is later
                    // parsed as a System.Version.
                    foreach (DirectoryInfo d in dinfo.GetDirectories("*", SearchOption.AllDirectories))
                    {
                        directoryNames.Add(d.Name);
                    }


                    IEnumerable<System.Version> versions = from directory in directoryNames
                                                           let version = new System.Version(directory)
                                                           select version;


                    // This is your latest version
                    if (directoryNames.Count > 0)
                    {
                        System.Version maxVersion = versions.Max();



                        // Reads user.config from the highest-version folder only; other version
                        // folders are not read.
                        string oldSettingsPathFile = Path.Combine(oldSettingsPath, maxVersion.ToString(), "user.config");
                        if (File.Exists(oldSettingsPathFile))
                        {
                            log.InfoFormat("Migrating Trunking Recorder settings to new format, loaded settings from: '{0}'", oldSettingsPathFile);

                            try
                            {
                                var settingsDoc = System.Xml.Linq.XDocument.Load(oldSettingsPathFile);
                                // Maps each setting element's name attribute to the text of its
                                // value element; for a name that appears twice, the first value
                                // wins.
                                var dict = settingsDoc.Descendants("setting")
                                  .Select(x => new { name = (string)x.Attribute("name"), value = (string)x.Element("value") })
                                  .GroupBy(x => x.name, y => y.value)
                                  .ToDictionary(x => x.Key, y => y.FirstOrDefault());

                                foreach (var setting in dict)
                                {
                                    // An old setting the new settings class lacks would throw and stop the migration of the rest
                                    if (Trunking_Recorder.Properties.Settings.Default.Properties[setting.Key] == null) { continue; }

                                    // if the setting actually exists in the new configuration, create it
                                    if (Trunking_Recorder.Properties.Settings.Default.Properties[setting.Key].PropertyType == typeof(int))
                                    {
                                        int value = 0;
                                        if (int.TryParse(setting.Value, out value))
                                        {
                                            Trunking_Recorder.Properties.Settings.Default[setting.Key] = Convert.ToInt32(setting.Value);
                                        }
                                    }
                                    else if (Trunking_Recorder.Properties.Settings.Default.Properties[setting.Key].PropertyType == typeof(bool))
                                    {
                                        // Only the exact text "True" gives true; "true" or any
                                        // other text stores false.
                                        if (setting.Value == "True")
                                        {
                                            Trunking_Recorder.Properties.Settings.Default[setting.Key] = true;
                                        }
                                        else
                                        {
                                            Trunking_Recorder.Properties.Settings.Default[setting.Key] = false;
                                        }
                                    }
                                    else if (Trunking_Recorder.Properties.Settings.Default.Properties[setting.Key].PropertyType == typeof(double))
                                    {
                                        double value = 0;
                                        if (double.TryParse(setting.Value, out value))
                                        {
                                            Trunking_Recorder.Properties.Settings.Default[setting.Key] = Convert.ToDouble(setting.Value);
                                        }
                                    }
                                    else if (Trunking_Recorder.Properties.Settings.Default.Properties[setting.Key].PropertyType == typeof(int[]))
                                    {
                                        // Each character of the stored text becomes one element: a
                                        // digit gives its value and any other character leaves 0,
                                        // so "0300" yields {0, 3, 0, 0}.
                                        int[] tempint = new int[setting.Value.Length];
                                        for (int ip = 0; ip < setting.Value.Length; ip++)
                                        {
                                            int value = 0;
                                            if (int.TryParse(setting.Value[ip].ToString(), out value))
                                            {
                                                tempint[ip] = Convert.ToInt32(setting.Value[ip].ToString());
                                            }
                                        }
                                        Trunking_Recorder.Properties.Settings.Default[setting.Key] = tempint;
                                    }
                                    else if (Trunking_Recorder.Properties.Settings.Default.Properties[setting.Key].PropertyType == typeof(string))
                                    {
                                        Trunking_Recorder.Properties.Settings.Default[setting.Key] = setting.Value.ToString();
                                    }
                                    else
                                    {
                                        log.ErrorFormat("Unknown setting type, Setting: '{0}' Value: '{1}', Type: '{2}'", setting.Key, setting.Value, Trunking_Recorder.Properties.Settings.Default.Properties[setting.Key].PropertyType.FullName);
                                    }
                                }

                                // One save after the loop writes every migrated value to
                                // settings.config, which also makes the next start skip the
                                // migration.
                                Trunking_Recorder.Properties.Settings.Default.Save();

                                log.InfoFormat("Finished migrating Trunking Recorder settings to new format");
                            }
                            catch (Exception ex)
                            {
                                // Errors during the read and copy are logged and not rethrown, so
                                // startup continues with whatever values were already set.
                                log.Error(String.Format("Error migrating Trunking Recorder settings to new format Error: {0}", ex.Message));
                            }
                        }
                        else
                        {
                            log.DebugFormat("Old settings versions file not found, skipping upgrade '{0}'", oldSettingsPathFile);
                        }
                    }
                    else
                    {
                        log.DebugFormat("Old settings versions directories not found, skipping upgrade '{0}'", oldSettingsPath);
                    }
                }
                else
                {
                    log.DebugFormat("Old settings directory does not exists, skipping upgrade '{0}'", oldSettingsPath);
                }
            }
            else
            {
                log.DebugFormat("New 'settings.config' file '{0}' exist, skipping upgrade", newSettingsPath);
            }

        }

        /// <summary>
        /// Moves the old two-stream settings into two database stream records with IDs 1 and 2,
        /// then clears the old fields and saves, so the next run finds nothing to move. It runs
        /// when an old output device name is set, such as stream 1 "Speakers" with stream 2 "".
        /// </summary>
        public static void MigrateCallStreamSettings()
        {
            if ((Trunking_Recorder.Properties.Settings.Default.StreamingOutputDeviceName != null) || (Trunking_Recorder.Properties.Settings.Default.Streaming2OutputDeviceName != null))
            {
                if ((Trunking_Recorder.Properties.Settings.Default.StreamingOutputDeviceName != "") || (Trunking_Recorder.Properties.Settings.Default.Streaming2OutputDeviceName != ""))
                {

                    List<CallStreamSetting> _StreamSettings = new List<CallStreamSetting>();
                    CallStreamSetting _StreamSetting1 = new CallStreamSetting();
                    _StreamSetting1.Enabled = Trunking_Recorder.Properties.Settings.Default.StreamingEnabled;
                    _StreamSetting1.CallDelayMin = Trunking_Recorder.Properties.Settings.Default.Streaming1CallDelayMin;
                    _StreamSetting1.ID = 1;
                    _StreamSetting1.Description = "Stream 1";
                    // An empty metadata file name becomes StreamNMetaData.txt in
                    // AudioOutputFolder, Stream1MetaData.txt for the first stream.
                    if (Trunking_Recorder.Properties.Settings.Default.Streaming1MetaDataFile == "")
                    { // no file selected, use a default
                        _StreamSetting1.MetaDataFile = System.IO.Path.Combine(AudioOutputFolder, String.Format("Stream{0}MetaData.txt", 1));
                    }
                    else
                    {
                        _StreamSetting1.MetaDataFile = FileProcessing.FilterFolderPath(Trunking_Recorder.Properties.Settings.Default.Streaming1MetaDataFile);
                    }
                    _StreamSetting1.OutputDeviceName = Trunking_Recorder.Properties.Settings.Default.StreamingOutputDeviceName;
                    _StreamSetting1.TalkgroupMode = Trunking_Recorder.Properties.Settings.Default.StreamingTalkgroupMode;
                    _StreamSetting1.StreamingGroups = Trunking_Recorder.Database.Manager.SelectCallStreamsGroups(1);
                    // Format choice 2 selects the second pair of stored call and idle formats; any
                    // other value selects the first pair.
                    if (Trunking_Recorder.Properties.Settings.Default.Streaming1MetaDataFormat == 2)
                    {   // '%pos' , '%target, %tgid','%targetID','%targetlabel, %tgname','%targettag, %tag','%systemid' & '%systemtype'
                        _StreamSetting1.MetaDataFormatCall = Trunking_Recorder.Properties.Settings.Default.MetadataCallDisplayFormat2;
                        _StreamSetting1.MetaDataFormatIdle = Trunking_Recorder.Properties.Settings.Default.MetadataIdleDisplayFormat2;
                    }
                    else
                    {
                        _StreamSetting1.MetaDataFormatCall = Trunking_Recorder.Properties.Settings.Default.MetadataCallDisplayFormat;
                        _StreamSetting1.MetaDataFormatIdle = Trunking_Recorder.Properties.Settings.Default.MetadataIdleDisplayFormat;
                    }
                    _StreamSettings.Add(_StreamSetting1);

                    CallStreamSetting _StreamSetting2 = new CallStreamSetting();
                    _StreamSetting2.Enabled = Trunking_Recorder.Properties.Settings.Default.Streaming2Enabled;
                    _StreamSetting2.CallDelayMin = Trunking_Recorder.Properties.Settings.Default.Streaming2CallDelayMin;
                    _StreamSetting2.ID = 2;
                    _StreamSetting2.Description = "Stream 2";
                    if (Trunking_Recorder.Properties.Settings.Default.Streaming2MetaDataFile == "")
                    { // no file selected, use a default
                        _StreamSetting2.MetaDataFile = System.IO.Path.Combine(AudioOutputFolder, String.Format("Stream{0}MetaData.txt", 2));
                    }
                    else
                    {
                        _StreamSetting2.MetaDataFile = FileProcessing.FilterFolderPath(Trunking_Recorder.Properties.Settings.Default.Streaming2MetaDataFile);
                    }
                    _StreamSetting2.OutputDeviceName = Trunking_Recorder.Properties.Settings.Default.Streaming2OutputDeviceName;
                    _StreamSetting2.TalkgroupMode = Trunking_Recorder.Properties.Settings.Default.Streaming2TalkgroupMode;
                    _StreamSetting2.StreamingGroups = Trunking_Recorder.Database.Manager.SelectCallStreamsGroups(2);
                    if (Trunking_Recorder.Properties.Settings.Default.Streaming2MetaDataFormat == 2)
                    {   // '%pos' , '%target, %tgid','%targetID','%targetlabel, %tgname','%targettag, %tag','%systemid' & '%systemtype'
                        _StreamSetting2.MetaDataFormatCall = Trunking_Recorder.Properties.Settings.Default.MetadataCallDisplayFormat2;
                        _StreamSetting2.MetaDataFormatIdle = Trunking_Recorder.Properties.Settings.Default.MetadataIdleDisplayFormat2;
                    }
                    else
                    {
                        _StreamSetting2.MetaDataFormatCall = Trunking_Recorder.Properties.Settings.Default.MetadataCallDisplayFormat;
                        _StreamSetting2.MetaDataFormatIdle = Trunking_Recorder.Properties.Settings.Default.MetadataIdleDisplayFormat;
                    }
                    _StreamSettings.Add(_StreamSetting2);

                    try
                    {
                        SaveCallStreamingSettings(_StreamSettings);
                    }
                    catch(Exception ex)
                    {
                        // Rethrown as a plain Exception carrying only the message; the old fields
                        // are then left as they are, so the migration is tried again on the next
                        // run.
                        throw new Exception(ex.Message);
                    }

                    // set back to nothing to stop migrating next load
                    Trunking_Recorder.Properties.Settings.Default.StreamingEnabled = false;
                    Trunking_Recorder.Properties.Settings.Default.Streaming1CallDelayMin = 0;
                    Trunking_Recorder.Properties.Settings.Default.Streaming1MetaDataFile = null;
                    Trunking_Recorder.Properties.Settings.Default.StreamingOutputDeviceName = null;
                    Trunking_Recorder.Properties.Settings.Default.StreamingTalkgroupMode = 0;
                    Trunking_Recorder.Properties.Settings.Default.Streaming2Enabled = false;
                    Trunking_Recorder.Properties.Settings.Default.Streaming2CallDelayMin = 0;
                    Trunking_Recorder.Properties.Settings.Default.Streaming2MetaDataFile = null;
                    Trunking_Recorder.Properties.Settings.Default.Streaming2OutputDeviceName = null;
                    Trunking_Recorder.Properties.Settings.Default.Streaming2TalkgroupMode = 0;
                    Trunking_Recorder.Properties.Settings.Default.MetadataCallDisplayFormat2 = null;
                    Trunking_Recorder.Properties.Settings.Default.MetadataIdleDisplayFormat2 = null;
                    Trunking_Recorder.Properties.Settings.Default.MetadataCallDisplayFormat = null;
                    Trunking_Recorder.Properties.Settings.Default.MetadataIdleDisplayFormat = null;
                    // Save also writes the phrase list before persisting every setting.
                    Save();
                }
            }
        }

        /// <summary>
        /// Grows an older HTTPDefaultColumns array toward HTTPColumns entries, filling each new
        /// slot with 6 (never shown) and saving after each step: a 16-entry array becomes 17, then
        /// 20, then 21, with three saves, and a 21-entry array is left alone.
        /// </summary>
        public static void UpdateHTTPDefaultColumns()
        {
            if (Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns.Length == 16)
            {
                int[] columns = Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns;
                // Array.Resize copies into a new array, so the setting must be assigned the new
                // reference before saving.
                Array.Resize(ref columns, columns.Length + 1);
                columns[columns.Length - 1] = 6;  // Never Show for 'Filename' 

                Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns = columns;
                Trunking_Recorder.Properties.Settings.Default.Save();
            }

            if (Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns.Length < 20)
            {
                int[] columns = Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns;
                Array.Resize(ref columns, columns.Length + 3);
                columns[columns.Length - 3] = 6;  // Never Show for 'Site Desc' 
                columns[columns.Length - 2] = 6;  // Never Show for 'Frequency'
                columns[columns.Length - 1] = 6;  // Never Show for 'Target Tag'
                Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns = columns;
                Trunking_Recorder.Properties.Settings.Default.Save();
            }

            if (Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns.Length < HTTPColumns)
            {
                int[] columns = Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns;
                Array.Resize(ref columns, columns.Length + 1);
                columns[columns.Length - 1] = 6;  // Never Show for 'Source Tag'

                Trunking_Recorder.Properties.Settings.Default.HTTPDefaultColumns = columns;
                Trunking_Recorder.Properties.Settings.Default.Save();
            }
        }
        #endregion
    }
}
