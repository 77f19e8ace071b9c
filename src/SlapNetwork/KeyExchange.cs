using System.Security.Cryptography;
using System.Text;

namespace SlapNetwork
{
    /// <summary>
    /// Elliptic-curve Diffie-Hellman (P-256): both sides send their public key and derive the same
    /// secret, which keys an AES cryptor with the IV the other side chose.
    /// </summary>
    public class KeyExchange
    {
        ECDiffieHellman keys = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        public byte[] GetPublicKey()
        {
            return keys.PublicKey.ExportSubjectPublicKeyInfo();
        }

        public ICryptor GetCryptor(byte[] publicKey, byte[] iv)
        {
            using (var other = ECDiffieHellman.Create())
            {
                other.ImportSubjectPublicKeyInfo(publicKey, out _);
                return new AesCryptor(keys.DeriveKeyFromHash(other.PublicKey, HashAlgorithmName.SHA256), iv);
            }
        }

        /// <summary>
        /// AES-256 in CBC mode with PKCS7 padding.
        /// </summary>
        class AesCryptor : ICryptor
        {
            Aes aes = Aes.Create();
            byte[] secret;
            byte[] iv;

            public AesCryptor(byte[] secret, byte[] iv)
            {
                this.secret = secret;
                this.iv = iv;
                aes.Key = secret;
            }

            public byte[] GetIV()
            {
                return iv;
            }

            public byte[] GetSecret()
            {
                return secret;
            }

            public byte[] Encrypt(byte[] data)
            {
                return Encrypt(data, 0, data.Length);
            }

            public byte[] Encrypt(byte[] data, int start, int len)
            {
                return aes.EncryptCbc(new System.ReadOnlySpan<byte>(data, start, len), iv);
            }

            public byte[] Decrypt(byte[] data)
            {
                return Decrypt(data, 0, data.Length);
            }

            public byte[] Decrypt(byte[] data, int start, int len)
            {
                return aes.DecryptCbc(new System.ReadOnlySpan<byte>(data, start, len), iv);
            }

            public byte[] EncryptString(string data)
            {
                return Encrypt(Encoding.UTF8.GetBytes(data));
            }

            public string DecryptString(byte[] data)
            {
                return Encoding.UTF8.GetString(Decrypt(data));
            }

            public void Dispose()
            {
                aes.Dispose();
            }
        }
    }

    /// <summary>
    /// A public signing key (ECDSA, SubjectPublicKeyInfo) that checks a signature over data.
    /// </summary>
    public class DataSignPublic : System.IDisposable
    {
        ECDsa key = ECDsa.Create();

        public static DataSignPublic Load(byte[] publicKey)
        {
            var sign = new DataSignPublic();
            sign.key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return sign;
        }

        public bool Verify(byte[] data, byte[] signature)
        {
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }

        public void Dispose()
        {
            key.Dispose();
        }
    }

    /// <summary>
    /// Random keys of letters and digits from the system's cryptographic generator.
    /// </summary>
    public static class KeyGenerator
    {
        const string Chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public static string GetUniqueKey(int size)
        {
            var result = new StringBuilder(size);
            for (int i = 0; i < size; i++)
            {
                result.Append(Chars[RandomNumberGenerator.GetInt32(Chars.Length)]);
            }
            return result.ToString();
        }

        /// <summary>
        /// A key whose length lies between minSize and maxSize, both included.
        /// </summary>
        public static string GetUniqueKey(int minSize, int maxSize)
        {
            return GetUniqueKey(RandomNumberGenerator.GetInt32(minSize, maxSize + 1));
        }
    }
}
