/*
 * Decrypts data and makes SHA-1 signatures over UTF-8 text with the RSA private key of an X.509
 * certificate. The signing helpers all go through GetSignedBytes and return the signature as raw
 * bytes, Latin-1 text or Base64. The RSA provider is read from the certificate on first use and
 * cached on the instance.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System;

namespace LANNERIX.Client.Common
{
    public class ClientPrivateKey
    {
        /// <summary>
        /// The lock is static, so the first-use setup of every instance waits on this one object.
        /// </summary>
        private static readonly object _lock = new object();
        private Encoding _Encoding;
        private X509Certificate2 _X509Certificate2;
        private RSACryptoServiceProvider _RSACryptoServiceProvider;

        public ClientPrivateKey(X509Certificate2 cert)
        {
            _Encoding = new UTF8Encoding();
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
                // The outer check skips locking once the provider is cached. The inner check stops
                // a thread that waited on the lock from reading the key again. If the certificate
                // has no private key, the field stays null and the fetch is repeated on each call.
                if (_RSACryptoServiceProvider == null)
                    lock (_lock)
                        if (_RSACryptoServiceProvider == null)
                            _RSACryptoServiceProvider = (RSACryptoServiceProvider)X509Certificate2.PrivateKey;
                return _RSACryptoServiceProvider;
            }
        }

        public string CertificateKey
        {
            // The certificate's hash as a hex string.
            get { return X509Certificate2.GetCertHashString(); }
        }

        public byte[] Decrypt(byte[] encryptedMessage)
        {
            return CryptoProvider.Decrypt(encryptedMessage, RSACryptoServiceProvider);
        }

        public byte[] DecryptFromBase64(string sBase64)
        {
            return Decrypt(Convert.FromBase64String(sBase64));
        }

        public byte[] GetSignedBytes(string data)
        {
            // The text is hashed as UTF-8, while ServerPublicKey.Verify hashes ASCII, so the two
            // agree only for ASCII text.
            return RSACryptoServiceProvider.SignData(_Encoding.GetBytes(data), new SHA1CryptoServiceProvider());
        }

        public string GetSignedString(string data)
        {
            // Signature bytes are arbitrary, so each byte becomes one Latin-1 character and the
            // string turns back into the same bytes.
            return Encoding.GetEncoding("iso-8859-1").GetString(GetSignedBytes(data));
        }

        public string GetSignedStringBase64(string data)
        {
            return Convert.ToBase64String(GetSignedBytes(data));
        }

        public string GetSignature64(params string[] lValues)
        {
            // The values are joined with commas before signing, so ("abc", "7") signs the text
            // "abc,7".
            return GetSignedStringBase64(String.Join(",", lValues));
        }
    }
    }
