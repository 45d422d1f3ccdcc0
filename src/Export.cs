/*
 * Joins the audio of a chosen list of calls into one MP3 or WAV file in an audio_export folder
 * under the audio output folder. Calls turns each call's /media/ URL into a file path, drops paths
 * outside the folder, reverses the order and removes duplicates. It then cleans the output name,
 * creates the folder and lets CombineAudioFiles pick the MP3 or WAV combiner from the first file's
 * extension. The combiner writes the file and sets the shared ExportResults status and absolute
 * path, and Calls turns that path into a /media/ URL. Status is True when every input was used,
 * Partial when some were, and False when none were.
 */
using log4net;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using static Trunking_Recorder.WebServer;

namespace Trunking_Recorder
{
    class Export
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This result object is shared by Calls and both combiners, and it is what Calls returns.
        /// </summary>
        Results ExportResults = new Results();

        public enum exportsuccess { False = 0, True = 1, Partial = 2 };

        public Results Calls(CallData CallList, string Outputfile, string AudioOutputFolder)
        {
            /// <summary>
            /// Function exports the relative call audio paths from WebServer.CallData and saves a combined file
            /// of all the files in same folder.
            /// </summary>
            List<string> InputFiles = new List<string>();
            // Each AudioFilename is a URL: "/media/" is removed and the rest URL-decoded, so
            // "/media/a/b%20c.mp3" becomes the file "a/b c.mp3" under the audio folder.
            foreach (var call in CallList.data)
            {
                // get filename path
                string CALLPATH = Path.Combine(AudioOutputFolder, HttpUtility.UrlDecode(call.AudioFilename.Replace("/media/", "")));
                // Decoded names can contain ".." segments, so each full path is checked to stay
                // under the audio folder before it is used.
                if (!IsInsideFolder(CALLPATH, AudioOutputFolder))
                {
                    log.Error(string.Format("Skipping file during export since it is outside the audio folder: {0}", CALLPATH));
                    continue;
                }
                InputFiles.Add(CALLPATH);
            }
            // Sort so the very newest calls are at bottom
            InputFiles.Reverse();
            // Remove duplicates incase of overlap from clicking multple times
            InputFiles = InputFiles.Distinct().ToList();

            // The output name is filtered before it is joined into the export path.
            Outputfile = FileProcessing.FilterFilename(Outputfile);

            // Default export path is inside AudioFolder
            string RelativeExportPath = string.Format("audio_export/{0}", Outputfile);
            string AbsoluteExportPath = Path.Combine(AudioOutputFolder, RelativeExportPath);

            // Create the audio_export sub-folder if it does not exists
            string exportdir = Path.GetDirectoryName(AbsoluteExportPath);
            if (!Directory.Exists(exportdir))
            {
                log.Debug(string.Format("Creating export subfolder '{0}'", exportdir));
                try
                {
                    Directory.CreateDirectory(exportdir);
                }
                catch (Exception EX)
                {
                    log.Error(string.Format("Error creating export directory: {0}", EX.Message));
                    ExportResults.success = exportsuccess.False;
                    return ExportResults;
                }
            }

            try
            {
                // The extension is added by the combiner. An empty input list makes
                // CombineAudioFiles fail on its first element, and that failure, like any other
                // here, reaches the caller only as this generic InvalidOperationException.
                CombineAudioFiles(InputFiles.ToArray(), AbsoluteExportPath);
            }
            catch (Exception)
            {
                throw new InvalidOperationException("Error exporting call audio files");
            }


            // convert the generated absolute path to a relative valid for the webbrowser; with an
            // empty audio folder it is already relative
            if (AudioOutputFolder.Length > 0)
            {
                // The combiner stored an absolute path. For example, "D:\Audio\audio_export\x.mp3"
                // becomes "audio_export\x.mp3" after the folder prefix and leading separators are
                // removed, and then "/media/audio_export\x.mp3"; inner backslashes are kept. When
                // nothing was exported the stored path is "", so the result is "/media/" with
                // success False.
                ExportResults.exportpath = ExportResults.exportpath.Replace(AudioOutputFolder, "");
            }
            ExportResults.exportpath = ExportResults.exportpath.TrimStart(new Char[] { '\\', '/' });
            ExportResults.exportpath = string.Format("/media/{0}", ExportResults.exportpath);

            return ExportResults;
        }

        /// <summary>
        /// A separator is added to the base so "C:\Audio2\x" does not count as inside "C:\Audio".
        /// An empty folder means the current directory, the comparison ignores case, and any path
        /// that GetFullPath rejects returns false.
        /// </summary>
        internal static bool IsInsideFolder(string path, string folder)
        {
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only the first input's extension decides the format; inputs of the other type are
        /// skipped by the chosen combiner and make the result Partial.
        /// </summary>
        private void CombineAudioFiles(string[] inputFiles, string outputFilePath)
        {
            string fileext;

            // Find out what type of files we are exporting. Either all MP3 or all WAV (folder settings)
            fileext = Path.GetExtension(inputFiles[0]);

            // Append filetype to the filename for export
            if (fileext.Equals(".mp3", StringComparison.InvariantCultureIgnoreCase) == true)
            {
                outputFilePath =  string.Format("{0}.mp3", outputFilePath);
                MP3Combine(inputFiles, outputFilePath);
            }
            else if (fileext.Equals(".wav", StringComparison.InvariantCultureIgnoreCase) == true)
            {
                outputFilePath = string.Format("{0}.wav", outputFilePath);
                WAVCombine(inputFiles, outputFilePath);
            }
            else
            {
                log.Error(string.Format("Error exporting files, unknown file type: {0}", fileext));
                throw new InvalidOperationException("Unknown audio file types");
            }
        }

        /// <summary>
        /// Copies the MP3 frames byte for byte without decoding, so all inputs should share one
        /// encoding for the joined file to play evenly.
        /// </summary>
        private void MP3Combine(string[] inputFiles, string ExportFilePath)
        {
            FileStream outfile = File.Open(ExportFilePath, FileMode.Create);
            int filecount = 0;

            try
            {
                foreach (string filename in inputFiles)
                {
                    if (Path.GetExtension(filename).Equals(".mp3", StringComparison.InvariantCultureIgnoreCase) == false)
                    {
                        log.Error(string.Format("Skipping file during export since it's not a MP3 file: {0}", filename));
                        continue;
                    }

                    // A file that fails to read is skipped and does not count. Any frames already
                    // written from it are cut from the output.
                    long FileStart = outfile.Position;
                    try
                    {
                        if (File.Exists(filename))
                        {
                            using (Mp3FileReader reader = new Mp3FileReader(filename))
                            {
                                // Only an ID3v2 tag found while the output is still empty is
                                // written, so the result holds at most one leading tag. If that
                                // file then fails, the truncation empties the output and the next
                                // file's tag can be written.
                                if (outfile.Position == 0 && reader.Id3v2Tag != null)
                                {
                                    outfile.Write(reader.Id3v2Tag.RawData, 0, reader.Id3v2Tag.RawData.Length);
                                }
                                Mp3Frame frame;
                                while ((frame = reader.ReadNextFrame()) != null)
                                {
                                    outfile.Write(frame.RawData, 0, frame.RawData.Length);
                                }

                                filecount++;
                            }
                        }
                        else
                        {
                            log.Error(string.Format("Skipping file during export since it does not exist: {0}", filename));
                        }
                    } 
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Skipping file during export since it could not be read: {0} Error: {1}", filename, ex.Message));
                        outfile.SetLength(FileStart);
                    }

                }
            }
            finally
            {
                if (outfile != null)
                {
                    outfile.Dispose();
                }

                // The count compares against all inputs, including skipped non-MP3 or missing
                // ones; for example three inputs with one missing give filecount 2 and Partial.
                if (filecount == 0)
                {
                    ExportResults.success = exportsuccess.False;
                    ExportResults.exportpath = "";
                } 
                else if (filecount == inputFiles.Count())
                {
                    ExportResults.success = exportsuccess.True;
                    ExportResults.exportpath = ExportFilePath;
                }
                else
                {
                    ExportResults.success = exportsuccess.Partial;
                    ExportResults.exportpath = ExportFilePath;
                }
            }
        }

        /// <summary>
        /// The first readable WAV sets the output format, and later files whose WaveFormat differs
        /// are skipped. A read error here is not caught per file: finally still disposes the writer
        /// and records the status, and then the exception reaches Calls.
        /// </summary>
        private void WAVCombine(string[] inputFiles, string ExportFilePath)
        {
            // The audio is copied in 1024-byte blocks, and only the number of bytes actually read
            // is written each time.
            byte[] bytes = new byte[1024];
            WaveFileWriter outfile = null;
            int filecount = 0;

            try
            {
                foreach (string filename in inputFiles)
                {
                    if (Path.GetExtension(filename).Equals(".wav", StringComparison.InvariantCultureIgnoreCase) == false)
                    {
                        log.Error(string.Format("Skipping file during export since it's not a WAV file: {0}", filename));
                        continue;
                    }

                    if (File.Exists(filename))
                    {
                        using (WaveFileReader reader = new WaveFileReader(filename))
                        {
                            if (outfile == null)
                            {
                                // The writer is created lazily, so no output file exists until one
                                // WAV is opened.
                                outfile = new WaveFileWriter(ExportFilePath, reader.WaveFormat);
                            }
                            else
                            {
                                if (reader.WaveFormat.Equals(outfile.WaveFormat) == false)
                                {
                                    log.Error(string.Format("Skipping file during export since it's using a different WAV format: {0}", filename));
                                    // Leaving the loop body here still disposes the reader through
                                    // its using block.
                                    continue;
                                }
                            }

                            int read;
                            while ((read = reader.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                outfile.Write(bytes, 0, read);
                            }

                            filecount++;
                        }
                    }
                    else
                    {
                        log.Error(string.Format("Skipping file during export since it does not exist: {0}", filename));
                    }
                }
            }
            finally
            {
                if (outfile != null)
                {
                    outfile.Dispose();
                }

                // As with MP3, every skipped input counts against the total, so one mismatched
                // format turns the status into Partial.
                if (filecount == 0)
                {
                    ExportResults.success = exportsuccess.False;
                    ExportResults.exportpath = "";
                }
                else if (filecount == inputFiles.Count())
                {
                    ExportResults.success = exportsuccess.True;
                    ExportResults.exportpath = ExportFilePath;
                }
                else
                {
                    ExportResults.success = exportsuccess.Partial;
                    ExportResults.exportpath = ExportFilePath;
                }
            }
        }

        /// <summary>
        /// success is False, True or Partial, and exportpath is the absolute output path, or ""
        /// when nothing was written, until Calls rewrites it as a /media/ URL.
        /// </summary>
        public class Results
        {
            public exportsuccess success { get; set; }
            public string exportpath { get; set; }
        }
    }
}
