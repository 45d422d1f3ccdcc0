/*
 * Backs the settings window, which binds to itself. The audio format choices read and write
 * Properties.Settings.Default; the other values go through Settings. Voice receivers are read from
 * their own XML file when the window is built and written back by SaveSettings. Favourite groups
 * are copied from the database when the window loads. Save_Click writes the settings and the
 * stream, upload, transcribe and purge lists, sets the purge and certificate timers from their
 * settings, stores the favourite groups and re-applies logging. Deleting a stream, upload or
 * favourite group with a nonzero ID takes effect outside the window at once, before any Save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace Trunking_Recorder
{
    /// <summary>
    /// The configuration window.
    /// </summary>
    public partial class Configure : Window
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // The voice receivers are kept apart from the settings file, in the settings folder
        private static readonly string VoiceRecordingDevicesFile = Path.Combine(Settings.SettingsDirectory, "VoiceRecordingDevices.xml");

        /// <summary>
        /// Set by the window that opens this one. It may stay null, and then Save skips re-applying
        /// logging.
        /// </summary>
        public MainWindow ConfMainWindow { get; set; }

        /// <summary>
        /// Edited through the window's bindings and written whole to the receivers file.
        /// GetVoiceRecordingDevices refills it from that file.
        /// </summary>
        public ObservableCollection<RecordingDevice> VoiceRecordingDevices { get; set; } = new ObservableCollection<RecordingDevice>();

        /// <summary>
        /// Working copies built in Window_Loaded; they reach the database only through Save_Click.
        /// </summary>
        public ObservableCollection<Favorites.Group> FavGroups { get; set; } = new ObservableCollection<Favorites.Group>();

        // The recording formats offered; Broadcastify uploads force 22050 Hz, mono, 16 bit (MainWindow)
        public ObservableCollection<ConfigureRate> AudioSampleRates { get; } = new ObservableCollection<ConfigureRate>
        {
            new ConfigureRate { Rate = 8000, Text = "8000 Hz" },
            new ConfigureRate { Rate = 11025, Text = "11025 Hz" },
            new ConfigureRate { Rate = 16000, Text = "16000 Hz" },
            new ConfigureRate { Rate = 22050, Text = "22050 Hz" },
            new ConfigureRate { Rate = 44100, Text = "44100 Hz" },
            new ConfigureRate { Rate = 48000, Text = "48000 Hz" }
        };

        /// <summary>
        /// Here Rate carries the channel count, 1 or 2, because ConfigureRate is shared by every
        /// choice list.
        /// </summary>
        public ObservableCollection<ConfigureRate> AudioChannels { get; } = new ObservableCollection<ConfigureRate>
        {
            new ConfigureRate { Rate = 1, Text = "Mono" },
            new ConfigureRate { Rate = 2, Text = "Stereo" }
        };

        /// <summary>
        /// Here Rate carries the bits per sample.
        /// </summary>
        public ObservableCollection<ConfigureRate> AudioBitRates { get; } = new ObservableCollection<ConfigureRate>
        {
            new ConfigureRate { Rate = 8, Text = "8 bit" },
            new ConfigureRate { Rate = 16, Text = "16 bit" }
        };

        /// <summary>
        /// The receivers are loaded from their file first. DataContext is then set to the window
        /// itself so the XAML binds to the properties below.
        /// </summary>
        public Configure()
        {
            InitializeComponent();

            GetVoiceRecordingDevices();

            DataContext = this;
        }

        /// <summary>
        /// Reads and writes Properties.Settings.Default directly, so a change is held in memory as
        /// soon as the binding updates it.
        /// </summary>
        public string MetaDataPath
        {
            get { return Properties.Settings.Default.MetaDataPath; }
            set { Properties.Settings.Default.MetaDataPath = value; }
        }

        public bool AutoRecordEnabled
        {
            get { return Properties.Settings.Default.AutoRecordEnabled; }
            set { Properties.Settings.Default.AutoRecordEnabled = value; }
        }

        /// <summary>
        /// The getter returns null when the stored rate is not in the list; a stored 32000, for
        /// example, selects nothing. The setter ignores null, so a cleared selection keeps the
        /// stored value. The two properties below follow the same rule.
        /// </summary>
        public ConfigureRate SelectedAudioSampleRate
        {
            get { return AudioSampleRates.FirstOrDefault(x => x.Rate == Properties.Settings.Default.SelectedAudioSampleRate); }
            set { if (value != null) { Properties.Settings.Default.SelectedAudioSampleRate = value.Rate; } }
        }

        public ConfigureRate SelectedAudioChannels
        {
            get { return AudioChannels.FirstOrDefault(x => x.Rate == Properties.Settings.Default.SelectedAudioChannels); }
            set { if (value != null) { Properties.Settings.Default.SelectedAudioChannels = value.Rate; } }
        }

        public ConfigureRate SelectedAudioBitRate
        {
            get { return AudioBitRates.FirstOrDefault(x => x.Rate == Properties.Settings.Default.SelectedAudioBitRate); }
            set { if (value != null) { Properties.Settings.Default.SelectedAudioBitRate = value.Rate; } }
        }

        /// <summary>
        /// Has no setter, so a binding to it can only show the value.
        /// </summary>
        public ConfigureRate SelectedAudioFormat { get { return Settings.SelectedAudioFormat; } }

        public string AudioOutputFolder { get { return Settings.AudioOutputFolder; } }

        /// <summary>
        /// Clears the list first, so a second call reloads the file rather than appending to it.
        /// The whole list is deserialized before anything is added. A missing file therefore leaves
        /// the list empty, and an unreadable one does too, with an error logged.
        /// </summary>
        public void GetVoiceRecordingDevices()
        {
            VoiceRecordingDevices.Clear();
            if (File.Exists(VoiceRecordingDevicesFile))
            {
                try
                {
                    using (StreamReader reader = new StreamReader(VoiceRecordingDevicesFile))
                    {
                        foreach (RecordingDevice Device in (List<RecordingDevice>)new XmlSerializer(typeof(List<RecordingDevice>)).Deserialize(reader))
                        {
                            VoiceRecordingDevices.Add(Device);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error loading voice receivers from '{0}'. Error: {1}", VoiceRecordingDevicesFile, ex.Message);
                }
            }
        }

        /// <summary>
        /// The folder is created first because StreamWriter does not create missing folders, and
        /// false overwrites the old file. Settings.Save runs even when writing the receivers fails.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(Settings.SettingsDirectory);
                using (StreamWriter writer = new StreamWriter(VoiceRecordingDevicesFile, false))
                {
                    new XmlSerializer(typeof(List<RecordingDevice>)).Serialize(writer, VoiceRecordingDevices.ToList());
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error saving voice receivers to '{0}'. Error: {1}", VoiceRecordingDevicesFile, ex.Message);
            }

            Settings.Save();
        }

        /// <summary>
        /// Returns the FileVersion of Remote.dll in the given folder. It returns an empty string
        /// when the file is missing or carries no version.
        /// </summary>
        public string GetRemoteDLLVersion(string folder)
        {
            string RemoteDll = Path.Combine(folder, "Remote.dll");
            if (File.Exists(RemoteDll))
            {
                return FileVersionInfo.GetVersionInfo(RemoteDll).FileVersion ?? "";
            }
            return "";
        }

        // Warns when the Azure Speech SDK cannot load, e.g. the Visual C++ runtime is missing
        public static bool CheckTranscribeAzureInstalled()
        {
            if (!Transcribe.TestAzure())
            {
                MessageBox.Show("Azure Call Speech-to-text transcribe cannot run.\n\nPlease install the Microsoft Visual C++ 2019 Redistributable 64-bit.", "Call Speech-to-text Transcribe", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The false result after the warning lets callers stop; TestAzure_Click shows its
                // success message only on true.
                return false;
            }
            return true;
        }

        // MP3 recording needs the LAME MP3 encoder library
        public static bool CheckLameIsInstalled()
        {
            if (!Lame.IsInstalled)
            {
                MessageBox.Show(string.Format("LAME MP3 Encoder '{0}' was not found, MP3 audio recording cannot start.\n\nPlease install it or choose the WAV audio format.", Lame.libname), "MP3 Audio Recording", MessageBoxButton.OK, MessageBoxImage.Error);
                // The message names Lame.libname, the library file that was looked for.
                return false;
            }
            return true;
        }

        // The favourite groups come from the database, which is connected by the time the window is shown
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Copies with every known talkgroup, so members can be ticked without touching the cache the web page reads
            foreach (Favorites.Group FavGroup in Favorites.FavoriteGroups())
            {
                FavGroups.Add(new Favorites.Group { ID = FavGroup.ID, Label = FavGroup.Label, GroupMembers = Configure_CallNotifications.AllMembers(FavGroup.GroupMembers) });
            }
        }

        /// <summary>
        /// A failure saving the lists or the favourite groups shows a message but does not skip the
        /// steps after it.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
            // Each list is saved even when one before it fails; the log names the one that failed
            bool ListsSaved = Settings.SaveCallStreamingSettings();
            ListsSaved &= Settings.SaveCallUploadingSettings();
            ListsSaved &= Settings.SaveCallTranscribeSettings();
            ListsSaved &= Settings.SaveCallPurgeSettings();
            if (!ListsSaved)
            {
                MessageBox.Show(this, "Unable to save the call streaming, upload, transcribe or purge settings.", "Settings", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // The purge and certificate timers follow their settings at once, as Startup sets them
            if (Settings.RecordingPurgeEnabled)
            {
                RecordingPurge.ResetTimer();
                RecordingPurge.StartTimer();
            }
            else
            {
                RecordingPurge.StopTimer();
            }
            if (Settings.HTTPSecureCertAuto)
            {
                // ResetTimer sets the first interval to 10 minutes. After a save, the certificate
                // is therefore checked 10 minutes later and then once a day.
                CertificateRenewal.ResetTimer();
                CertificateRenewal.StartTimer();
            }
            else
            {
                CertificateRenewal.StopTimer();
            }
            // The whole edited set is handed over. A false result only shows a message, and the
            // edits stay in the window.
            if (!Favorites.UpdateFavortieGroups(FavGroups.ToList()))
            {
                MessageBox.Show(this, "Unable to save the favorite groups.", "Favorites", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Re-applied after the save so logging follows the saved settings.
            ConfMainWindow?.SetupLogging();
            log.Info("Settings saved");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CustomAudioFilename_Click(object sender, RoutedEventArgs e)
        {
            new Configure_CustomAudioFilename { Owner = this }.ShowDialog();
        }

        // The password boxes cannot bind a SecureString, so each hands its value to Settings
        private void Password_Changed(object sender, RoutedEventArgs e)
        {
            // The cast expects a PasswordBox sender, and the box's Name picks the setting. A name
            // not listed changes nothing but still clears the tooltip.
            PasswordBox Box = (PasswordBox)sender;
            try
            {
                switch (Box.Name)
                {
                    case "SQLPasswordBox": Settings.SQLPassword = Box.SecurePassword; break;
                    case "SMTPAuthPasswordBox": Settings.SMTPAuthPassword = Box.SecurePassword; break;
                    case "HTTPSecureCertPFXPassBox": Settings.HTTPSecureCertPFXPass = Box.SecurePassword; break;
                    case "HTTPServerPasswordBox": Settings.HTTPServerPassword = Box.SecurePassword; break;
                    case "HTTPServerAdminPasswordBox": Settings.HTTPServerAdminPassword = Box.SecurePassword; break;
                }
                Box.ToolTip = null;
            }
            catch (ApplicationException ex)
            {
                // A setter that rejects the value throws ApplicationException. Its message stays
                // on the box as a tooltip until a later value is accepted.
                Box.ToolTip = ex.Message;
            }
        }

        /// <summary>
        /// Because this is an async void event handler, every exception must be caught here; one
        /// that escaped would reach the dispatcher.
        /// </summary>
        private async void SendTestEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A false result and a thrown exception get different messages. False asks the
                // user to check the server and addresses, and an exception shows its own message.
                if (await new EmailNotification().SendTestEmail())
                {
                    MessageBox.Show(this, string.Format("Test e-mail sent to '{0}'.", Settings.SMTPAdminEmailAddress), "Test e-mail", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(this, "The test e-mail was not sent. Please check the SMTP server, from and admin addresses.", "Test e-mail", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error sending test e-mail: {0}", ex.Message);
                MessageBox.Show(this, string.Format("Unable to send the test e-mail.\n\nError: {0}", ex.Message), "Test e-mail", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TestAzure_Click(object sender, RoutedEventArgs e)
        {
            if (CheckTranscribeAzureInstalled())
            {
                MessageBox.Show(this, "Azure Call Speech-to-text transcribe can run.", "Call Speech-to-text Transcribe", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void AddCallStream_Click(object sender, RoutedEventArgs e)
        {
            Settings.AddCallStream();
        }

        // Deleting stops every stream and upload worker; start them again while recording
        private void DeleteCallStream_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no stream is selected.
            if (CallStreamsList.SelectedItem is Settings.CallStreamSetting Stream)
            {
                Settings.CallStreamsSettings.Remove(Stream);
                // The entry leaves the list now, while the list itself is saved by Save_Click.
                // Only an entry with a nonzero ID is also passed to CallStreams.DeleteCallStreams.
                if (Stream.ID != 0)
                {
                    try
                    {
                        CallStreams.DeleteCallStreams(new List<Settings.CallStreamSetting> { Stream });
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is logged, and the restart below is still tried.
                        log.ErrorFormat("Error deleting call stream '{0}'. Error: {1}", Stream.Description, ex.Message);
                    }
                    if (CallStreams.AppWindow != null && CallStreams.AppWindow.IsRecordingImporting)
                    {
                        CallStreams.Start();
                    }
                }
            }
        }

        private void AddCallUpload_Click(object sender, RoutedEventArgs e)
        {
            Settings.AddCallUpload();
        }

        private void DeleteCallUpload_Click(object sender, RoutedEventArgs e)
        {
            if (CallUploadsList.SelectedItem is Settings.CallUploadSetting Upload)
            {
                // Same steps as for streams: the entry leaves the list now. A nonzero ID is also
                // deleted through CallStreams, and the workers are restarted while recording or
                // importing.
                Settings.CallUploadsSettings.Remove(Upload);
                if (Upload.ID != 0)
                {
                    try
                    {
                        CallStreams.DeleteCallUploads(new List<Settings.CallUploadSetting> { Upload });
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Error deleting call upload '{0}'. Error: {1}", Upload.Description, ex.Message);
                    }
                    if (CallStreams.AppWindow != null && CallStreams.AppWindow.IsRecordingImporting)
                    {
                        CallStreams.Start();
                    }
                }
            }
        }

        private void AddTranscribePhrase_Click(object sender, RoutedEventArgs e)
        {
            Settings.AddTranscribePhrase();
        }

        private void DeleteTranscribePhrase_Click(object sender, RoutedEventArgs e)
        {
            // Transcribe phrases are ConfigureRate items too; Settings.DeleteTranscribePhrase
            // removes the selected one.
            if (TranscribePhrasesGrid.SelectedItem is ConfigureRate Phrase)
            {
                Settings.DeleteTranscribePhrase(Phrase);
            }
        }

        private void AddFavoriteGroup_Click(object sender, RoutedEventArgs e)
        {
            // A new group has an empty label and its ID left at the default. AllMembers builds its
            // member list from an empty selection, and deleting the group before a save only drops
            // it from the list.
            FavGroups.Add(new Favorites.Group { Label = "", GroupMembers = Configure_CallNotifications.AllMembers(new List<Settings.DBTalkgroup>()) });
        }

        private void DeleteFavoriteGroup_Click(object sender, RoutedEventArgs e)
        {
            if (FavGroupsList.SelectedItem is Favorites.Group FavGroup)
            {
                FavGroups.Remove(FavGroup);
                // A group with a nonzero ID is deleted from the database now, not at Save. Every
                // other edit waits for Save_Click.
                if (FavGroup.ID != 0)
                {
                    try
                    {
                        Favorites.DeleteFavoriteGroups(new List<Favorites.Group> { FavGroup });
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Error deleting favorite group '{0}'. Error: {1}", FavGroup.Label, ex.Message);
                    }
                }
            }
        }
    }
}
