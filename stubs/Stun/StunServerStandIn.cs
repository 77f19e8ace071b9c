// Stand-in for the STUN server that the network code asks at its "stun-server" setting (an outside server, not in src):
// a UDP socket on this machine that answers each RFC 5389 binding request with the sender's address in
// XOR-MAPPED-ADDRESS, the way a public STUN server tells a client its public address.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stun
{
    public sealed class StunServerStandIn
    {
        const int BindingRequest = 0x0001;
        const int BindingResponse = 0x0101;
        const int XorMappedAddress = 0x0020;
        const uint MagicCookie = 0x2112A442;

        static readonly Dictionary<IPEndPoint, StunServerStandIn> running = new Dictionary<IPEndPoint, StunServerStandIn>();

        readonly Socket socket;

        StunServerStandIn(IPEndPoint at)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Other processes on this machine may answer at the same address; any of them gives the same answer.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(at);
            new Thread(Run) { IsBackground = true, Name = "STUN server stand-in" }.Start();
        }

        // Starts the server at this address for the rest of the process, or gives the one already running there.
        public static StunServerStandIn Start(IPEndPoint at)
        {
            lock (running)
            {
                if (!running.TryGetValue(at, out StunServerStandIn server))
                {
                    running[at] = server = new StunServerStandIn(at);
                }
                return server;
            }
        }

        void Run()
        {
            var request = new byte[1500];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(request, ref from);
                }
                catch (SocketException)
                {
                    // An ICMP "port unreachable" for an earlier answer; the socket goes on.
                    continue;
                }
                if (length < 20 || Read16(request, 0) != BindingRequest || Read32(request, 4) != MagicCookie)
                {
                    continue;
                }
                var sender = (IPEndPoint)from;
                socket.SendTo(Answer(request, sender), sender);
            }
        }

        // Header (type, length 12, the request's cookie and transaction id) and one XOR-MAPPED-ADDRESS attribute.
        static byte[] Answer(byte[] request, IPEndPoint sender)
        {
            var reply = new byte[32];
            Write16(reply, 0, BindingResponse);
            Write16(reply, 2, 12);
            Buffer.BlockCopy(request, 4, reply, 4, 16);
            Write16(reply, 20, XorMappedAddress);
            Write16(reply, 22, 8);
            reply[25] = 1;
            Write16(reply, 26, sender.Port ^ (int)(MagicCookie >> 16));
            byte[] address = sender.Address.MapToIPv4().GetAddressBytes();
            for (int i = 0; i < 4; i++)
            {
                reply[28 + i] = (byte)(address[i] ^ request[4 + i]);
            }
            return reply;
        }

        static int Read16(byte[] b, int pos)
        {
            return (b[pos] << 8) | b[pos + 1];
        }

        static uint Read32(byte[] b, int pos)
        {
            return ((uint)Read16(b, pos) << 16) | (uint)Read16(b, pos + 2);
        }

        static void Write16(byte[] b, int pos, int value)
        {
            b[pos] = (byte)(value >> 8);
            b[pos + 1] = (byte)value;
        }
    }
}
