/*
 * Keeps a shared pool of Lidgren NetBuffers and offers static helpers for length-prefixed byte
 * arrays, MD5 hashes over concatenated inputs, byte-array comparison and encrypted payloads.
 * Temp() wraps a pooled buffer in a disposable struct, so a using block hands the buffer back when
 * it ends. GetFreeBuffer and RecycleBuffer both lock the queue, so one pool can serve several
 * threads. Encrypted data travels as a single length-prefixed blob: WriteBytes writes it and
 * ReadBytes reads it back before decryption.
 */
using Lidgren.Network;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace SlapNetwork
{
    public class MessageUtils
    {
        Queue<NetBuffer> MsgPool = new Queue<NetBuffer>();
        /// <summary>
        /// Dispose clears both fields after recycling, so a second Dispose on the same instance
        /// does nothing.
        /// </summary>
        public struct TempBuffer : IDisposable
        {
            MessageUtils utils;
            NetBuffer buffer;
            public TempBuffer(MessageUtils inst)
            {
                utils = inst;
                buffer = inst.GetFreeBuffer();
            }
            public NetBuffer Buffer { get { return buffer; } }

            public void Dispose()
            {
                if (utils != null && buffer != null)
                {
                    utils.RecycleBuffer(buffer);
                    buffer = null;
                    utils = null;
                }
            }
        }
        public TempBuffer Temp()
        {
            return new TempBuffer(this);
        }

        public NetBuffer GetFreeBuffer()
        {
            lock (MsgPool)
            {
                if (MsgPool.Count > 0)
                {
                    return MsgPool.Dequeue();
                }
            }
            // The lock covers only the dequeue. When the pool is empty a new buffer is allocated
            // outside it, so the pool grows only through RecycleBuffer.
            return new NetBuffer();
        }

        public void RecycleBuffer(NetBuffer buffer)
        {
            lock (MsgPool)
            {
                // Resetting length and read position lets a reused buffer start out empty for its
                // next writer.
                buffer.LengthBits = 0;
                buffer.Position = 0;
                MsgPool.Enqueue(buffer);
            }
        }

        public static void WriteBytes(NetBuffer buffer, byte[] data)
        {
            // The length goes out as a variable-length int ahead of the bytes. For example, a
            // 3-byte array takes one length byte plus 3 data bytes, and ReadBytes reads the same
            // layout back.
            buffer.WriteVariableInt32(data.Length);
            buffer.Write(data);
        }

        public static byte[] ReadBytes(NetBuffer buffer)
        {
            var len = buffer.ReadVariableInt32();
            return buffer.ReadBytes(len);
        }

        public static byte[] Hash(byte[] a)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(a);
            }
        }


        /// <summary>
        /// Hashes a followed by b, so swapping the arguments changes the result.
        /// </summary>
        public static byte[] Hash(byte[] a, byte[] b)
        {
            byte[] combined = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, combined, 0, a.Length);
            Buffer.BlockCopy(b, 0, combined, a.Length, b.Length);
            return Hash(combined);
        }

        public static byte[] Hash(string salt, string token)
        {
            // Salt and token are joined as text and then UTF-8 encoded, so the hash covers one
            // combined array.
            var combined = Encoding.UTF8.GetBytes(salt + token);
            return Hash(combined);
        }
        public static byte[] Concat(params byte[][] data)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                foreach (var datablob in data)
                {
                    buffer.Write(datablob, 0, datablob.Length);
                }
                return buffer.ToArray();
            }
        }

        public static byte[] Hash(params byte[][] data)
        {
            var buf = Concat(data);
            return Hash(buf);
        }

        /// <summary>
        /// Returns false when the lengths differ or at the first differing byte. Two empty arrays
        /// compare equal.
        /// </summary>
        public static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int t = 0; t < a.Length; t++)
            {
                if (a[t] != b[t])
                {
                    return false;
                }
            }
            return true;
        }

        public static void WriteEncryped(NetBuffer outMsg, NetBuffer buffer, ICryptor cryptor)
        {
            // Only the first LengthBytes of buffer.Data are encrypted, because Data can be larger
            // than the content written into it.
            var encrypted = cryptor.Encrypt(buffer.Data, 0, buffer.LengthBytes);
            WriteBytes(outMsg, encrypted);
        }

        public static void ReadEncrypted(NetBuffer inMsg, NetBuffer target, ICryptor cryptor)
        {
            var data = ReadBytes(inMsg);
            ReadEncrypted(data, target, cryptor);
        }

        public static void ReadEncrypted(byte[] data, NetBuffer target, ICryptor cryptor)
        {
            var encrypted = cryptor.Decrypt(data);
            // The read position is saved and then restored after the decrypted bytes are written,
            // so reading target continues from where it stood before.
            var old = target.Position;
            target.Write(encrypted);
            target.Position = old;
        }

        /// <summary>
        /// Process-wide instance; every caller that uses it shares one buffer queue.
        /// </summary>
        public static MessageUtils Instance = new MessageUtils();
    }
}
