using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    public class LameTests
    {
        // libmp3lame.64.dll is mapped to libmp3lame.so.0 by the program's dllmap
        [Fact]
        public void IsInstalled_FindsTheNativeLibrary()
        {
            Assert.True(Lame.IsInstalled);
        }
    }
}
