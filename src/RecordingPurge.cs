using System;

namespace Trunking_Recorder
{
	/// <summary>
	/// Deletes old calls and their audio once a day at the set hour.
	/// </summary>
	public static class RecordingPurge
	{
		public static event EventHandler<EventArgs> DayChanged;

		public static bool Subsribed()
		{
			return DayChanged != null;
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

		public static void Purge()
		{
			throw new NotImplementedException();
		}

		public static void DeleteExportAudio(string Folder, int Days)
		{
			throw new NotImplementedException();
		}
	}
}
