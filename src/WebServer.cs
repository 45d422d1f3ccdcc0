using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Trunking_Recorder
{
	/// <summary>
	/// The web call log: HTTP, HTTPS and the websocket live updates.
	/// </summary>
	public static class WebServer
	{
		public static Recording Recording { get; set; }

		public static X509Certificate2 GetHTTPSCert { get { throw new NotImplementedException(); } }

		public static bool Start()
		{
			throw new NotImplementedException();
		}

		public static bool StartSecure()
		{
			throw new NotImplementedException();
		}

		public static void Stop()
		{
			throw new NotImplementedException();
		}

		public static void Restart()
		{
			throw new NotImplementedException();
		}

		public static void BroadcastCall(RecordingDatabase Call)
		{
			throw new NotImplementedException();
		}

		public static void BroadcastCallUpdate(RecordingDatabase Call)
		{
			throw new NotImplementedException();
		}

		public static string GetMimeType(string Extension)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Call rows as the web page holds them.
		/// </summary>
		public class CallData
		{
			public List<CallItem> data { get; set; }
		}

		public class CallItem
		{
			public string AudioFilename { get; set; }
		}

		public static void SetAcmeChallenge(string token, string keyAuthz)
		{
			throw new NotImplementedException();
		}
	}
}
