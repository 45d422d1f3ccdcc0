using System;

namespace Trunking_Recorder
{
	/// <summary>
	/// Raises the no-call alert when no call was saved for a number of minutes.
	/// </summary>
	public class Watchdog
	{
		public bool IsRunning()
		{
			throw new NotImplementedException();
		}

		public void Start(int Minutes, string Name)
		{
			throw new NotImplementedException();
		}

		public void Reset()
		{
			throw new NotImplementedException();
		}

		public void Stop()
		{
			throw new NotImplementedException();
		}
	}
}
