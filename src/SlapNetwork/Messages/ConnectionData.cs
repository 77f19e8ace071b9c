/*
 * Holds a connection's protocol version and optional cryptor and bundles them as the MessageMeta
 * that serializers read to pick versioned and encrypted encodings.
 */
namespace SlapNetwork.Messages {
    public class ConnectionData : IConnectionData {
        public int Version { get; private set; }
        public ICryptor Cryptor { get; private set; }

        public MessageMeta GetMessageMeta() {
            return new MessageMeta(Version, Cryptor);
        }

        public ConnectionData(int version, ICryptor cryptor = null) {
            Version = version;
            Cryptor = cryptor;
        }
    }
}
