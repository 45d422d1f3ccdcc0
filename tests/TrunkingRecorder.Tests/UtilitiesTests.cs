/*
 * Checks that a UNC path of the form \\server\share counts as a network path.
 */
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
    }
}
