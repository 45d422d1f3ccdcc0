using System;

namespace Trunking_Recorder
{
	/// <summary>
	/// Names the audio file of a call.
	/// </summary>
	public static class CallAudioOutput
	{
		public static string CreateFile(RecordingDatabase CallInfo, bool UseDefaultNaming, int RecordingFormat)
		{
			throw new NotImplementedException();
		}
	}
}
