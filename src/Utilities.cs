using System;

namespace Trunking_Recorder
{
	public static class Utilities
	{
		public static bool IsNetworkPath(string Path)
		{
			throw new NotImplementedException();
		}
	}
}
