/*
 * Builds serializers for message types by reflection and keeps a shared table of value
 * serializers. The static constructor seeds that table with primitives, strings and endpoints. A
 * TypeSerializer turns each public instance field into a FieldSerializer from the table, wrapping
 * it for Optional, Version and Crypted attributes, and TypeSerializer<T> runs that list to read or
 * write a T. Creating TypeSerializer<T> adds T, List<T> and T[] to the table, so a type must be
 * set up before any type whose fields use it.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

using Lidgren.Network;

namespace SlapNetwork.SerializationImpl {
    internal class TypeSerializer {
        static Dictionary<Type, IValueSerializer> ValueSerializers = new Dictionary<Type, IValueSerializer>();

        /// <summary>
        /// One call adds three entries; a later call for the same T overwrites all three.
        /// </summary>
        protected static void RegisterSerializer<T>(IValueSerializer serializer) {
            ValueSerializers[typeof(T)] = serializer;
            ValueSerializers[typeof(List<T>)] = new ListSerializer<T>(serializer);
            ValueSerializers[typeof(T[])] = new ArraySerializer<T>(serializer);
        }

        static TypeSerializer() {
            // byte is registered by hand so that byte[] maps to ByteArraySerializer;
            // RegisterSerializer<byte> would have replaced that with ArraySerializer<byte>.
            ValueSerializers[typeof(byte)] = ByteSerializer.Instance;
            ValueSerializers[typeof(byte[])] = ByteArraySerializer.Instance;
            ValueSerializers[typeof(List<byte>)] = new ListSerializer<byte>(ByteSerializer.Instance);
            
            RegisterSerializer<short>(Int16Serializer.Instance);
            RegisterSerializer<int>(Int32Serializer.Instance);
            RegisterSerializer<long>(Int64Serializer.Instance);
            RegisterSerializer<float>(FloatSerializer.Instance);
            RegisterSerializer<string>(StringSerializer.Instance);
            RegisterSerializer<System.Net.IPEndPoint>(IPEndPointSerializer.Instance);
        }

        protected List<ISerializer> props = new List<ISerializer>();

        public TypeSerializer(List<ISerializer> props) {
            this.props = props;
        }

        /// <summary>
        /// Returns null for an unregistered type, because TryGetValue leaves result at its default.
        /// </summary>
        public static IValueSerializer GetValueSerializer(Type type) {
            IValueSerializer result;
            ValueSerializers.TryGetValue(type, out result);
            return result;
        }

        static List<ISerializer> GetSerializers(Type type) {
            var res = new List<ISerializer>();

            // Only public instance fields are read, so properties and non-public fields never
            // reach the wire.
            foreach(FieldInfo info in type.GetFields(BindingFlags.Public | BindingFlags.Instance)) {
                var subtype = info.FieldType;
                var quickFind = GetValueSerializer(subtype);
                if(quickFind != null) {
                    // Wrappers nest in a fixed order: FieldSerializer inside Optional, inside
                    // Version, inside Crypted. With all three attributes present, encryption is
                    // outermost and the optional handling innermost.
                    ISerializer result = new FieldSerializer(info, quickFind);

                    if(info.GetCustomAttribute<OptionalAttribute>() != null) {
                        result = new OptionalSerializer(result);
                    }

                    var ver = info.GetCustomAttribute<VersionAttribute>();
                    if(ver != null) {
                        result = new VersionSerializer(ver.minVersion, ver.maxVersion, result);
                    }

                    var crypt = info.GetCustomAttribute<CryptedAttribute>();
                    if(crypt != null) {
                        result = new CryptedFieldSerializer(result, crypt.minVersion, crypt.maxVersion);
                    }

                    res.Add(result);
                } else {
                    // An unregistered field type fails here, when the serializer is built, not
                    // when a message is sent.
                    throw new NotImplementedException("Unimplemented type: " + subtype);
                }
            }

            // A class-level Crypted attribute replaces the whole list with a single
            // CryptedSerializer over every field.
            var typeCrypted = type.GetCustomAttribute<CryptedAttribute>();
            if(typeCrypted != null) {
                res = new List<ISerializer> {
                    new CryptedSerializer(res, typeCrypted.minVersion, typeCrypted.maxVersion)
                };
            }

            return res;
        }

        public TypeSerializer(Type type) : this(GetSerializers(type)) {
            
        }
    }

    internal class TypeSerializer<T> : TypeSerializer, IValueSerializer where T : new() {
        public static TypeSerializer<T> Instance = new TypeSerializer<T>();

        /// <summary>
        /// base(typeof(T)) builds the field list before T is registered. A field of type T,
        /// List&lt;T&gt; or T[] inside T itself is therefore not found, and construction throws
        /// NotImplementedException.
        /// </summary>
        public TypeSerializer() : base(typeof(T)) {
            //Register ourselves
            RegisterSerializer<T>(this);
        }

        public T Deserialize(NetBuffer msg, MessageMeta meta) {
            // For a struct T the value is boxed here, so the field serializers fill the boxed copy
            // that is then unboxed and returned.
            object result = new T();
            int len = props.Count;
            for(int i = 0;i < len;i++) {
                props[i].Deserialize(result, msg, meta);
            }

            return (T)result;
        }

        public object Read(NetBuffer msg, MessageMeta meta) {
            return Deserialize(msg, meta);
        }

        public void Serialize(T obj, NetBuffer msg, MessageMeta meta) {
            object result = obj;
            int len = props.Count;
            for(int i = 0;i < len;i++) {
                props[i].Serialize(result, msg, meta);
            }
        }
        
        public void Write(object value, NetBuffer msg, MessageMeta meta) {
            Serialize((T)value, msg, meta);
        }

        /// <summary>
        /// Reading Instance runs the static initializer if it has not run yet, which constructs the
        /// serializer and registers T. The null check creates a new one only if Instance has been
        /// set to null.
        /// </summary>
        public static void Register() {
            if(Instance == null) {
                Instance = new TypeSerializer<T>();
            }
        }
    }
}
