using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Trunking_Recorder.Properties;

namespace Trunking_Recorder
{
	public partial class MainWindow : System.Windows.Window
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private AppWindow _AppWindowUpdate = new AppWindow();

		private bool DatabaseConnected = false;

		private Configure _Configure = new Configure();

		private Configure_CustomAudioFilename Configure_CustomAudioFilename = new Configure_CustomAudioFilename();

		private MetaData UnitrunkerMetaData = new MetaData();

		private Recording _Recording = new Recording();

		private CallImport CallRecordingImport;

		private System.ComponentModel.BackgroundWorker DBInitilizeBW = new System.ComponentModel.BackgroundWorker();

		private System.ComponentModel.BackgroundWorker CallNotificationBW = new System.ComponentModel.BackgroundWorker();

		private System.ComponentModel.BackgroundWorker CallTranscribeBW = new System.ComponentModel.BackgroundWorker();

		public MainWindow()
		{
			if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "MainThread"; }

			log.InfoFormat("Starting Trunking Recorder {0}", typeof(WebServer).Assembly.GetName().Version);

			//Load up the DataContext so the window can bind to the app state and metadata
			this.DataContext = new { AppWindow = _AppWindowUpdate, MetaData = UnitrunkerMetaData };

			SetupLogging();

			Initialize();

			DBInitilize();
		}

		public void Startup()
		{
			Settings.GetAudioFormat();
			Settings.GetDisplayFormat();
			Settings.GetHTTPThemes();
			Settings.GetRecordingDevices();
			Settings.GetOutputDevices();
			Settings.GetStreamingTalkgroupModes();
			Settings.GetStreamingTypes();
			Settings.GetHTTPColumnModes();
			Settings.GetCallStreamingSettings();
			Settings.GetCallUploadingSettings();
			Settings.GetCallTranscribeSettings();
			Settings.GetCallPurgeSettings();
			Settings.GetRecordingPurgeTimes();
			Settings.GetRecordingFormat();
			Settings.GetTranscribePhrases();

			_Recording.UnitrunkerMetaData = UnitrunkerMetaData;
			UnitrunkerMetaData.AppWindow = _AppWindowUpdate;
			CallStreams.AppWindow = _AppWindowUpdate;

			_AppWindowUpdate.StatusBarText = string.Format("Starting...");

			string UnitrunkerDirectory = null;
			string UnitrunkerVersion = "";

			try
			{
				Process[] UnitrunkerProcesses = Process.GetProcessesByName("Uniform");
				if (UnitrunkerProcesses.Count() > 0)
				{
					UnitrunkerDirectory = ProcessUtilities.GetCurrentDirectory(UnitrunkerProcesses[0].Id);
					UnitrunkerVersion = UnitrunkerProcesses[0].MainModule.FileVersionInfo.FileVersion;
					log.DebugFormat("Current Unitrunker working directory: '{0}'", UnitrunkerDirectory);
					log.DebugFormat("Current Unitrunker version: '{0}'", UnitrunkerVersion);
				}
			}
			catch (Exception ex)
			{
				log.ErrorFormat("Error checking if Unitrunker is running. Error: {0}", ex.Message);
			}

			//New install, enable automatic voice recording when Unitrunker supports it
			if (!File.Exists(Path.Combine(Settings.SettingsDirectory, "VoiceRecordingDevices.xml")))
			{
				Settings.VoiceRecordingDevicesAuto = true;
				log.DebugFormat("Enabling Auto Voice Recoding since this is a new install");

				if (UnitrunkerVersion.Length > 0)
				{
					try
					{
						if (new Version(UnitrunkerVersion) < new Version("2.1.0.32"))
						{
							Settings.VoiceRecordingDevicesAuto = false;
							log.DebugFormat("Disabling Auto Voice Recoding since Unitrunker doesn't support it");
						}
					}
					catch (Exception)
					{
					}
				}
			}

			if (UnitrunkerVersion.Length > 0 && Settings.VoiceRecordingDevicesAuto)
			{
				try
				{
					if (new Version(UnitrunkerVersion) < new Version("2.1.0.32"))
					{
						System.Windows.MessageBox.Show(string.Format("Unable to automatically record Unitrunker Voice receivers.\n\nPlease manually create Voice Receivers or upgrade to Unitrunker v2.1.0.32 or newer."), "Unable to automatically record", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
						log.ErrorFormat("Unable to automatically record Unitrunker Voice receivers. Current Unitrunker version installed: '{0}'", UnitrunkerVersion);
					}
				}
				catch (Exception)
				{
				}
			}

			if (_Configure.VoiceRecordingDevices.Any(f => f.Enabled))
			{
				_AppWindowUpdate.IsVoiceReceiverEnabled = true;

				if (!Settings.DisableUnitrunkerStartupChecks)
				{
					try
					{
						while (UnitrunkerDirectory == null)
						{
							Process[] UnitrunkerProcesses = Process.GetProcessesByName("Uniform");
							if (UnitrunkerProcesses.Count() > 0)
							{
								UnitrunkerDirectory = ProcessUtilities.GetCurrentDirectory(UnitrunkerProcesses[0].Id);
								UnitrunkerVersion = UnitrunkerProcesses[0].MainModule.FileVersionInfo.FileVersion;
							}
							else
							{
								log.DebugFormat("Please verify that Unitrunker is running.");
								MessageBoxResult result = System.Windows.MessageBox.Show(string.Format("Please verify that Unitrunker is running."), "Unitrunker not started", MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
								if (result == MessageBoxResult.Cancel)
								{
									break;
								}
							}
						}
					}
					catch (Exception ex)
					{
						log.Error(string.Format("Error checking if Unitrunker is running. Error: {0}", ex.Message));
					}

					if (UnitrunkerVersion.StartsWith("1"))
					{
						if (UnitrunkerDirectory != null)
						{
							if (string.Compare(_Configure.MetaDataPath == "" ? "" : Path.GetFullPath(_Configure.MetaDataPath).TrimEnd('\\'), Path.GetFullPath(UnitrunkerDirectory).TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase) != 0)
							{
								log.Error(string.Format("Unitrunker data folder is not correct. Trunking Recorder is currently set to use '{0}' Unitrunker is currently using '{1}'", _Configure.MetaDataPath, UnitrunkerDirectory));
								MessageBoxResult result = System.Windows.MessageBox.Show(string.Format("Unitrunker data folder is not correct.\n\nTrunking Recorder is currently set to use '{0}'\n\nUnitrunker is currently using '{1}' \n\n Would you like to update Trunking Recorder to use the current Unitrunker folder?", _Configure.MetaDataPath, UnitrunkerDirectory), "Incorrect Unitrunker data folder", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
								if (result == MessageBoxResult.Yes)
								{
									_Configure.MetaDataPath = UnitrunkerDirectory;
									_Configure.SaveSettings();
								}
							}
						}

						string RemoteDLLVersion = _Configure.GetRemoteDLLVersion(_Configure.MetaDataPath);
						if (RemoteDLLVersion == "")
						{
							log.Error(string.Format("Unitrunker v1 'Remote.dll' not found in '{0}', this file is needed for Trunking Recorder to work.", _Configure.MetaDataPath));
							MessageBoxResult result = System.Windows.MessageBox.Show(this, string.Format("Unitrunker v1 'Remote.dll' not found in '{0}', this file is needed for Trunking Recorder to work with Unitrunker v1.\nIf using Unitrunker v2 this may be skipped.\n\nDo you want to install Remote.dll now?", _Configure.MetaDataPath), "Unitrunker Remote.dll not found", MessageBoxButton.YesNo, MessageBoxImage.Error);
							if (result == MessageBoxResult.Yes)
							{
								RemoteDllInstalation();
							}
						}
						else if (RemoteDLLVersion != Properties.Settings.Default.RemoteDLLVersion)
						{
							log.Error(string.Format("Unitrunker v1 'Remote.dll' is not up to date, versions '{0}' is installed and Trunking Recorder requires '{1}' to work.", RemoteDLLVersion, Properties.Settings.Default.RemoteDLLVersion, _Configure.MetaDataPath));
							MessageBoxResult result = System.Windows.MessageBox.Show(this, string.Format("Unitrunker v1 'Remote.dll' is not up to date, versions '{0}' is installed and Trunking Recorder requires '{1}' to work.\nIf using Unitrunker v2 this may be skipped.\n\nDo you want to update Remote.dll now?", RemoteDLLVersion, Properties.Settings.Default.RemoteDLLVersion, _Configure.MetaDataPath), "Unitrunker Remote.dll is not up to date", MessageBoxButton.YesNo, MessageBoxImage.Error);
							if (result == MessageBoxResult.Yes)
							{
								RemoteDllInstalation();
							}
						}

						if (Directory.Exists(_Configure.MetaDataPath))
						{
							string MetaDataFile = Path.Combine(_Configure.MetaDataPath, Properties.Settings.Default.MetaDataFile);
							if (!File.Exists(MetaDataFile))
							{
								System.Windows.MessageBox.Show(this, string.Format("Unable to find Unitrunker V1 voice receiver output, please verify that '{0}' exists.", MetaDataFile), "MetaData file does not exist", MessageBoxButton.OK, MessageBoxImage.Information);
							}
						}
						else
						{
							System.Windows.MessageBox.Show(string.Format("Unable to find Unitrunker V1 MetaData path '{0}'", _Configure.MetaDataPath), "MetaDatafolder");
							log.Error(string.Format("Invalid MetaData path '{0}'", _Configure.MetaDataPath));
							return;
						}
					}
					else if (UnitrunkerVersion.StartsWith("2"))
					{
						//Unitrunker v2 does not use the v1 metadata file, clear it out
						string MetaDataFile = Path.Combine(_Configure.MetaDataPath, Properties.Settings.Default.MetaDataFile);
						if (File.Exists(MetaDataFile))
						{
							try
							{
								using (StreamWriter writer = new StreamWriter(MetaDataFile, false))
								{
									writer.Write("");
									log.DebugFormat("Clearing Unitrunker V1 MetaData file");
								}
							}
							catch (Exception ex)
							{
								log.DebugFormat("Error clearing Unitrunker V1 MetaData file. Error: {0}", ex.Message);
							}
						}
					}
				}
			}
			else
			{
				if (Settings.VoiceRecordingDevicesAuto)
				{
					_AppWindowUpdate.IsVoiceReceiverEnabled = true;
				}
				else
				{
					_AppWindowUpdate.IsVoiceReceiverEnabled = false;
				}
			}

			try
			{
				Settings.SettingsUpdate();
			}
			catch (Exception ex)
			{
				log.Error(string.Format("Error migrating call streaming settings to database: {0}", ex.Message));
			}

			UnitrunkerMetaData.Start(_Configure.MetaDataPath, Properties.Settings.Default.MetaDataFile);

			SystemEvents.PowerModeChanged += OnPowerModeChanged;

			if ((Settings.HTTPServerEnabled || Settings.HTTPSecureServerEnabled) && Settings.SelectedRecordingFormat.Rate != Recording.ContinuousFormat)
			{
				_AppWindowUpdate.IsHTTPServerEnabled = true;

				if (Settings.HTTPServerEnabled)
				{
					if (!WebServer.Start())
					{
						log.Error(string.Format("Unable to start HTTP server on port '{0}' Please verify that no other program is already using it.", Settings.HTTPServerPort));
						System.Windows.MessageBox.Show(string.Format("Unable to start HTTP server on port '{0}'\n\nPlease verify that no other program is already using it.", Settings.HTTPServerPort), "Error starting HTTP server", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}

				if (Settings.HTTPSecureServerEnabled)
				{
					if (!WebServer.StartSecure())
					{
						log.Error(string.Format("Unable to start HTTPS server on port '{0}' Please verify that no other program is already using it.", Settings.HTTPSecureServerPort));
						System.Windows.MessageBox.Show(string.Format("Unable to start HTTPS server on port '{0}'\n\nPlease verify that no other program is already using it and the certificate is correct.", Settings.HTTPSecureServerPort), "Error starting HTTPS server", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}

				Favorites.LoadFavoriteGroups();
			}
			else
			{
				_AppWindowUpdate.IsHTTPServerEnabled = false;
			}

			if (!MidnightReset.Subsribed())
			{
				MidnightReset.DayChanged += AutomaticTasks;
			}
			MidnightReset.StartTimer();

			if (!TimeSynch.Subsribed())
			{
				TimeSynch.TimerElapsed += TimeSyncTasks;
			}
			TimeSynch.StartTimer();
			if (!TimeSynch.Synched)
			{
				TimeSynch.NTPSync();
			}

			if (!RecordingPurge.Subsribed())
			{
				RecordingPurge.DayChanged += RecordingPurgeTasks;
			}
			if (Settings.RecordingPurgeEnabled)
			{
				RecordingPurge.ResetTimer();
				RecordingPurge.StartTimer();
			}
			else
			{
				RecordingPurge.StopTimer();
			}

			if (!CertificateRenewal.Subsribed())
			{
				CertificateRenewal.TimerElapsed += CertificateRenewalTasks;
			}
			if (Settings.HTTPSecureCertAuto)
			{
				CertificateRenewal.ResetTimer();
				CertificateRenewal.StartTimer();
			}
			else
			{
				CertificateRenewal.StopTimer();
			}

			if (!MetaData.Subsribed())
			{
				MetaData.NewAudioRecordingDevice += (s, e) =>
				{
					this.Dispatcher.Invoke(new Action(() =>
					{
						// Recording may have been stopped since the metadata listener raised this
						if (!_AppWindowUpdate.IsRecording)
						{
							return;
						}
						if (e.receiverStream != null && e.recordingdevice.VoiceReceiverModel != null)
						{
							int DeviceNumber = _Recording.AutoDevice(e.receiverStream);
							if (DeviceNumber != -1)
							{
								log.Info(string.Format("Auto recording starting using device '{0}' ({1}) for Voice Receiver '{2}-{3}'", e.receiverStream, e.recordingdevice.Priority, e.recordingdevice.VoiceReceiverModel, e.recordingdevice.VCO));
								_Recording.Stop(e.recordingdevice.VoiceReceiverModel, e.recordingdevice.VCO.ToString());
								if (_Recording.StartDevice(DeviceNumber, e.recordingdevice.VoiceReceiverModel, e.recordingdevice.VCO.ToString()))
								{
									_AppWindowUpdate.IsRecording = true;
								}
							}
							else
							{
								log.ErrorFormat("Auto recording sound card '{0}' priority '{1}' was not found, recording cannot start for Voice Receiver '{2}-{3}'", e.receiverStream, e.recordingdevice.Priority, e.recordingdevice.VoiceReceiverModel, e.recordingdevice.VCO);
								Task.Factory.StartNew(() =>
								{
									System.Windows.MessageBox.Show(string.Format("Unable to start audio recording.\n\nSound card '{0}' was not found, recording cannot start for Voice Receiver '{1}-{2}'", e.receiverStream, e.recordingdevice.VoiceReceiverModel, e.recordingdevice.VCO), "Error starting audio recording", MessageBoxButton.OK, MessageBoxImage.Error);
								});
								_AppWindowUpdate.StatusBarRecordingText = "Unable to start audio recording.";
							}
						}
						else
						{
							log.Info(string.Format("Invalid recording device, auto recording was NOT started using device '{0}' ({1}) for Voice Receiver '{2}-{3}'", e.receiverStream, e.recordingdevice.Priority, e.recordingdevice.VoiceReceiverModel, e.recordingdevice.VCO));
						}
					}));
				};
			}

			//Show configuration when no recording device has been picked yet
			if (_Configure.VoiceRecordingDevices.Count > 0)
			{
				if (_Configure.VoiceRecordingDevices.First().SoundCardName == "")
				{
					DisplayConfigureWindow(1);
				}
			}
			else
			{
				if (!Settings.CallImportingEnabled && !Settings.VoiceRecordingDevicesAuto)
				{
					DisplayConfigureWindow(1);
				}
			}

			_AppWindowUpdate.StartComplete = true;
			_AppWindowUpdate.StatusBarText = string.Format("Ready");

			if (_Configure.AutoRecordEnabled)
			{
				StartRecordingORImporting();
			}

			SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
		}

		public void Initialize()
		{
			_AppWindowUpdate.AppTitleValue = "Trunking Recorder";
			_AppWindowUpdate.StatusBarText = string.Format("Starting");

			InitializeComponent();

			_AppWindowUpdate.StatusBarText = string.Format("Initializing database, please wait...");

			Show();
		}

		public void SetupLogging()
		{
			if (Settings.DebugModeEnabled)
			{
				foreach (log4net.Repository.ILoggerRepository repository in log4net.LogManager.GetAllRepositories())
				{
					repository.Threshold = repository.LevelMap["DEBUG"];
					log4net.Repository.Hierarchy.Hierarchy hierarchy = (log4net.Repository.Hierarchy.Hierarchy)repository;
					foreach (log4net.Core.ILogger logger in hierarchy.GetCurrentLoggers())
					{
						((log4net.Repository.Hierarchy.Logger)logger).Level = hierarchy.LevelMap["DEBUG"];
					}
				}

				log4net.Repository.Hierarchy.Hierarchy rootHierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
				log4net.Repository.Hierarchy.Logger rootLogger = rootHierarchy.Root;
				rootLogger.Level = rootHierarchy.LevelMap["DEBUG"];
			}
			else
			{
				log4net.LogManager.GetRepository().ResetConfiguration();
				log4net.Config.XmlConfigurator.Configure();
			}
		}

		private void RemoteDllInstalation()
		{
			try
			{
				//Wait for Unitrunker to be closed
				for (Process[] UnitrunkerProcesses = Process.GetProcessesByName("Uniform"); UnitrunkerProcesses.Length != 0; UnitrunkerProcesses = Process.GetProcessesByName("Uniform"))
				{
					MessageBoxResult result = System.Windows.MessageBox.Show(string.Format("Please exit Unitrunker so we can install the 'Remote.dll'", _Configure.MetaDataPath), "Please exit and close Unitrunker", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
					if (result == MessageBoxResult.Cancel)
					{
						break;
					}
				}

				if (CopyRemoteDll(_Configure.MetaDataPath))
				{
					log.Info(string.Format("The 'Remote.dll' was successfully installed, please restart Unitrunker", _Configure.MetaDataPath));
					System.Windows.MessageBox.Show(string.Format("The 'Remote.dll' was successfully installed, please restart Unitrunker", _Configure.MetaDataPath), "Remote.dll was successfully installed", MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			catch (Exception ex)
			{
				log.Error(string.Format("Error installing the 'Remote.dll' '{0}'", ex.Message));
				System.Windows.MessageBox.Show(string.Format("Please install the 'Remote.dll' manually\n\n Error:'{0}'", ex.Message), "Error copying Remote.dll", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void StartRecording_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			StartRecordingORImporting();
		}

		private void StartRecordingORImporting()
		{
			if (DatabaseConnected)
			{
				_AppWindowUpdate.StatusBarRecordingText = "";

				_Recording.RecordingFormat = Settings.SelectedRecordingFormat.Rate;
				_Recording.AudioSampleRate = _Configure.SelectedAudioSampleRate.Rate;
				_Recording.AudioChannels = _Configure.SelectedAudioChannels.Rate;
				_Recording.AudioFormat = _Configure.SelectedAudioFormat.Rate;
				if (Settings.SelectedMP3BitRate != null)
				{
					_Recording.MP3BitRate = Settings.SelectedMP3BitRate.Rate;
				}
				_Recording.AudioOutputFolder = _Configure.AudioOutputFolder;
				_Recording.AppWindow = _AppWindowUpdate;
				_Recording.CreateSubtitles = Settings.CreateSubtitlesEnabled;
				_Recording.CustomAudioFilename = Settings.CustomAudioFilenameEnabled;
				_Recording.CustomAudioFilenameFormat = this.Configure_CustomAudioFilename.CustomAudioFilenameFormat;
				_Recording.RecordingCallTimeout = Settings.RecordingCallTimeoutTime;

				if (_Recording.AudioFormat == Recording.MP3Format)
				{
					_Recording.AudioBitRate = 16;
				}
				else
				{
					_Recording.AudioBitRate = _Configure.SelectedAudioBitRate.Rate;
				}

				//Broadcastify uploads need a fixed audio format
				if (Settings.CallUploadsBroadcastifyEnabled)
				{
					_Recording.RecordingFormat = Recording.IndividualFormat;
					_Recording.AudioSampleRate = 22050;
					_Recording.AudioChannels = 1;
					_Recording.AudioFormat = Recording.MP3Format;
					_Recording.MP3BitRate = 32;
					_Recording.AudioBitRate = 16;
				}

				WebServer.Recording = _Recording;

				_Configure.GetVoiceRecordingDevices();
				Settings.GetOutputDevices();

				log.Info(string.Format("Recording format SampleRate '{0}', BitRate '{1}', ChannelCount '{2}'", _Recording.AudioSampleRate, _Recording.AudioBitRate, _Recording.AudioChannels));

				// The Unitrunker watchdog runs only when a voice receiver records
				if (_AppWindowUpdate.IsVoiceReceiverEnabled)
				{
					_Recording.Start();
				}

				if (!Settings.VoiceRecordingDevicesAuto)
				{
					foreach (RecordingDevice Device in _Configure.VoiceRecordingDevices)
					{
						if (Device.Enabled)
						{
							if (Device.SoundCardName != null && Device.VoiceReceiverModel != null)
							{
								int DeviceNumber = _Recording.Device(Device.SoundCardName);
								if (DeviceNumber != -1)
								{
									log.Info(string.Format("Recording starting using device '{0}' ({1}) for Voice Receiver '{2}-{3}'", Device.SoundCardName, Device.Priority, Device.VoiceReceiverModel, Device.VCO));
									if (_Recording.StartDevice(DeviceNumber, Device.VoiceReceiverModel, Device.VCO.ToString()))
									{
										_AppWindowUpdate.IsRecording = true;
									}
								}
								else
								{
									log.ErrorFormat("Recording sound card '{0}' priority '{1}' was not found, recording cannot start for Voice Receiver '{2}-{3}'", Device.SoundCardName, Device.Priority, Device.VoiceReceiverModel, Device.VCO);
									System.Windows.MessageBox.Show(string.Format("Unable to start audio recording.\n\nSound card '{0}' was not found, recording cannot start for Voice Receiver '{1}-{2}'", Device.SoundCardName, Device.VoiceReceiverModel, Device.VCO), "Error starting audio recording", MessageBoxButton.OK, MessageBoxImage.Error);
									_AppWindowUpdate.StatusBarRecordingText = "Unable to start audio recording.";
									return;
								}
							}
							else
							{
								log.Info(string.Format("Recording device is not fully setup, recording was NOT started using device '{0}' ({1}) for Voice Receiver '{2}-{3}'", Device.SoundCardName, Device.Priority, Device.VoiceReceiverModel, Device.VCO));
							}
						}
						else
						{
							log.Info(string.Format("Recording device is not enabled, recording was NOT started using device '{0}' ({1}) for Voice Receiver '{2}-{3}'", Device.SoundCardName, Device.Priority, Device.VoiceReceiverModel, Device.VCO));
						}
					}

					if (!_Configure.VoiceRecordingDevices.Any(f => f.Enabled) && !Settings.CallImportingEnabled)
					{
						log.Error(string.Format("Unable to start audio recording. Please verify that at least one Voice Receiver is enabled and configured."));
						System.Windows.MessageBox.Show(string.Format("Unable to start audio recording.\n\nPlease verify that at least one Voice Receiver is enabled and configured."), "Error starting audio recording", MessageBoxButton.OK, MessageBoxImage.Error);
						_AppWindowUpdate.StatusBarRecordingText = "Unable to start audio recording.";
						return;
					}
				}
				else
				{
					_AppWindowUpdate.IsRecording = true;
				}

				CallStreams.Start();
				StartCallNotificationMonitoring();
				StartCallTranscribeMonitoring();

				if (Settings.CallImportingEnabled)
				{
					CallRecordingImport = new CallImport();
					CallRecordingImport.Start();
				}

				_AppWindowUpdate.StatusBarText = "";
			}
			else
			{
				System.Windows.MessageBox.Show(string.Format("Trunking Recorder is not connected to the database and is unable to start recording.\nPlease verify the database connection!"), "Not connected to database", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void StopRecording_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			StopRecordingORImporting();
		}

		private void StopRecordingORImporting()
		{
			_Recording.Stop();

			if (CallRecordingImport != null)
			{
				CallRecordingImport.Stop();
			}

			StopStreaming();
			StopCallNotificationMonitoring();
			StopCallTranscribeMonitoring();

			_AppWindowUpdate.IsRecording = false;
		}

		private void Configure_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			DisplayConfigureWindow(0);
		}

		private void Call_Notifications_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Configure_CallNotifications window = new Configure_CallNotifications();
			window.ShowInTaskbar = false;
			window.Owner = this;
			window.Show();
			window.Activate();
		}

		private void DisplayConfigureWindow(int TabNum)
		{
			_Configure = new Configure();
			VoiceReceiverRule.Configure = _Configure;
			RecordingDeviceRule.Configure = _Configure;
			FavoriteGroupRule.Configure = _Configure;
			VoiceVCORule.Configure = _Configure;
			_Configure.ConfMainWindow = this;
			_Configure.ShowInTaskbar = false;
			_Configure.Owner = this;
			_Configure.TabControl1.SelectedIndex = TabNum;
			_Configure.Show();
			_Configure.Activate();
		}

		private void Exit_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Shutdown(this);
			System.Windows.Application.Current.Shutdown();
		}

		public void Shutdown(object sender)
		{
			try
			{
				log.Info(string.Format("Trunking Recorder is shutting down"));

				log.Debug(string.Format("Saving settings"));
				//Settings.Save copies the transcription phrases into the settings before writing them
				Settings.Save();

				if (UnitrunkerMetaData != null)
				{
					log.Debug(string.Format("Stopping UDP MetaData listener"));
					UnitrunkerMetaData.Stop();
				}

				if (_AppWindowUpdate.IsRecordingImporting)
				{
					log.Debug(string.Format("Stopping recordings"));
					StopRecordingORImporting();
				}

				log.Debug(string.Format("Stopping night maintenance tasks"));
				MidnightReset.DayChanged -= AutomaticTasks;
				MidnightReset.StopTimer();

				log.Debug(string.Format("Stopping recording purge tasks"));
				RecordingPurge.DayChanged -= RecordingPurgeTasks;
				RecordingPurge.StopTimer();

				log.Debug(string.Format("Stopping Time Synch tasks"));
				TimeSynch.TimerElapsed -= TimeSyncTasks;
				TimeSynch.StopTimer();
				CertificateRenewal.TimerElapsed -= CertificateRenewalTasks;
				CertificateRenewal.StopTimer();

				log.Debug(string.Format("Stopping webserver"));
				WebServer.Stop();

				log.Debug(string.Format("Closing database connections"));
				Database.Manager.Disconnect();

				log.Debug(string.Format("Shutdown complete"));
			}
			catch (Exception ex)
			{
				log.Error(string.Format("Error shutting down: {0}", ex.Message));
			}
		}

		private bool CopyRemoteDll(string MetaDataPath)
		{
			string AppDirectory = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase)).LocalPath;
			string SourceFile = Path.Combine(AppDirectory, "Remote.dll");

			if (File.Exists(SourceFile) && Directory.Exists(MetaDataPath))
			{
				try
				{
					File.Copy(SourceFile, Path.Combine(MetaDataPath, "Remote.dll"), true);
				}
				catch (Exception ex)
				{
					log.Error(string.Format("Error copying Remote.dll from '{0}' to '{1}. Error: {2}", SourceFile, MetaDataPath, ex.Message));
					throw new ApplicationException(string.Format("Error copying Remote.dll from '{0}' to '{1}.\n\nError: {2}", SourceFile, MetaDataPath, ex.Message));
				}
				return true;
			}
			else
			{
				return false;
			}
		}

		private void AutomaticTasks(object sender, EventArgs e)
		{
			if (Settings.SelectedRecordingFormat.Rate == Recording.ContinuousFormat && _AppWindowUpdate.IsRecording)
			{
				ResetRecording(this, e);
			}

			if (!Settings.RecordingPurgeEnabled)
			{
				DatabaseOptimization();
			}

			// Exports are also made through the HTTPS server alone.
			if (Settings.HTTPServerEnabled || Settings.HTTPSecureServerEnabled)
			{
				RecordingPurge.DeleteExportAudio(_Configure.AudioOutputFolder, 1);
			}

			//Reload the web server when the certificate file has changed
			X509Certificate2 CurrentCert = WebServer.GetHTTPSCert;
			if (CurrentCert != null)
			{
				byte[] CurrentHash = CurrentCert.GetCertHash();

				X509Certificate2 NewCert = null;
				try
				{
					NewCert = new X509Certificate2(Settings.HTTPSecureCertPFXPath, Settings.HTTPSecureCertPFXPass);
				}
				catch (Exception ex)
				{
					log.Error(string.Format("Error loading certificate: '{0}'", ex.Message.Trim()));
				}

				if (NewCert != null)
				{
					byte[] NewHash = NewCert.GetCertHash();
					if (CurrentHash.SequenceEqual(NewHash))
					{
						log.DebugFormat("Webserver Certificate has NOT changed, Current Cert Subject:'{0}', Expire Date:'{1}', Hash:'{2}'", CurrentCert.Subject, CurrentCert.NotAfter.ToString("MM/dd/yyyy hh:mm tt"), CurrentCert.GetCertHashString());
					}
					else
					{
						log.InfoFormat("Webserver Certificate has changed and needs to be reloaded, Old Cert Subject:'{0}', Expire Date:'{1}', Hash:'{2}' New Cert Subject:'{3}', Expire Date:'{4}', Hash:'{5}'", CurrentCert.Subject, CurrentCert.NotAfter.ToString("MM/dd/yyyy hh:mm tt"), CurrentCert.GetCertHashString(), NewCert.Subject, NewCert.NotAfter.ToString("MM/dd/yyyy hh:mm tt"), NewCert.GetCertHashString());
						WebServer.Restart();
					}
					// The web server loads its own copy, so this one is only for the comparison
					NewCert.Dispose();
				}
			}
			else
			{
				log.DebugFormat("Certificate not loaded in web server, reload will be skipped");
			}
		}

		private static void DatabaseOptimization()
		{
			DateTime Now = TimeSynch.UtcNow;
			TimeSpan SinceEpoch = Now - new DateTime(1970, 1, 1);
			double CurrentTime = Math.Truncate(SinceEpoch.TotalSeconds);
			double LastOptimizeTime = Settings.DBLastOptimizeTime;
			int OneWeek = 604800;

			bool Overdue = false;
			if (CurrentTime - LastOptimizeTime > OneWeek)
			{
				Overdue = true;
			}

			DayOfWeek Today = DateTime.Today.DayOfWeek;
			if (Today == DayOfWeek.Sunday | Overdue)
			{
				if (Settings.DatabaseEngine == 0) //SQLite
				{
					log.Info(string.Format("Starting database optimization"));
					Database.Manager.OptimizeDB();
					log.Info(string.Format("Ending database optimization"));
				}
				Settings.DBLastOptimizeTime = CurrentTime;
				Settings.Save();
			}
			else
			{
				log.Debug(string.Format("Skipping database optimization since today is '{0}'", Today.ToString()));
			}
		}

		private void RecordingPurgeTasks(object sender, EventArgs e)
		{
			if (Settings.RecordingPurgeEnabled)
			{
				BackgroundWorker bw = new BackgroundWorker();
				bw.WorkerReportsProgress = false;
				bw.DoWork += (o, args) =>
				{
					if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "RecordingPurgeThread"; }

					try
					{
						RecordingPurge.Purge();
					}
					catch (Exception ex)
					{
						log.Error(string.Format("Error purging old recordings: {0}", ex.Message));
					}

					DatabaseOptimization();
				};
				bw.RunWorkerAsync();
			}
		}

		private void TimeSyncTasks(object sender, EventArgs e)
		{
			if (Settings.NTPServerName.Length > 0)
			{
				BackgroundWorker bw = new BackgroundWorker();
				bw.WorkerReportsProgress = false;
				bw.DoWork += (o, args) =>
				{
					if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "TimeSyncThread"; }

					try
					{
						TimeSynch.NTPSync();
					}
					catch (Exception ex)
					{
						log.Error(string.Format("Error running Time Sync: {0}", ex.Message));
					}
				};
				bw.RunWorkerAsync();
			}
		}

		private void CertificateRenewalTasks(object sender, EventArgs e)
		{
			if (Settings.HTTPSecureCertAuto)
			{
				BackgroundWorker bw = new BackgroundWorker();
				bw.WorkerReportsProgress = false;
				bw.DoWork += async (o, args) =>
				{
					if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "CertificateRenewalThread"; }

					try
					{
						await CertificateRenewal.RenewalAsync();
					}
					catch (Exception ex)
					{
						log.Error(string.Format("Error renewing certificate: {0}", ex.Message));
					}
				};
				bw.RunWorkerAsync();
			}
		}

		public void DBInitilize()
		{
			if (!DBInitilizeBW.IsBusy)
			{
				DBInitilizeBW = new BackgroundWorker();
				DBInitilizeBW.WorkerReportsProgress = false;
				DBInitilizeBW.RunWorkerCompleted += DBInitilize_RunWorkerCompleted;
				DBInitilizeBW.DoWork += (o, args) =>
				{
					if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "DatabaseInitThread"; }

					try
					{
						Database.Manager.Connect();
						DatabaseConnected = true;
					}
					catch (Exception ex)
					{
						log.Error(string.Format("Error initializing the database: {0}", ex.Message));
						System.Windows.MessageBox.Show(string.Format("An error was encountered when trying to initialize the Trunking Recorder database\nPlease verify that we can access the database location!\n\nError received: '{0}'", ex.Message), "Error initializing the database", MessageBoxButton.OK, MessageBoxImage.Error);
						DatabaseConnected = false;
					}
				};
				DBInitilizeBW.RunWorkerAsync();
			}
			else
			{
				if (DBInitilizeBW.CancellationPending)
				{
					log.Error(string.Format("DBInitilize is being canceled"));
				}
				else
				{
					log.Error(string.Format("DBInitilize already started"));
				}
			}
		}

		private void StartCallNotificationMonitoring()
		{
			if (Settings.CallNotificationEnabled)
			{
				if (!CallNotificationBW.IsBusy)
				{
					CallNotificationBW = new BackgroundWorker();
					CallNotificationBW.WorkerReportsProgress = false;
					CallNotificationBW.RunWorkerCompleted += Thread_RunNotificationWorkerCompleted;
					CallNotificationBW.DoWork += (o, args) =>
					{
						if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "CallNotificationThread"; }

						try
						{
							Notifications.Start(o, args);
						}
						catch (Exception ex)
						{
							log.Error(string.Format("Error during call notification monitoring: {0}", ex.Message));
						}
					};
					CallNotificationBW.RunWorkerAsync();
				}
				else
				{
					if (CallNotificationBW.CancellationPending)
					{
						//Restart once the current thread has finished
						Notifications.Starting = true;
					}
					else
					{
						log.Error(string.Format("CallNotification thread already started"));
					}
				}
			}
		}

		private void StartCallTranscribeMonitoring()
		{
			if (Settings.TranscribeCalls)
			{
				if (Settings.TranscribeAzureEnabled)
				{
					Configure.CheckTranscribeAzureInstalled();
				}

				if (!CallTranscribeBW.IsBusy)
				{
					CallTranscribeBW = new BackgroundWorker();
					CallTranscribeBW.WorkerReportsProgress = false;
					CallTranscribeBW.RunWorkerCompleted += Thread_RunTranscribeWorkerCompleted;
					CallTranscribeBW.DoWork += (o, args) =>
					{
						if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "CallTranscribeThread"; }

						try
						{
							Transcribe.Start(o, args);
						}
						catch (Exception ex)
						{
							log.Error(string.Format("Error during call Transcribe monitoring: {0}", ex.Message));
						}
					};
					CallTranscribeBW.RunWorkerAsync();
				}
				else
				{
					if (CallTranscribeBW.CancellationPending)
					{
						//Restart once the current thread has finished
						Transcribe.Starting = true;
					}
					else
					{
						log.Error(string.Format("CallTranscribe thread already started"));
					}
				}
			}
		}

		private void Thread_RunNotificationWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (Notifications.Starting)
			{
				Notifications.Starting = false;
				StartCallNotificationMonitoring();
			}
		}

		private void Thread_RunTranscribeWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (Transcribe.Starting)
			{
				Transcribe.Starting = false;
				StartCallTranscribeMonitoring();
			}
		}

		private void DBInitilize_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Cancelled)
			{
				log.Debug(string.Format("DBInitilize thread canceled"));
			}
			else if (e.Error != null)
			{
				log.Error(string.Format("DBInitilize thread error: {0}", e.Error.Message));
			}

			BackgroundWorker bw = sender as BackgroundWorker;
			bw.Dispose();

			Startup();
		}

		private void StopStreaming()
		{
			log.Debug(string.Format("Stopping call audio streaming"));
			CallStreams.Stop();
		}

		private void StopCallNotificationMonitoring()
		{
			log.Debug(string.Format("Stopping call notification"));
			if (CallNotificationBW != null)
			{
				if (CallNotificationBW.IsBusy)
				{
					log.Debug(string.Format("Stopping call notification thread"));
					CallNotificationBW.CancelAsync();
				}
			}
		}

		private void StopCallTranscribeMonitoring()
		{
			log.Debug(string.Format("Stopping call Transcribe"));
			if (CallTranscribeBW != null)
			{
				if (CallTranscribeBW.IsBusy)
				{
					log.Debug(string.Format("Stopping call Transcribe thread"));
					CallTranscribeBW.CancelAsync();
					// Also ends a transcription request in flight
					Transcribe.tokenSource?.Cancel();
				}
			}
		}

		private void ResetRecording(object sender, EventArgs e)
		{
			log.Info("Resetting recording");

			if (this.Dispatcher.CheckAccess())
			{
				StopRecordingORImporting();
				StartRecordingORImporting();
			}
			else
			{
				this.Dispatcher.Invoke(new Action(() =>
				{
					StopRecordingORImporting();
					StartRecordingORImporting();
				}));
			}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				Shutdown(this);

				System.Windows.Application.Current.Shutdown();

			}
			catch(Exception ex)
			{
				log.Error(string.Format("Error shutting down Trunking Recorder: {0}", ex.Message));
			}

		}

		private void RestartRecording_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			ResetRecording(this, e);
		}

		private void ClearStreamingQueue_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			//Clear out streaming queue
			CallStreams.Clear();
		}

		private void ShrinkDatabase_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (Settings.DatabaseEngine == 0) //SQLite
			{
				MessageBoxResult result = System.Windows.MessageBox.Show(string.Format("Shrinking the database may take several minutes. During this time Trunking Recorder will not be accessible"), "Shrink database?", MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
				if (result == MessageBoxResult.OK)
				{
					//Shrink DB
					BackgroundWorker bw = new BackgroundWorker();
					bw.WorkerReportsProgress = false;
					bw.DoWork += (o, args) =>
					{
						if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "RecordingPurgeThread"; }

						try
						{
							log.InfoFormat("Starting shrinking of database");
							_AppWindowUpdate.StatusBarText = string.Format("Shrinking database, please wait...");
							Database.Manager.RebuildDB();
							System.Windows.MessageBox.Show(string.Format("Database shrinking complete"), "Shrink database", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
							_AppWindowUpdate.StatusBarText = string.Format("Database shrinking complete");
							log.InfoFormat("Database shrinking complete");
						}
						catch (Exception ex)
						{
							log.Error(string.Format("Error shrinking database: {0}", ex.Message));
							_AppWindowUpdate.StatusBarText = string.Format("Error shrinking database");
						}
					};
					bw.RunWorkerAsync();
				}
			}
			else
			{
				MessageBoxResult result = System.Windows.MessageBox.Show(string.Format("Shrinking the database is only supported when using a SQLite database."), "Shrink database", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
			}
		}

		private void MenuAbout_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			var box = new WPFAboutBox1(this);
			box.ShowDialog();
		}

		private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			if (e.Mode == PowerModes.Suspend)
			{
				log.Info("Computer is going to sleep, stop audio recording");

				if (_AppWindowUpdate.IsRecordingImporting)
				{
					StopRecordingORImporting();
				}
			}
		}

		private void OpenCallLog_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (Settings.WebServerPublicURL.Length > 0)
			{ 
				string URL = Settings.WebServerPublicURL;
				if (!URL.StartsWith("http"))
				{
					URL = string.Format("http://{0}", URL);
				}

				try
				{
					System.Diagnostics.Process.Start(URL);
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Unable to open Trunking Recorder web interface ({0}). Error:'{1}'", URL, ex.Message);
				}
			}
			else
			{
				string HostName = Dns.GetHostName();

				string URL = "";
				if (HostName != null)
				{

					// With HTTPS alone no HTTP server listens, so the HTTPS port is opened instead.
					if (!Settings.HTTPServerEnabled)
					{
						URL = Settings.HTTPSecureServerPort != 443 ? string.Format("https://{0}:{1}", HostName, Settings.HTTPSecureServerPort) : string.Format("https://{0}", HostName);
					}
					else if (Settings.HTTPServerPort != 80)
					{
						URL = string.Format("http://{0}:{1}", HostName, Settings.HTTPServerPort);
					}
					else
					{
						URL = string.Format("http://{0}", HostName);
					}

					try
					{
						System.Diagnostics.Process.Start(URL);
					}
					catch (Exception ex)
					{
						log.ErrorFormat("Unable to open Trunking Recorder web interface ({0}). Error:'{1}'", URL, ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Handles when the user session changes (disconects/reconnects)
		/// we need to restart the recording after disconnect to reenable sound devices
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
		{
			log.Debug(string.Format("User session changed ({0})", e.Reason));
			if (e.Reason == SessionSwitchReason.RemoteDisconnect || e.Reason == SessionSwitchReason.ConsoleDisconnect)
			{
				//Stop Recording Audio
				if (_AppWindowUpdate.IsRecording)
				{
					if (e.Reason == SessionSwitchReason.RemoteDisconnect)
					{
						log.Info("Remote Desktop disconnected, restarting call recording");
					}
					else
					{
						log.Info("Remote Console disconnected, restarting call recording");
					}
					StopRecordingORImporting();
					StartRecordingORImporting();
				}
			}
		}
	}
}
