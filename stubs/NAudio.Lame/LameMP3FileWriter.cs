// Stand-in for NAudio.Lame.LameMP3FileWriter.
// Written from the project's callers only (Recording.cs, RecordingDatabase.cs): a write-only
// stream that takes 16-bit PCM, encodes it to MP3 with the native LAME library and writes it,
// with the given ID3 tags, to a file. Dispose flushes the encoder and closes the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : Stream
    {
        // The same native library name that the program's Lame.cs imports. Under Mono,
        // NAudio.Lame.dll.config maps it to Debian's libmp3lame.so.0.
        private const string libname = "libmp3lame.64.dll";

        // LAME's MPEG_mode value for one channel.
        private const int MONO = 3;

        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr lame_init();
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int lame_set_in_samplerate(IntPtr gfp, int value);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int lame_set_num_channels(IntPtr gfp, int value);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int lame_set_brate(IntPtr gfp, int value);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int lame_set_mode(IntPtr gfp, int value);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int lame_set_bWriteVbrTag(IntPtr gfp, int value);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int lame_init_params(IntPtr gfp);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int lame_encode_buffer(IntPtr gfp, short[] buffer_l, short[] buffer_r, int nsamples, byte[] mp3buf, int mp3buf_size);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int nsamples, byte[] mp3buf, int mp3buf_size);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3buf, int size);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int lame_close(IntPtr gfp);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern void id3tag_init(IntPtr gfp);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern void id3tag_add_v2(IntPtr gfp);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern void id3tag_set_title(IntPtr gfp, [MarshalAs(UnmanagedType.LPStr)] string title);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern void id3tag_set_artist(IntPtr gfp, [MarshalAs(UnmanagedType.LPStr)] string artist);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern void id3tag_set_album(IntPtr gfp, [MarshalAs(UnmanagedType.LPStr)] string album);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern void id3tag_set_year(IntPtr gfp, [MarshalAs(UnmanagedType.LPStr)] string year);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern void id3tag_set_comment(IntPtr gfp, [MarshalAs(UnmanagedType.LPStr)] string comment);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int id3tag_set_genre(IntPtr gfp, [MarshalAs(UnmanagedType.LPStr)] string genre);
        [DllImport(libname, CallingConvention = CallingConvention.Cdecl)]
        private static extern int id3tag_set_fieldvalue(IntPtr gfp, [MarshalAs(UnmanagedType.LPStr)] string fieldvalue);

        // ID3v1 genre numbers to names; the program asks only for 101.
        public static Dictionary<int, string> Genres = new Dictionary<int, string>() {
            { 101, "Speech" }
        };

        private IntPtr gfp;
        private FileStream outStream;
        private readonly int channels;
        private readonly int blockAlign;
        private byte[] mp3buf = new byte[0];

        public LameMP3FileWriter(string path, WaveFormat fmt, int bitRateKbps, ID3TagData id3)
        {
            // This stub takes only 16-bit PCM, while the NAudio.Lame class also accepts 32-bit
            // IEEE float input and converts it itself.
            if (fmt.Encoding != WaveFormatEncoding.Pcm || fmt.BitsPerSample != 16 || fmt.Channels < 1 || fmt.Channels > 2)
            {
                throw new ArgumentException("Only 16-bit PCM input with 1 or 2 channels is supported", "fmt");
            }

            channels = fmt.Channels;
            blockAlign = fmt.BlockAlign;

            gfp = lame_init();
            if (gfp == IntPtr.Zero)
            {
                throw new InvalidOperationException("lame_init failed");
            }

            lame_set_in_samplerate(gfp, fmt.SampleRate);
            lame_set_num_channels(gfp, channels);
            lame_set_brate(gfp, bitRateKbps);
            if (channels == 1)
            {
                lame_set_mode(gfp, MONO);
            }
            // No Xing/Info frame: it would have to be rewritten at the start of the file when
            // the encoding ends. Constant bit rate files do not need it.
            lame_set_bWriteVbrTag(gfp, 0);

            if (id3 != null)
            {
                // LAME writes the ID3v2 tag before the first frame and the ID3v1 tag at the flush.
                id3tag_init(gfp);
                id3tag_add_v2(gfp);
                if (!string.IsNullOrEmpty(id3.Title))
                {
                    id3tag_set_title(gfp, id3.Title);
                }
                if (!string.IsNullOrEmpty(id3.Artist))
                {
                    id3tag_set_artist(gfp, id3.Artist);
                }
                if (!string.IsNullOrEmpty(id3.Album))
                {
                    id3tag_set_album(gfp, id3.Album);
                }
                if (!string.IsNullOrEmpty(id3.Year))
                {
                    id3tag_set_year(gfp, id3.Year);
                }
                if (!string.IsNullOrEmpty(id3.Comment))
                {
                    id3tag_set_comment(gfp, id3.Comment);
                }
                if (!string.IsNullOrEmpty(id3.Genre))
                {
                    id3tag_set_genre(gfp, id3.Genre);
                }
                if (!string.IsNullOrEmpty(id3.Subtitle))
                {
                    id3tag_set_fieldvalue(gfp, "TIT3=" + id3.Subtitle);
                }
            }

            if (lame_init_params(gfp) < 0)
            {
                lame_close(gfp);
                gfp = IntPtr.Zero;
                throw new InvalidOperationException("lame_init_params failed");
            }

            outStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Only whole sample blocks are encoded, and the bytes of a trailing partial block are
            // dropped. For example, with a blockAlign of 4 (16-bit stereo) and a count of 10,
            // samplesPerChannel is 2, so 8 bytes are encoded and 2 are lost. The NAudio.Lame class
            // instead keeps its input in an internal buffer across writes, so no bytes are
            // dropped.
            int samplesPerChannel = count / blockAlign;
            if (samplesPerChannel == 0)
            {
                return;
            }

            short[] pcm = new short[samplesPerChannel * channels];
            Buffer.BlockCopy(buffer, offset, pcm, 0, samplesPerChannel * blockAlign);

            // Worst case output size given in lame.h: 1.25 * samples + 7200.
            int size = samplesPerChannel + samplesPerChannel / 4 + 7200;
            if (mp3buf.Length < size)
            {
                mp3buf = new byte[size];
            }

            int written;
            if (channels == 1)
            {
                written = lame_encode_buffer(gfp, pcm, pcm, samplesPerChannel, mp3buf, mp3buf.Length);
            }
            else
            {
                written = lame_encode_buffer_interleaved(gfp, pcm, samplesPerChannel, mp3buf, mp3buf.Length);
            }
            if (written < 0)
            {
                throw new IOException(string.Format("LAME encoding failed ({0})", written));
            }
            outStream.Write(mp3buf, 0, written);
        }

        protected override void Dispose(bool disposing)
        {
            if (gfp != IntPtr.Zero)
            {
                try
                {
                    if (outStream != null)
                    {
                        if (mp3buf.Length < 7200)
                        {
                            mp3buf = new byte[7200];
                        }
                        int written = lame_encode_flush(gfp, mp3buf, mp3buf.Length);
                        if (written > 0)
                        {
                            outStream.Write(mp3buf, 0, written);
                        }
                    }
                }
                finally
                {
                    lame_close(gfp);
                    gfp = IntPtr.Zero;
                    if (outStream != null)
                    {
                        outStream.Dispose();
                        outStream = null;
                    }
                }
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }

        public override void Flush()
        {
            outStream.Flush();
        }

        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
