/*
 * Checks that Export.Calls joins the wave files of a call list into one export file. The
 * constructor makes a unique audio folder with a 2024 subfolder, and Dispose deletes it
 * recursively along with a file placed beside it. WriteWave fills files with silent 8 kHz 16-bit
 * mono audio of a given length, so the sample count of the joined file shows which inputs were
 * included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using Trunking_Recorder;
using Xunit;

namespace TrunkingRecorder.Tests
{
    public class ExportTests : IDisposable
    {
        private readonly string AudioFolder = Path.Combine(Path.GetTempPath(), "tr-export-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Sits in the temp folder, one level above AudioFolder, so "/media/../outside.wav" points
        /// at it.
        /// </summary>
        private readonly string OutsideFile = Path.Combine(Path.GetTempPath(), "outside.wav");

        public ExportTests()
        {
            Directory.CreateDirectory(Path.Combine(AudioFolder, "2024"));
        }

        public void Dispose()
        {
            Directory.Delete(AudioFolder, true);
            File.Delete(OutsideFile);
        }

        private void WriteWave(string relative, int samples)
        {
            using (WaveFileWriter writer = new WaveFileWriter(Path.Combine(AudioFolder, relative), new WaveFormat(8000, 16, 1)))
            {
                // 16-bit mono uses 2 bytes per sample: 8000 samples are 16000 bytes, one second at
                // 8 kHz.
                writer.Write(new byte[samples * 2], 0, samples * 2);
            }
        }

        [Fact]
        public void Calls_JoinsWaveFilesAndSkipsPathsOutsideTheAudioFolder()
        {
            // The space in the name is matched below by the URL-encoded "call%201.wav".
            WriteWave(Path.Combine("2024", "call 1.wav"), 8000);
            WriteWave(Path.Combine("2024", "call2.wav"), 4000);
            File.WriteAllText(OutsideFile, "not audio");

            WebServer.CallData calls = new WebServer.CallData
            {
                data = new List<WebServer.CallItem>
                {
                    new WebServer.CallItem { AudioFilename = "/media/2024/call2.wav" },
                    new WebServer.CallItem { AudioFilename = "/media/../outside.wav" },
                    new WebServer.CallItem { AudioFilename = "/media/2024/call%201.wav" },
                }
            };

            // Expected samples are 4000 from call2 plus 8000 from "call 1", which gives 12000. The
            // outside file adds nothing because it is skipped.
            Export.Results result = new Export().Calls(calls, "picked", AudioFolder);

            Assert.Equal(Export.exportsuccess.True, result.success);
            // The export path is returned as a /media URL. Backslashes are replaced so the check
            // also holds for Windows separators.
            Assert.Equal("/media/audio_export/picked.wav", result.exportpath.Replace('\\', '/'));
            using (WaveFileReader reader = new WaveFileReader(Path.Combine(AudioFolder, "audio_export", "picked.wav")))
            {
                Assert.Equal(12000, reader.SampleCount);
            }
        }

        [Fact]
        public void Calls_WithAnEmptyAudioFolderExportsUnderTheCurrentFolder()
        {
            WriteWave("call.wav", 800);
            string Current = Directory.GetCurrentDirectory();
            // The current directory is process-wide, so it is restored in finally. An empty audio
            // folder must then resolve to this folder.
            Directory.SetCurrentDirectory(AudioFolder);
            try
            {
                WebServer.CallData calls = new WebServer.CallData
                {
                    data = new List<WebServer.CallItem> { new WebServer.CallItem { AudioFilename = "/media/call.wav" } }
                };

                Export.Results result = new Export().Calls(calls, "picked", "");

                Assert.Equal(Export.exportsuccess.True, result.success);
                Assert.Equal("/media/audio_export/picked.wav", result.exportpath.Replace('\\', '/'));
            }
            finally
            {
                Directory.SetCurrentDirectory(Current);
            }
        }
    }
}
