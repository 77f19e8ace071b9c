/*
 * Splits byte arrays into 1024-byte chunks, sends them over Lidgren on one sequence channel, and
 * puts them back together on the receiving side. InitiateFileTransfer sends the header at once and
 * queues a Sender. UpdateFileSenders has to be called again and again until it returns false, and
 * each call pushes up to 16 chunks per file. Every incoming message on the channel goes to
 * HandleFileTransfer, which tracks receivers by sender endpoint and transfer id and passes each
 * completed FileReceiver to onReceived. Senders and receivers each have their own lock, so these
 * calls may come from different threads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Lidgren.Network;
using SlapNetwork.Messages.Common;

namespace SlapNetwork.Impl
{
    /// <summary>
    /// Sends files in chunks on sequence channel 10 and puts received ones back together. Each
    /// message is a kind byte and a transfer id, then a FileHeader (kind 0) or one chunk (kind 1).
    /// </summary>
    public class FileTransfer
    {
        public const int Channel = 10;
        const int ChunkLength = 1024;
        /// <summary>
        /// A file therefore moves at most 16 × 1024 = 16384 bytes per UpdateFileSenders call.
        /// </summary>
        const int ChunksPerUpdate = 16;
        const byte HeaderKind = 0;
        const byte ChunkKind = 1;

        class Sender
        {
            public NetConnection target;
            public short id;
            public byte[] data;
            /// <summary>
            /// Counts bytes, not chunks.
            /// </summary>
            public int sent;
        }

        NetPeer peer;
        Action<FileReceiver> onReceived;
        List<Sender> senders = new List<Sender>();
        /// <summary>
        /// Keyed first by endpoint, because transfer ids are unique only per sending FileTransfer.
        /// </summary>
        Dictionary<IPEndPoint, Dictionary<short, FileReceiver>> receivers = new Dictionary<IPEndPoint, Dictionary<short, FileReceiver>>();
        /// <summary>
        /// Increments as a short, so ids repeat after 65536 transfers.
        /// </summary>
        short nextId;

        public FileTransfer(NetPeer peer, Action<FileReceiver> onReceived)
        {
            this.peer = peer;
            this.onReceived = onReceived;
        }

        public void InitiateFileTransfer(NetConnection target, string mimeType, string tag, byte[] data)
        {
            var sender = new Sender { target = target, data = data };
            lock (senders)
            {
                // The id is taken inside the lock, so two concurrent calls never get the same one.
                sender.id = nextId++;
                senders.Add(sender);
            }
            var msg = peer.CreateMessage();
            msg.Write(HeaderKind);
            msg.Write(sender.id);
            // The hash of the whole array travels in the header, so the receiver's GetResult can
            // check the reassembled bytes.
            var header = new FileHeader(data.Length, ChunkLength, mimeType, tag, MessageUtils.Hash(data));
            Serialization.SerializeType(msg, header, new MessageMeta(0));
            target.SendMessage(msg, NetDeliveryMethod.ReliableOrdered, Channel);
        }

        /// <summary>
        /// Sends the next chunks of every file; true while any file still has chunks to send.
        /// </summary>
        public bool UpdateFileSenders()
        {
            lock (senders)
            {
                // Walks backwards so that RemoveAt(i) does not skip the next sender.
                for (int i = senders.Count - 1; i >= 0; i--)
                {
                    var sender = senders[i];
                    for (int n = 0; n < ChunksPerUpdate && sender.sent < sender.data.Length; n++)
                    {
                        // A 2500-byte file goes out as 1024, 1024 and 452 bytes, all in one call,
                        // after which sent is 2500 and the sender is removed.
                        int len = Math.Min(ChunkLength, sender.data.Length - sender.sent);
                        var chunk = new byte[len];
                        Buffer.BlockCopy(sender.data, sender.sent, chunk, 0, len);
                        var msg = peer.CreateMessage();
                        msg.Write(ChunkKind);
                        msg.Write(sender.id);
                        MessageUtils.WriteBytes(msg, chunk);
                        sender.target.SendMessage(msg, NetDeliveryMethod.ReliableOrdered, Channel);
                        sender.sent += len;
                    }
                    // An empty array sends no chunks and is dropped on the first update.
                    if (sender.sent >= sender.data.Length)
                    {
                        senders.RemoveAt(i);
                    }
                }
                return senders.Count > 0;
            }
        }

        public void HandleFileTransfer(NetIncomingMessage msg)
        {
            // The kind and id are read in the same order InitiateFileTransfer and
            // UpdateFileSenders write them.
            byte kind = msg.ReadByte();
            short id = msg.ReadInt16();
            FileReceiver done = null;
            lock (receivers)
            {
                Dictionary<short, FileReceiver> fromSender;
                if (!receivers.TryGetValue(msg.SenderEndPoint, out fromSender))
                {
                    receivers[msg.SenderEndPoint] = fromSender = new Dictionary<short, FileReceiver>();
                }
                FileReceiver receiver;
                if (kind == HeaderKind)
                {
                    // A header always starts a fresh receiver and replaces any earlier one with
                    // the same id from that endpoint.
                    fromSender[id] = receiver = new FileReceiver(Serialization.DeserializeType<FileHeader>(msg, new MessageMeta(0)));
                }
                else if (!fromSender.TryGetValue(id, out receiver) || !receiver.Add(MessageUtils.ReadBytes(msg)))
                {
                    // A chunk for an unknown id, or one that would overrun the declared size, is
                    // dropped without any error.
                    return;
                }
                // A header that declares size 0 completes straight away.
                if (receiver.Complete)
                {
                    fromSender.Remove(id);
                    done = receiver;
                }
            }
            if (done != null)
            {
                // Called outside the lock, so a slow handler does not hold up other incoming
                // messages.
                onReceived(done);
            }
        }

        /// <summary>
        /// Drops the files being sent to or received from that endpoint.
        /// </summary>
        public void HandleDisconnect(IPEndPoint remote)
        {
            lock (senders)
            {
                senders.RemoveAll(s => s.target.RemoteEndPoint.Equals(remote));
            }
            lock (receivers)
            {
                receivers.Remove(remote);
            }
        }
    }

    /// <summary>
    /// A file being received: its header and the bytes so far.
    /// </summary>
    public class FileReceiver
    {
        /// <summary>
        /// Allocated at the declared size, and chunks are appended in arrival order, which depends
        /// on the ReliableOrdered delivery on the sending side.
        /// </summary>
        byte[] data;
        int received;

        public FileReceiver(FileHeader header)
        {
            Header = header;
            data = new byte[header.size];
        }

        public FileHeader Header { get; private set; }

        public bool Complete { get { return received >= data.Length; } }

        /// <summary>
        /// False when the chunk would run past the size the header gave.
        /// </summary>
        public bool Add(byte[] chunk)
        {
            // With a size of 2500 and 2048 bytes already received, a 1024-byte chunk gives 3072 >
            // 2500 and is refused, leaving the data unchanged.
            if (received + chunk.Length > data.Length)
            {
                return false;
            }
            Buffer.BlockCopy(chunk, 0, data, received, chunk.Length);
            received += chunk.Length;
            return true;
        }

        /// <summary>
        /// The file, once it is complete and matches the hash the sender gave.
        /// </summary>
        public byte[] GetResult()
        {
            // Recomputes the hash on every call and throws instead of handing back partial or
            // mismatched data.
            if (!Complete || !MessageUtils.BytesEqual(MessageUtils.Hash(data), Header.hash))
            {
                throw new InvalidOperationException("File " + Header.tag + " is incomplete or corrupt");
            }
            return data;
        }
    }
}
