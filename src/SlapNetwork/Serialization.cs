/*
 * Turns message types into wire form. A message class carries a ClientMessage or ServerMessage
 * attribute, whose enum value becomes a leading code byte, and TypeSerializer<T> writes the body.
 * A serializer for each message type is built on first use and cached under a lock. The Message
 * methods add that code byte, while the Type methods handle bare payloads with no code. Overloads
 * taking a NetConnection take their MessageMeta from the connection's Tag and fall back to version
 * 4 with no cryptor.
 */
using Lidgren.Network;
using Quatevik.Async;
using SlapNetwork.Messages;
using SlapNetwork.SerializationImpl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using static SlapNetwork.Serialization;

namespace SlapNetwork
{
    /// <summary>
    /// Marks a message as client-sent. Its enum value, cast to byte, is the code written before the
    /// payload.
    /// </summary>
    public class ClientMessageAttribute : Attribute
    {
        public Messages.ClientMessageType type;
        public ClientMessageAttribute(Messages.ClientMessageType type)
        {
            this.type = type;
        }
    }
    public class ServerMessageAttribute : Attribute
    {
        public Messages.ServerMessageType type;
        public ServerMessageAttribute(Messages.ServerMessageType type)
        {
            this.type = type;
        }
    }
    public class OptionalAttribute : Attribute
    {
    }

    /// <summary>
    /// max defaults to int.MaxValue, which leaves the upper bound open when only min is given.
    /// </summary>
    public class VersionAttribute : Attribute
    {
        public int minVersion;
        public int maxVersion;

        public VersionAttribute(int min, int max = int.MaxValue)
        {
            minVersion = min;
            maxVersion = max;
        }
    }

    /// <summary>
    /// The parameterless form sets the range from 0 to int.MaxValue.
    /// </summary>
    public class CryptedAttribute : Attribute
    {
        public int minVersion;
        public int maxVersion;

        public CryptedAttribute()
        {
            minVersion = 0;
            maxVersion = int.MaxValue;
        }

        public CryptedAttribute(int min, int max = int.MaxValue)
        {
            minVersion = min;
            maxVersion = max;
        }
    }

    public class SerializeException : Exception
    {
        public SerializeException(string msg) : base(msg)
        {
        }
    }

    /// <summary>
    /// Context passed through to every TypeSerializer write and read. cryptor is null unless one is
    /// supplied.
    /// </summary>
    public struct MessageMeta
    {
        public int version;
        public ICryptor cryptor;

        public MessageMeta(int version, ICryptor cryptor = null)
        {
            this.version = version;
            this.cryptor = cryptor;
        }
    }

    public static class Serialization
    {
        class MsgSerializer
        {
            byte code;
            IValueSerializer serializer;
            public MsgSerializer(byte code, IValueSerializer serializer)
            {
                this.code = code;
                this.serializer = serializer;
            }
            /// <summary>
            /// ClientMessageAttribute is checked first, so a type carrying both attributes is coded
            /// as a client message. The lookup passes false and ignores inherited attributes, so
            /// each message class needs its own attribute, or a plain Exception is thrown.
            /// </summary>
            static MsgSerializer Create<T>(out bool isClient) where T : new()
            {
                var type = typeof(T);
                var clientMsg = type.GetCustomAttribute<ClientMessageAttribute>(false);
                byte writebyte;
                if (clientMsg != null)
                {
                    writebyte = (byte)clientMsg.type;
                    isClient = true;
                }
                else
                {
                    var serverMsg = type.GetCustomAttribute<ServerMessageAttribute>(false);
                    if (serverMsg != null)
                    {
                        writebyte = (byte)serverMsg.type;
                        isClient = false;
                    }
                    else
                    {
                        throw new Exception("Type " + type + " must have MessageType attribute to be serialized");
                    }
                }
                var serializer = TypeSerializer<T>.Instance;
                return new MsgSerializer(writebyte, serializer);
            }

            public static MsgSerializer Create<T>() where T : new()
            {
                bool isClient;
                return Create<T>(out isClient);
            }
            

            public void Write(object data, NetBuffer msg, MessageMeta meta)
            {
                msg.Write(this.code);
                serializer.Write(data, msg, meta);
            }

            /// <summary>
            /// Reads only the payload, so msg must already be positioned past the code byte that
            /// Write emitted.
            /// </summary>
            public object Read(NetBuffer msg, MessageMeta meta)
            {
                return serializer.Read(msg, meta);
            }
        }
        /// <summary>
        /// Cache keyed by message type; access is guarded by locking the dictionary itself.
        /// </summary>
        static Dictionary<Type, MsgSerializer> Serializers = new Dictionary<Type, MsgSerializer>();

        private static MsgSerializer GetSerializer<T>() where T : new()
        {
            var type = typeof(T);
            lock (Serializers)
            {
                MsgSerializer ret;
                // Lookup and creation both run under the lock, so concurrent first calls for one
                // type build a single serializer.
                if (!Serializers.TryGetValue(type, out ret))
                {
                    Serializers[type] = ret = MsgSerializer.Create<T>();
                }
                return ret;
            }
        }

        static MessageMeta GetSerializeMeta(NetConnection conn)
        {
            // Used when the connection's Tag is not an IConnectionData, including when Tag is
            // null.
            var meta = new MessageMeta(4, null);
            if (conn.Tag is IConnectionData cd)
            {
                meta = cd.GetMessageMeta();
            }
            return meta;
        }

        public static void RegisterType<T>() where T : new()
        {
            TypeSerializer<T>.Register();
        }

        public static NetOutgoingMessage SerializeMessage<T>(NetPeer peer, T data, MessageMeta meta) where T : new()
        {
            var ser = GetSerializer<T>();
            // The message is created from the given peer, ready to be sent through it.
            var msg = peer.CreateMessage();
            ser.Write(data, msg, meta);
            return msg;
        }
        public static NetOutgoingMessage SerializeMessage<T>(NetPeer peer, T data, NetConnection target) where T : new()
        {
            var meta = GetSerializeMeta(target);
            return SerializeMessage<T>(peer, data, meta);
        }

        public static T DeserializeMessage<T>(NetBuffer msg, MessageMeta meta) where T : new()
        {
            var ser = GetSerializer<T>();
            return (T)ser.Read(msg, meta);
        }

        public static T DeserializeMessage<T>(NetBuffer msg, NetConnection sender) where T : new()
        {
            var meta = GetSerializeMeta(sender);
            return DeserializeMessage<T>(msg, meta);
        }

        /// <summary>
        /// Bypasses the message cache and needs no message attribute on T, so no code byte is read.
        /// Transactions uses this for response payloads.
        /// </summary>
        public static T DeserializeType<T>(NetBuffer msg, MessageMeta meta) where T : new()
        {
            var ser = TypeSerializer<T>.Instance;
            return (T)ser.Read(msg, meta);
        }

        public static T DeserializeType<T>(NetBuffer msg, NetConnection sender) where T : new()
        {
            var meta = GetSerializeMeta(sender);
            return DeserializeType<T>(msg, meta);
        }


        public static void SerializeType<T>(NetBuffer msg, T data, MessageMeta meta) where T : new()
        {
            var ser = TypeSerializer<T>.Instance;
            ser.Write(data, msg, meta);
        }

        /// <summary>
        /// Same as the MessageMeta overload, but the meta comes from the target connection.
        /// </summary>
        public static void SerializeType<T>(NetBuffer msg, T data, NetConnection target) where T : new()
        {
            var meta = GetSerializeMeta(target);
            var ser = TypeSerializer<T>.Instance;
            ser.Write(data, msg, meta);
        }
    }
}
