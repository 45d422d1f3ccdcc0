using System.IO;

namespace Trunking_Recorder
{
    public static class Utilities
    {
        /// <summary>
        /// True for a UNC path (\\server\share) or a path on a drive mapped to a network share.
        /// </summary>
        public static bool IsNetworkPath(string FolderPath)
        {
            if (FolderPath.StartsWith(@"\\"))
            {
                return true;
            }
            return new DriveInfo(Path.GetPathRoot(FolderPath)).DriveType == DriveType.Network;
        }
    }
}
