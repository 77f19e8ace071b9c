/*
 * Plain data holders for networking: a peer message's sender and length, a server endpoint paired
 * with its public key, and texture bytes tagged with a MIME type. Each constructor only copies its
 * arguments.
 */
using System.Net;
using Quatevik.Async;
using UnityEngine;

namespace SlapNetwork
{
    public struct PeerMessageData
    {
        public IUser sender;
        public int length;

        public PeerMessageData(IUser sender, int length)
        {
            this.sender = sender;
            this.length = length;
        }
    }

    public struct ServerAddress
    {
        public IPEndPoint addr;
        public byte[] publicKey;

        public ServerAddress(IPEndPoint addr, byte[] publicKey)
        {
            this.addr = addr;
            this.publicKey = publicKey;
        }
    }

    public class TextureData
    {
        public string mimeType;
        public byte[] data;

        /// <summary>
        /// Leaves mimeType and data null.
        /// </summary>
        public TextureData()
        {

        }

        public TextureData(string mimeType, byte[] data)
        {
            this.mimeType = mimeType;
            this.data = data;
        }
    }
}
