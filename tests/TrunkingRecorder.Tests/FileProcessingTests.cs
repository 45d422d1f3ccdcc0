/*
 * Checks that filenames lose bad characters, and that folder paths change only when the flag is
 * set.
 */
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    public class FileProcessingTests
    {
        [Fact]
        public void FilterFilename_JoinsRunsOfBadCharactersAndTrimsEdges()
        {
            // The two slashes collapse to one underscore, the edge space and dot are removed, and
            // null yields an empty string.
            Assert.Equal("a_b", FileProcessing.FilterFilename(" a//b."));
            Assert.Equal("", FileProcessing.FilterFilename(null));
        }

        [Fact]
        public void FilterFolderPath_OnlyExtended_ReplacesDriveAndWildcardCharacters()
        {
            Assert.Equal("Fire_Dispatch_x", FileProcessing.FilterFolderPath("Fire:Dispatch*?x", true));
            Assert.Equal("C:/Calls/Fire", FileProcessing.FilterFolderPath("C:/Calls/Fire", false));
        }
    }
}
