using System.IO;

namespace Trunking_Recorder
{
	public static class Utilities
	{
		/// <summary>
		/// True for a UNC path (\\server\share) or a path on a drive mapped to a network share.
		/// </summary>
		public static bool IsNetworkPath(string Path)
		{
			if (Path.StartsWith(@"\\"))
			{
				return true;
			}
			return new DriveInfo(System.IO.Path.GetPathRoot(Path)).DriveType == DriveType.Network;
		}
	}
}
