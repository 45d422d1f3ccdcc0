/*
 * Tests the recording purge. DeleteExportAudio removes only old files in the audio_export
 * subfolder. The private GetSleepTime, reached by reflection, gives the wait until just after the
 * next purge hour. Each test gets its own temporary folder, created in the constructor and deleted
 * in Dispose.
 */
using System;
using System.IO;
using System.Reflection;
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    public class RecordingPurgeTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance per test, so the GUID gives every test a separate folder.
        /// </summary>
        private readonly string AudioFolder = Path.Combine(Path.GetTempPath(), "tr-purge-" + Guid.NewGuid().ToString("N"));

        public RecordingPurgeTests()
        {
            Directory.CreateDirectory(AudioFolder);
        }

        public void Dispose()
        {
            Directory.Delete(AudioFolder, true);
        }

        [Fact]
        public void DeleteExportAudio_DeletesOnlyExportsOlderThanTheDays()
        {
            string ExportFolder = Path.Combine(AudioFolder, "audio_export");
            Directory.CreateDirectory(ExportFolder);
            string OldExport = Path.Combine(ExportFolder, "old.mp3");
            string NewExport = Path.Combine(ExportFolder, "new.mp3");
            string Call = Path.Combine(AudioFolder, "call.mp3");
            foreach (string f in new[] { OldExport, NewExport, Call })
            {
                File.WriteAllText(f, "audio");
                // All three files start two days old, past the one-day limit.
                File.SetLastWriteTime(f, DateTime.Now.AddDays(-2));
            }
            // Only the newer export is moved to an hour ago, so it stays while the old one goes.
            // call.mp3 is old but lies outside audio_export, so it is kept.
            File.SetLastWriteTime(NewExport, DateTime.Now.AddHours(-1));

            RecordingPurge.DeleteExportAudio(AudioFolder, 1);

            Assert.False(File.Exists(OldExport));
            Assert.True(File.Exists(NewExport));
            Assert.True(File.Exists(Call));
        }

        [Fact]
        public void DeleteExportAudio_WithoutExportFolderDoesNothing()
        {
            RecordingPurge.DeleteExportAudio(AudioFolder, 1);

            // A missing export folder causes no error and is not created.
            Assert.False(Directory.Exists(Path.Combine(AudioFolder, "audio_export")));
        }

        private static double SleepTime(int Hour, DateTime Now)
        {
            // Looks GetSleepTime up by its parameter types, so a fixed Now can be passed in.
            MethodInfo GetSleepTime = typeof(RecordingPurge).GetMethod("GetSleepTime", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(int), typeof(DateTime) }, null);
            return (double)GetSleepTime.Invoke(null, new object[] { Hour, Now });
        }

        [Fact]
        public void Timer_FiresJustAfterTheNextPurgeHour()
        {
            DateTime Now = new DateTime(2024, 5, 1, 2, 30, 0);

            // Later today
            Assert.Equal(TimeSpan.FromMinutes(30).TotalMilliseconds + 1000, SleepTime(3, Now));
            // The hour has passed, or is now: tomorrow
            Assert.Equal(TimeSpan.FromHours(23.5).TotalMilliseconds + 1000, SleepTime(2, Now));
            // At exactly 02:00 the hour counts as reached, so the wait is a full day plus one
            // second.
            Assert.Equal(TimeSpan.FromDays(1).TotalMilliseconds + 1000, SleepTime(2, new DateTime(2024, 5, 1, 2, 0, 0)));
        }
    }
}
