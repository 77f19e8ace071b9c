/*
 * Value serializers for floats, strings, endpoints, lists and arrays, plus two wrappers that
 * encrypt one field or a whole type depending on the connection's version. The scalar serializers
 * call Lidgren's NetBuffer read and write directly and are shared through a static Instance.
 * ListSerializer and ArraySerializer write a variable-length count, then hand each element to an
 * element serializer; when reading, they check that count against the bits left. The encrypting
 * wrappers serialize into a temporary buffer and encrypt it into the message, reversing this on
 * read whenever MessageMeta.version is within their range.
 */
using System;
using System.Collections.Generic;

using Lidgren.Network;

namespace SlapNetwork.SerializationImpl {
    internal class FloatSerializer : IValueSerializer {
        public static readonly FloatSerializer Instance = new FloatSerializer();

        public object Read(NetBuffer msg, MessageMeta meta) {
            return msg.ReadFloat();
        }

        /// <summary>
        /// value must be a boxed float; any other boxed type, even a double, makes the unboxing
        /// cast throw InvalidCastException.
        /// </summary>
        public void Write(object value, NetBuffer msg, MessageMeta meta) {
            msg.Write((float)value);
        }
    }

    internal class StringSerializer : IValueSerializer {
        public static readonly StringSerializer Instance = new StringSerializer();

        public object Read(NetBuffer msg, MessageMeta meta) {
            return msg.ReadString();
        }

        public void Write(object value, NetBuffer msg, MessageMeta meta) {
            msg.Write((string)value);
        }
    }

    internal class IPEndPointSerializer : IValueSerializer {
        public static readonly IPEndPointSerializer Instance = new IPEndPointSerializer();

        public object Read(NetBuffer msg, MessageMeta meta) {
            return msg.ReadIPEndPoint();
        }

        public void Write(object value, NetBuffer msg, MessageMeta meta) {
            msg.Write((System.Net.IPEndPoint)value);
        }
    }

    /// <summary>
    /// Reads and writes List&lt;T&gt; as a count followed by each element, using the element
    /// serializer passed to the constructor.
    /// </summary>
    internal class ListSerializer<T> : IValueSerializer {
        IValueSerializer serializer;

        public ListSerializer(IValueSerializer serializer) {
            this.serializer = serializer;
        }

        public object Read(NetBuffer msg, MessageMeta meta) {
            int length = msg.ReadVariableInt32();
            // Rejects a negative count and any count above the unread bits, assuming at least one
            // bit per element, so a corrupt prefix cannot allocate a huge list. With LengthBits
            // 800 and Position 96, 704 bits remain, so a count of 705 throws and 704 passes.
            if (length < 0 || length > msg.LengthBits - msg.Position) {
                throw new SerializeException("Invalid list length: " + length);
            }
            List<T> result = new List<T>(length);

            for (int i = 0; i < length; i++) {
                // Elements get the same meta, so version and encryption rules apply inside them
                // too.
                result.Add((T)serializer.Read(msg, meta));
            }

            return result;
        }

        public void Write(object value, NetBuffer msg, MessageMeta meta) {
            List<T> list = (List<T>)value;

            // The count goes first so Read can size the list before reading any element.
            msg.WriteVariableInt32(list.Count);

            for (int i = 0; i < list.Count; i++) {
                serializer.Write(list[i], msg, meta);
            }
        }
    }

    /// <summary>
    /// Uses the same layout as ListSerializer, so a T[] and a List&lt;T&gt; holding the same items
    /// produce identical bytes.
    /// </summary>
    internal class ArraySerializer<T> : IValueSerializer {
        IValueSerializer serializer;

        public ArraySerializer(IValueSerializer serializer) {
            this.serializer = serializer;
        }

        public object Read(NetBuffer msg, MessageMeta meta) {
            int length = msg.ReadVariableInt32();
            if (length < 0 || length > msg.LengthBits - msg.Position) {
                throw new SerializeException("Invalid array length: " + length);
            }
            T[] result = new T[length];

            for(int i = 0; i < length; i++) {
                result[i] = (T)serializer.Read(msg, meta);
            }

            return result;
        }

        public void Write(object value, NetBuffer msg, MessageMeta meta) {
            T[] array = (T[])value;

            msg.WriteVariableInt32(array.Length);

            for (int i = 0; i < array.Length; i++) {
                serializer.Write(array[i], msg, meta);
            }
        }
    }

    /// <summary>
    /// Wraps one field's serializer. Within the inclusive range minVersion to maxVersion, that
    /// field's bytes are encrypted as their own block; outside it, they are read and written
    /// directly.
    /// </summary>
    internal class CryptedFieldSerializer : ISerializer {
        ISerializer serializer;
        int minVersion;
        int maxVersion;

        public CryptedFieldSerializer(ISerializer serializer, int min, int max) {
            this.serializer = serializer;
            minVersion = min;
            maxVersion = max;
        }

        void DoDeserialize(object target, NetBuffer msg, MessageMeta meta) {
            serializer.Deserialize(target, msg, meta);
        }

        void DoSerialize(object data, NetBuffer msg, MessageMeta meta) {
            serializer.Serialize(data, msg, meta);
        }

        public void Deserialize(object target, NetBuffer msg, MessageMeta meta) {
            // With min 3 and max Int32.MaxValue, version 3 takes the decrypting path, while
            // version 2 reads the field straight from msg.
            if(meta.version >= minVersion && meta.version <= maxVersion) {
                // Throwing here stops an in-range field from being read as though it were
                // unencrypted.
                if(meta.cryptor == null) {
                    throw new SerializeException("Expected cryptor");
                }
                
                // The decrypted bytes land in a temporary buffer from MessageUtils that the using
                // block releases, and the wrapped serializer reads from it instead of msg.
                using(var data = MessageUtils.Instance.Temp()) {
                    MessageUtils.ReadEncrypted(msg, data.Buffer, meta.cryptor);
                    DoDeserialize(target, data.Buffer, meta);
                }
            } else {
                DoDeserialize(target, msg, meta);
            }
        }

        public void Serialize(object data, NetBuffer msg, MessageMeta meta) {
            if(meta.version >= minVersion && meta.version <= maxVersion) {
                if(meta.cryptor == null) {
                    throw new SerializeException("Expected cryptor");
                }

                // The field is written completely into the temporary buffer first, and only then
                // is that buffer encrypted into msg.
                using(var data1 = MessageUtils.Instance.Temp()) {
                    DoSerialize(data, data1.Buffer, meta);
                    MessageUtils.WriteEncryped(msg, data1.Buffer, meta.cryptor);
                }
            } else {
                DoSerialize(data, msg, meta);
            }
        }
    }

    /// <summary>
    /// Holds a type's whole field list and runs it inside one encrypted block, so per-field
    /// wrappers in that list still apply within the block.
    /// </summary>
    internal class CryptedSerializer : ISerializer { //encrypted type, all props are encrypted.
        List<ISerializer> serializers;
        int minVersion;
        int maxVersion;

        public CryptedSerializer(List<ISerializer> serializers, int min, int max) {
            this.serializers = serializers;
            minVersion = min;
            maxVersion = max;
        }

        void DoDeserialize(object target, NetBuffer msg, MessageMeta meta) {
            int len = serializers.Count;
            // Runs the field serializers in list order. DoSerialize uses the same order, which
            // keeps reader and writer aligned.
            for(int i = 0;i < len;i++) {
                serializers[i].Deserialize(target, msg, meta);
            }
        }

        void DoSerialize(object data, NetBuffer msg, MessageMeta meta) {
            int len = serializers.Count;
            for(int i = 0;i < len;i++) {
                serializers[i].Serialize(data, msg, meta);
            }
        }

        public void Deserialize(object target, NetBuffer msg, MessageMeta meta) {
            if(meta.version >= minVersion && meta.version <= maxVersion) {
                if(meta.cryptor == null) {
                    throw new SerializeException("Expected cryptor");
                }

                using(var data = MessageUtils.Instance.Temp()) {
                    MessageUtils.ReadEncrypted(msg, data.Buffer, meta.cryptor);
                    DoDeserialize(target, data.Buffer, meta);
                }
            } else {
                DoDeserialize(target, msg, meta);
            }
        }

        public void Serialize(object data, NetBuffer msg, MessageMeta meta) {
            if(meta.version >= minVersion && meta.version <= maxVersion) {
                if(meta.cryptor == null) {
                    throw new SerializeException("Expected cryptor");
                }

                // All fields are written into one temporary buffer and encrypted together, so a
                // reader must decrypt the whole block before it can read any field.
                using(var data1 = MessageUtils.Instance.Temp()) {
                    DoSerialize(data, data1.Buffer, meta);
                    MessageUtils.WriteEncryped(msg, data1.Buffer, meta.cryptor);
                }
            } else {
                DoSerialize(data, msg, meta);
            }
        }
    }
}
