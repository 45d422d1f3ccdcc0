// Stand-in for GuerrillaNtp.NtpPacket.
// Written from the project's callers only (TimeSynch.cs reads CorrectionOffset, Stratum,
// Precision and RoundTripTime of the server's answer).
using System;
using System.Net;

namespace GuerrillaNtp
{
    public class NtpPacket
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Amount to add to the local clock to get the server's time.</summary>
        public TimeSpan CorrectionOffset { get; private set; }
        /// <summary>Time the request and answer spent on the network.</summary>
        public TimeSpan RoundTripTime { get; private set; }
        public int Stratum { get; private set; }
        /// <summary>Server clock precision as a power of two in seconds (for example -20).</summary>
        public int Precision { get; private set; }

        internal static NtpPacket FromResponse(byte[] request, byte[] response, int length, DateTime destination)
        {
            if (length < 48)
            {
                throw new ProtocolViolationException("NTP answer is too short");
            }
            if ((response[0] & 0x07) != 4)
            {
                throw new ProtocolViolationException("NTP answer is not in server mode");
            }
            // The server copies our transmit timestamp into its originate timestamp.
            for (int i = 0; i < 8; i++)
            {
                if (response[24 + i] != request[40 + i])
                {
                    throw new ProtocolViolationException("NTP answer does not match the request");
                }
            }

            // RFC 4330 section 5: T1 originate, T2 receive, T3 transmit, T4 destination.
            long t1 = ReadTimestamp(request, 40).Ticks;
            long t2 = ReadTimestamp(response, 32).Ticks;
            long t3 = ReadTimestamp(response, 40).Ticks;
            long t4 = destination.Ticks;

            return new NtpPacket {
                Stratum = response[1],
                Precision = (sbyte)response[3],
                CorrectionOffset = TimeSpan.FromTicks(((t2 - t1) + (t3 - t4)) / 2),
                RoundTripTime = TimeSpan.FromTicks((t4 - t1) - (t3 - t2))
            };
        }

        // NTP timestamps: 32-bit seconds since 1900 and a 32-bit fraction, big-endian.
        internal static DateTime ReadTimestamp(byte[] buffer, int offset)
        {
            ulong seconds = ((ulong)buffer[offset] << 24) | ((ulong)buffer[offset + 1] << 16) | ((ulong)buffer[offset + 2] << 8) | buffer[offset + 3];
            ulong fraction = ((ulong)buffer[offset + 4] << 24) | ((ulong)buffer[offset + 5] << 16) | ((ulong)buffer[offset + 6] << 8) | buffer[offset + 7];
            return Epoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + ((fraction * TimeSpan.TicksPerSecond) >> 32)));
        }

        internal static void WriteTimestamp(byte[] buffer, int offset, DateTime time)
        {
            ulong ticks = (ulong)(time - Epoch).Ticks;
            ulong seconds = ticks / TimeSpan.TicksPerSecond;
            ulong fraction = ((ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
            for (int i = 0; i < 4; i++)
            {
                buffer[offset + i] = (byte)(seconds >> (24 - 8 * i));
                buffer[offset + 4 + i] = (byte)(fraction >> (24 - 8 * i));
            }
        }
    }
}
