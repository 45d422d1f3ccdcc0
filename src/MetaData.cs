using System;
using System.Collections.Generic;

namespace Trunking_Recorder
{
	/// <summary>
	/// Listens for Unitrunker voice receiver metadata and keeps the current state of each receiver.
	/// </summary>
	public class MetaData
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public static SortedDictionary<string, talkgroup> ReceiversMetaData = new SortedDictionary<string, talkgroup>();

		// Guards both the metadata entries and the per-device call state in Recording
		public static readonly object talkgroupinfoLock = new object();

		// Sound cards already announced for automatic recording, by their full name
		public static Dictionary<string, RecordingDevice> AutoVoiceRecordingDevices = new Dictionary<string, RecordingDevice>();

		public static event EventHandler<NewAudioRecordingDeviceEventArgs> NewAudioRecordingDevice;

		public AppWindow AppWindow { get; set; }

		public static bool Subsribed()
		{
			return NewAudioRecordingDevice != null;
		}

		public void Start(string MetaDataPath, string MetaDataFile)
		{
			throw new NotImplementedException();
		}

		public void Stop()
		{
			throw new NotImplementedException();
		}
	}

	public class NewAudioRecordingDeviceEventArgs : EventArgs
	{
		public string receiverStream { get; set; }
		public RecordingDevice recordingdevice { get; set; }
	}
}
