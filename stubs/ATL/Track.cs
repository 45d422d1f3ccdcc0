// Stand-in for ATL.Track of the audio tagging library the project names (z440.atl.core), which is not served here.
// Written from the project's callers only (src/CallImport.cs): the read-only members it uses, reading the tags and
// audio properties through TagLibSharp, and the length of MP3 audio by counting its frames with NAudio.
using System;
using System.Collections.Generic;
using System.IO;

namespace ATL
{
    /// <summary>
    /// The tags and the audio duration of one file, read when it is built.
    /// </summary>
    public class Track
    {
        /// <summary>
        /// Reads the file's tags and audio properties at once. The path may carry the long path prefix.
        /// A file TagLibSharp cannot read throws its exception.
        /// </summary>
        public Track(string path, bool load)
        {
            TagLib.File file = TagLib.File.Create(path);
            using (file)
            {
                TagLib.Tag tag = file.Tag;
                Title = tag.Title;
                if (string.IsNullOrEmpty(Title))
                {
                    Title = Path.GetFileNameWithoutExtension(path);
                }
                // ID3v2.3 keeps several values in one text separated by '/', and TagLibSharp splits them
                // there, so they are joined with '/' again to give the text as stored
                Artist = string.Join("/", tag.Performers);
                Composer = string.Join("/", tag.Composers);
                AlbumArtist = string.Join("/", tag.AlbumArtists);
                Comment = tag.Comment ?? "";
                DurationMs = file.Properties != null ? file.Properties.Duration.TotalMilliseconds : 0;

                AdditionalFields = new Dictionary<string, string>();
                TagLib.Id3v2.Tag id3v2 = file.GetTag(TagLib.TagTypes.Id3v2, false) as TagLib.Id3v2.Tag;
                if (id3v2 != null)
                {
                    // The user text field DSDP, its values joined by '\0' as they are stored
                    TagLib.Id3v2.UserTextInformationFrame dsdp = TagLib.Id3v2.UserTextInformationFrame.Get(id3v2, "DSDP", false);
                    if (dsdp != null)
                    {
                        AdditionalFields["DSDP"] = string.Join("\0", dsdp.Text);
                    }
                }
            }

            // TagLibSharp reckons an MP3 file's length from the bitrate of its first frame, which is
            // wrong when that frame is the LAME "Info" frame (a file 2.5 s long gives 1.5 s), so the
            // length of the frames is added up instead, leaving out such a Xing/Info frame
            if (file is TagLib.Mpeg.AudioFile)
            {
                using (FileStream stream = System.IO.File.OpenRead(path))
                {
                    NAudio.Wave.Id3v2Tag.ReadTag(stream);
                    double seconds = 0;
                    NAudio.Wave.Mp3Frame frame = NAudio.Wave.Mp3Frame.LoadFromStream(stream);
                    string firstFrame = frame != null ? System.Text.Encoding.ASCII.GetString(frame.RawData) : "";
                    if (firstFrame.Contains("Xing") || firstFrame.Contains("Info"))
                    {
                        frame = NAudio.Wave.Mp3Frame.LoadFromStream(stream, false);
                    }
                    while (frame != null)
                    {
                        seconds += (double)frame.SampleCount / frame.SampleRate;
                        frame = NAudio.Wave.Mp3Frame.LoadFromStream(stream, false);
                    }
                    DurationMs = seconds * 1000;
                }
            }
        }

        /// <summary>The title tag, or the file name without its extension when the file has none.</summary>
        public string Title { get; }

        /// <summary>The performers; "" when absent.</summary>
        public string Artist { get; }

        /// <summary>The composers; "" when absent.</summary>
        public string Composer { get; }

        /// <summary>The album artists; "" when absent.</summary>
        public string AlbumArtist { get; }

        /// <summary>The comment; "" when absent.</summary>
        public string Comment { get; }

        /// <summary>Length of the audio in milliseconds.</summary>
        public double DurationMs { get; }

        /// <summary>User text fields by description (only DSDP is read).</summary>
        public IDictionary<string, string> AdditionalFields { get; }
    }
}
