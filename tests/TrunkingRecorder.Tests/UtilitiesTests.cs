using System.IO;
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
	public class UtilitiesTests
	{
		[Fact]
		public void IsNetworkPath_UncPathIsNetwork()
		{
			Assert.True(Utilities.IsNetworkPath(@"\\server\share\recordings"));
		}

		[Fact]
		public void IsNetworkPath_LocalFolderIsNot()
		{
			Assert.False(Utilities.IsNetworkPath(Path.GetTempPath()));
		}
	}
}
