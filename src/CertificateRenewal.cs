using System;
using System.Threading.Tasks;

namespace Trunking_Recorder
{
	/// <summary>
	/// Renews the HTTPS certificate of the web server.
	/// </summary>
	public static class CertificateRenewal
	{
		public static event EventHandler<EventArgs> TimerElapsed;

		public static bool Subsribed()
		{
			return TimerElapsed != null;
		}

		public static void ResetTimer()
		{
			throw new NotImplementedException();
		}

		public static void StartTimer()
		{
			throw new NotImplementedException();
		}

		public static void StopTimer()
		{
			throw new NotImplementedException();
		}

		public static Task RenewalAsync()
		{
			throw new NotImplementedException();
		}
	}
}
