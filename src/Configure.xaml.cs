using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace Trunking_Recorder
{
	/// <summary>
	/// The configuration window.
	/// </summary>
	public partial class Configure : Window
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public MainWindow ConfMainWindow { get; set; }

		public ObservableCollection<RecordingDevice> VoiceRecordingDevices { get; set; } = new ObservableCollection<RecordingDevice>();

		public ObservableCollection<Favorites.Group> FavGroups { get; set; } = new ObservableCollection<Favorites.Group>();

		public Configure()
		{
			InitializeComponent();
		}

		public string MetaDataPath { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }

		public bool AutoRecordEnabled { get { throw new NotImplementedException(); } }

		public ConfigureRate SelectedAudioSampleRate { get { throw new NotImplementedException(); } }

		public ConfigureRate SelectedAudioChannels { get { throw new NotImplementedException(); } }

		public ConfigureRate SelectedAudioBitRate { get { throw new NotImplementedException(); } }

		public ConfigureRate SelectedAudioFormat { get { return Settings.SelectedAudioFormat; } }

		public string AudioOutputFolder { get { return Settings.AudioOutputFolder; } }

		public void GetVoiceRecordingDevices()
		{
			throw new NotImplementedException();
		}

		public void SaveSettings()
		{
			throw new NotImplementedException();
		}

		public string GetRemoteDLLVersion(string folder)
		{
			throw new NotImplementedException();
		}

		// Warns when the Azure Speech SDK cannot load, e.g. the Visual C++ runtime is missing
		public static bool CheckTranscribeAzureInstalled()
		{
			if (!Transcribe.TestAzure())
			{
				MessageBox.Show("Azure Call Speech-to-text transcribe cannot run.\n\nPlease install the Microsoft Visual C++ 2019 Redistributable 64-bit.", "Call Speech-to-text Transcribe", MessageBoxButton.OK, MessageBoxImage.Warning);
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
				return false;
			}
			return true;
		}
	}
}
