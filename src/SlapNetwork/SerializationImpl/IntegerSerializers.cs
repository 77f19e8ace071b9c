/*
 * Fixed IValueSerializer singletons that move boxed byte, byte-array, short, int and long values
 * through a Lidgren NetBuffer. Each Write unboxes with a direct cast, so the object must be
 * exactly that type; e.g. a boxed int given to Int64Serializer throws InvalidCastException. Each
 * Read returns a boxed value of the same type. No serializer here uses MessageMeta, and nothing in
 * the stream records which serializer wrote a value, so reads must pair with writes by type.
 */
using Lidgren.Network;

namespace SlapNetwork.SerializationImpl {
    internal class ByteSerializer : IValueSerializer {
        /// <summary>
        /// Holds no state, so this one shared instance serves every field of this type.
        /// </summary>
        public static readonly ByteSerializer Instance = new ByteSerializer();

        public object Read(NetBuffer msg, MessageMeta meta) {
            return msg.ReadByte();
        }

        public void Write(object value, NetBuffer msg, MessageMeta meta) {
            msg.Write((byte)value);
        }
    }

    /// <summary>
    /// Length-prefixed, the layout of MessageUtils.WriteBytes.
    /// </summary>
    internal class ByteArraySerializer : IValueSerializer {
        public static readonly ByteArraySerializer Instance = new ByteArraySerializer();

        public object Read(NetBuffer msg, MessageMeta meta) {
            return MessageUtils.ReadBytes(msg);
        }

        public void Write(object value, NetBuffer msg, MessageMeta meta) {
            MessageUtils.WriteBytes(msg, (byte[])value);
        }
    }

    internal class Int16Serializer : IValueSerializer {
        public static readonly Int16Serializer Instance = new Int16Serializer();

        public object Read(NetBuffer msg, MessageMeta meta) {
            return msg.ReadInt16();
        }

        public void Write(object value, NetBuffer msg, MessageMeta meta) {
            msg.Write((short)value);
        }
    }

    internal class Int32Serializer : IValueSerializer {
        public static readonly Int32Serializer Instance = new Int32Serializer();

        public object Read(NetBuffer msg, MessageMeta meta) {
            return msg.ReadInt32();
        }

        public void Write(object value, NetBuffer msg, MessageMeta meta) {
            msg.Write((int)value);
        }
    }

    internal class Int64Serializer : IValueSerializer {
        public static readonly Int64Serializer Instance = new Int64Serializer();

        public object Read(NetBuffer msg, MessageMeta meta) {
            return msg.ReadInt64();
        }

        public void Write(object value, NetBuffer msg, MessageMeta meta) {
            msg.Write((long)value);
        }
    }
}
