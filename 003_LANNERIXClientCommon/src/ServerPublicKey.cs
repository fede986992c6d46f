/*
 * Checks SHA-1 signatures and encrypts outgoing data with the RSA public key of a server's X.509
 * certificate. Strings are GZip-compressed before they are encrypted; byte arrays are encrypted as
 * given. The result is returned as Base64. The RSA provider is read from the certificate on first
 * use and cached, with the same double-checked lock used for the client key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Ionic.Zlib;

namespace LANNERIX.Client.Common
{
    public class ServerPublicKey
    {
        private static readonly object _lock = new object();

        private X509Certificate2 _X509Certificate2;
        private RSACryptoServiceProvider _RSACryptoServiceProvider;
        /// <summary>
        /// A single hash instance is created for each object and reused by every Verify call.
        /// </summary>
        private SHA1CryptoServiceProvider _SHA1Provider = new SHA1CryptoServiceProvider();

        public ServerPublicKey(X509Certificate2 cert)
        {
            _X509Certificate2 = cert;
        }

        private X509Certificate2 X509Certificate2
        {
            get { return _X509Certificate2; }
        }

        private RSACryptoServiceProvider RSACryptoServiceProvider
        {
            get
            {
                if (_RSACryptoServiceProvider == null)
                    lock (_lock)
                        if (_RSACryptoServiceProvider == null)
                            _RSACryptoServiceProvider = (RSACryptoServiceProvider)X509Certificate2.PublicKey.Key;
                return _RSACryptoServiceProvider;
            }
        }

        public bool Verify(string data, string signature64)
        {
            // The data is hashed as ASCII, so any non-ASCII character becomes '?' before hashing.
            // The signature must be valid Base64, or Convert throws a FormatException.
            return RSACryptoServiceProvider.VerifyData(Encoding.ASCII.GetBytes(data), _SHA1Provider, Convert.FromBase64String(signature64));
        }

        public string EncryptToBase64(string data)
        {
            using (var outputStream = new MemoryStream())
            {
                // The GZip stream must be disposed before ToArray so that its trailer reaches the
                // buffer. ToArray still works after the MemoryStream has been closed.
                using (GZipStream compress = new GZipStream(outputStream, CompressionMode.Compress))
                {
                    var bytes = Encoding.UTF8.GetBytes(data);
                    compress.Write(bytes, 0, bytes.Length);
                }
                return EncryptToBase64(outputStream.ToArray());
            }
        }
        /// <summary>
        /// Unlike the string overload, this one does not compress, so the receiver gets exactly
        /// these bytes after decryption.
        /// </summary>
        public string EncryptToBase64(byte[] data)
        {
            return Convert.ToBase64String(Encrypt(data));
        }

        public byte[] Encrypt(byte[] secretMessage)
        {
            return CryptoProvider.Encrypt(secretMessage, RSACryptoServiceProvider);
        }
    }
}
