/*
 * Finds the public IPv4 endpoint a UDP socket is seen from by sending STUN binding requests to one
 * fixed server and parsing the reply. Query runs the blocking SyncQuerySingle up to three times on
 * a JobRunner worker and settles its job from there. Each attempt builds a 20-byte header with a
 * fresh transaction ID, sends it, then polls the same socket for up to half a second for a
 * matching response, whose attributes ReadMappedAddress walks with the big-endian helpers. The
 * socket is shared with the caller, so any other datagram arriving during the wait is read and
 * dropped.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Quatevik.Async;
using SlapNetwork.STUN.Message;

namespace SlapNetwork.STUN
{
    /// <summary>
    /// Asks a STUN server (RFC 5389 binding request) for the public address of a UDP socket. The
    /// server is the "stun-server" setting (host:port), else this machine's port 3478.
    /// </summary>
    public static class STUNUtils
    {
        public struct Result
        {
            public IPEndPoint publicIp;
        }

        /// <summary>
        /// Written at bytes 4 to 7 of every request, and also the XOR key for XOR-MAPPED-ADDRESS.
        /// </summary>
        const int MagicCookie = 0x2112A442;
        const int Attempts = 3;
        /// <summary>
        /// 500000 µs is 0.5 s per attempt, so Query gives up after about 1.5 s.
        /// </summary>
        const int WaitMicroseconds = 500000;

        /// <summary>
        /// Parsed once, when the class is first used, so a later change to the setting has no
        /// effect here.
        /// </summary>
        static readonly IPEndPoint Server = IPEndPoint.Parse(NetworkSettings.Get("stun-server", "127.0.0.1:3478"));

        /// <summary>
        /// Runs on a worker thread, a few attempts; fails with a STUNException when none answers.
        /// </summary>
        public static Job<Result> Query(Socket socket)
        {
            // The whole loop runs inside the worker, so an exception from SendTo or Poll rejects
            // the job instead of reaching the caller.
            return new Job<Result>((resolve, reject) => JobRunner.Run(() =>
            {
                try
                {
                    for (int i = 0; i < Attempts; i++)
                    {
                        Result res;
                        if (SyncQuerySingle(socket, out res))
                        {
                            resolve(res);
                            return;
                        }
                    }
                    reject(new STUNException("No answer from STUN server " + Server));
                }
                catch (Exception e)
                {
                    reject(e);
                }
            }));
        }

        /// <summary>
        /// One binding request, waiting up to half a second for its response.
        /// </summary>
        public static bool SyncQuerySingle(Socket socket, out Result result)
        {
            result = default(Result);
            // Header layout: type (2 bytes), body length (2, left 0 since there are no
            // attributes), cookie (4), transaction ID (12).
            var request = new byte[20];
            WriteUInt16(request, 0, (int)STUN_MessageType.BindingRequest);
            WriteUInt32(request, 4, MagicCookie);
            // 12 of a new GUID's 16 bytes form the transaction ID, so a late reply to an earlier
            // attempt no longer matches.
            var transaction = Guid.NewGuid().ToByteArray();
            Buffer.BlockCopy(transaction, 0, request, 8, 12);
            socket.SendTo(request, Server);

            var buffer = new byte[1500];
            // A tick is 100 ns, so microseconds times 10 gives ticks: 500000 becomes 5,000,000
            // ticks, or 0.5 s.
            var deadline = DateTime.UtcNow.AddTicks(WaitMicroseconds * 10L);
            while (DateTime.UtcNow < deadline)
            {
                // Poll takes microseconds, so the remaining ticks are divided by 10. The value is
                // kept at 1 or more, because a negative timeout can mean an endless wait.
                if (!socket.Poll((int)Math.Max(1, (deadline - DateTime.UtcNow).Ticks / 10), SelectMode.SelectRead))
                {
                    continue;
                }
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int len;
                try
                {
                    // A receive error is skipped and the wait goes on until the deadline.
                    len = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                if (len >= 20 && ReadUInt16(buffer, 0) == (int)STUN_MessageType.BindingResponse && SameTransaction(buffer, transaction))
                {
                    // The body ends at 20 plus the header's length field, clipped to the bytes
                    // actually received.
                    result.publicIp = ReadMappedAddress(buffer, Math.Min(len, 20 + ReadUInt16(buffer, 2)));
                    return result.publicIp != null;
                }
            }
            return false;
        }

        static bool SameTransaction(byte[] buffer, byte[] transaction)
        {
            for (int i = 0; i < 12; i++)
            {
                if (buffer[8 + i] != transaction[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// XOR-MAPPED-ADDRESS (0x0020) if present, else MAPPED-ADDRESS (0x0001); IPv4 only.
        /// </summary>
        static IPEndPoint ReadMappedAddress(byte[] buffer, int end)
        {
            IPEndPoint mapped = null;
            // Each attribute is type (2 bytes), length (2), then a value padded to a multiple of
            // 4; e.g. length 5 moves pos on by 4 + 8 bytes.
            for (int pos = 20; pos + 4 <= end;)
            {
                int type = ReadUInt16(buffer, pos);
                int length = ReadUInt16(buffer, pos + 2);
                int value = pos + 4;
                if (value + length > end)
                {
                    break;
                }
                // Requires family byte 1 (IPv4) at value+1 and at least 8 value bytes; IPv6
                // entries are skipped.
                if (length >= 8 && buffer[value + 1] == 1 && (type == 0x0020 || type == 0x0001))
                {
                    bool xor = type == 0x0020;
                    // The port is XORed with the cookie's top 16 bits, 0x2112, and each address
                    // byte with the matching cookie byte, most significant first: i=0 uses 0x21
                    // and i=3 uses 0x42.
                    int port = ReadUInt16(buffer, value + 2) ^ (xor ? MagicCookie >> 16 : 0);
                    var address = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        address[i] = (byte)(buffer[value + 4 + i] ^ (xor ? MagicCookie >> (24 - 8 * i) : 0));
                    }
                    mapped = new IPEndPoint(new IPAddress(address), port);
                    // A plain MAPPED-ADDRESS is kept, but the walk goes on in case an XOR one
                    // follows.
                    if (xor)
                    {
                        return mapped;
                    }
                }
                pos = value + ((length + 3) & ~3);
            }
            return mapped;
        }

        static int ReadUInt16(byte[] buffer, int pos)
        {
            return (buffer[pos] << 8) | buffer[pos + 1];
        }

        static void WriteUInt16(byte[] buffer, int pos, int value)
        {
            buffer[pos] = (byte)(value >> 8);
            buffer[pos + 1] = (byte)value;
        }

        static void WriteUInt32(byte[] buffer, int pos, int value)
        {
            WriteUInt16(buffer, pos, value >> 16);
            WriteUInt16(buffer, pos + 2, value);
        }
    }
}
