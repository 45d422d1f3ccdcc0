// Stand-in for GuerrillaNtp.NtpClient.
// Written from the project's callers only (TimeSynch.cs): it is built from a server address and
// port, queried once inside a using block, and any exception counts as a failed sync.
// A plain SNTP client (RFC 4330) over UDP.
using System;
using System.Net;
using System.Net.Sockets;

namespace GuerrillaNtp
{
    public class NtpClient : IDisposable
    {
        // A query that gets no answer in this time throws a SocketException (TimedOut).
        private const int ReceiveTimeoutMs = 1000;

        private readonly Socket socket;

        public NtpClient(IPAddress host, int port)
        {
            socket = new Socket(host.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.ReceiveTimeout = ReceiveTimeoutMs;
            socket.Connect(new IPEndPoint(host, port));
        }

        public NtpPacket Query()
        {
            byte[] request = new byte[48];
            // LI 0, version 4, mode 3 (client).
            request[0] = 0x23;
            DateTime sent = DateTime.UtcNow;
            NtpPacket.WriteTimestamp(request, 40, sent);
            socket.Send(request);

            byte[] response = new byte[160];
            int received = socket.Receive(response);
            DateTime arrived = DateTime.UtcNow;

            return NtpPacket.FromResponse(request, response, received, arrived);
        }

        public void Dispose()
        {
            socket.Close();
        }
    }
}
