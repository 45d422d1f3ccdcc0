using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Trunking_Recorder
{
	/// <summary>
	/// Sends the call notification e-mails.
	/// </summary>
	public static class Notifications
	{
		public static bool Starting { get; set; }

		public static void Start(object sender, DoWorkEventArgs e)
		{
			throw new NotImplementedException();
		}

		public static void AddCall(RecordingDatabase Call)
		{
			throw new NotImplementedException();
		}

		public class CallNotification
		{
			public int ID { get; set; }
			public bool Enabled { get; set; }
			public string ToAddressName { get; set; }
			public string ToAddress { get; set; }
			public int ToAddressType { get; set; }
			public int HoldTime { get; set; }
			public int CallMinTime { get; set; }
			public int LastSentTime { get; set; }
			public bool AttachCall { get; set; }
			public bool IncludeLink { get; set; }
			public List<Settings.DBTalkgroup> GroupMembers { get; set; }
		}
	}
}
