using System.Reflection;
using Lidgren.Network;

namespace SlapNetwork.SerializationImpl {
    /// <summary>
    /// Reads and writes one public field of a message through its value serializer.
    /// </summary>
    internal class FieldSerializer : ISerializer {
        FieldInfo field;
        IValueSerializer serializer;

        public FieldSerializer(FieldInfo field, IValueSerializer serializer) {
            this.field = field;
            this.serializer = serializer;
        }

        public void Serialize(object data, NetBuffer msg, MessageMeta meta) {
            serializer.Write(field.GetValue(data), msg, meta);
        }

        public void Deserialize(object target, NetBuffer msg, MessageMeta meta) {
            field.SetValue(target, serializer.Read(msg, meta));
        }
    }

    /// <summary>
    /// Always written; read only while bits remain, so an older sender may leave the field out.
    /// </summary>
    internal class OptionalSerializer : ISerializer {
        ISerializer serializer;

        public OptionalSerializer(ISerializer serializer) {
            this.serializer = serializer;
        }

        public void Serialize(object data, NetBuffer msg, MessageMeta meta) {
            serializer.Serialize(data, msg, meta);
        }

        public void Deserialize(object target, NetBuffer msg, MessageMeta meta) {
            if (msg.Position < msg.LengthBits) {
                serializer.Deserialize(target, msg, meta);
            }
        }
    }

    /// <summary>
    /// The field is on the wire only when the connection's version is within the inclusive range.
    /// </summary>
    internal class VersionSerializer : ISerializer {
        int minVersion;
        int maxVersion;
        ISerializer serializer;

        public VersionSerializer(int min, int max, ISerializer serializer) {
            minVersion = min;
            maxVersion = max;
            this.serializer = serializer;
        }

        public void Serialize(object data, NetBuffer msg, MessageMeta meta) {
            if (meta.version >= minVersion && meta.version <= maxVersion) {
                serializer.Serialize(data, msg, meta);
            }
        }

        public void Deserialize(object target, NetBuffer msg, MessageMeta meta) {
            if (meta.version >= minVersion && meta.version <= maxVersion) {
                serializer.Deserialize(target, msg, meta);
            }
        }
    }
}
