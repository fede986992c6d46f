using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LANNERIX.Client.Common.Security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace LANNERIX.Client.Common
{
    /// <summary>
    /// One practice's client certificate in the machine's personal store, the security token it
    /// gets from the server and the server certificate that signs every response.
    /// </summary>
    public abstract class Certificate
    {
        private static readonly List<Certificate> _CurrentList = new List<Certificate>();

        private readonly object _lock = new object();
        private SecurityToken _CurrentToken;
        private ClientPrivateKey _ClientPrivateKey;
        private X509Certificate2 _NewClientCertificate;

        public static List<Certificate> CurrentList
        {
            get { return _CurrentList; }
        }

        public string PracticeKey { get; private set; }

        public abstract string RootCommonName { get; }
        public abstract string ApplicationKey { get; }
        public abstract X509Certificate2 ServerCertificate { get; }

        public abstract ICertificateToken GetCertificateToken();
        protected abstract int InstallClientCertificate(X509Store store, string sPracticeKey, string sOnlineID, string sPassword);

        protected Certificate(string sPracticeKey)
        {
            PracticeKey = sPracticeKey;
        }

        /// <summary>
        /// Asks the server for a new token when there is none yet or the last one has expired.
        /// </summary>
        public SecurityToken CurrentToken
        {
            get
            {
                lock (_lock)
                {
                    if (_CurrentToken == null || _CurrentToken.ExpirationDate <= DateTime.Now)
                        _CurrentToken = new SecurityToken(this, GetCertificateToken());
                    return _CurrentToken;
                }
            }
        }

        public void ResetCurrentToken()
        {
            lock (_lock)
            {
                _CurrentToken = null;
            }
        }

        public ClientPrivateKey ClientPrivateKey
        {
            get
            {
                lock (_lock)
                {
                    if (_ClientPrivateKey == null)
                        _ClientPrivateKey = new ClientPrivateKey(FindClientCertificate());
                    return _ClientPrivateKey;
                }
            }
        }

        public ServerPublicKey ServerPublicKey
        {
            get { return new ServerPublicKey(ServerCertificate); }
        }

        public bool VerifySignedData(string sUnsignedData, string sSignedData)
        {
            return ServerPublicKey.Verify(sUnsignedData, sSignedData);
        }

        public bool VerifySignedData(byte[] rgbServerCertificate, string sUnsignedData, string sSignedData)
        {
            return new ServerPublicKey(new X509Certificate2(rgbServerCertificate)).Verify(sUnsignedData, sSignedData);
        }

        protected string GetClientCommonName(string sPracticeKey)
        {
            return string.Format("{0}.{1}", sPracticeKey, RootCommonName);
        }

        /// <summary>
        /// Installs a new client certificate for this practice in the machine's personal store and
        /// returns the status the server answered.
        /// </summary>
        public int InstallClientCertificate(string sOnlineID, string sPassword)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                int iStatus = InstallClientCertificate(store, PracticeKey, sOnlineID, sPassword);

                if (_NewClientCertificate != null && store.Certificates.Contains(_NewClientCertificate))
                {
                    // Mono's store keeps no private key, so the key is also kept in a key container
                    // named by the certificate hash, where FindClientCertificate looks for it.
                    RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(GetKeyContainer(_NewClientCertificate, CspProviderFlags.UseMachineKeyStore));
                    rsa.ImportParameters(((RSA)_NewClientCertificate.PrivateKey).ExportParameters(true));
                    rsa.PersistKeyInCsp = true;

                    // An earlier certificate of this practice is superseded by the new one.
                    string sClientCommonName = GetClientCommonName(PracticeKey);
                    foreach (X509Certificate2 cert in store.Certificates.Cast<X509Certificate2>().ToList())
                    {
                        if (cert.GetNameInfo(X509NameType.SimpleName, false) == sClientCommonName && !cert.Equals(_NewClientCertificate))
                            store.Remove(cert);
                    }
                }

                return iStatus;
            }
            finally
            {
                store.Close();
            }
        }

        private X509Certificate2 FindClientCertificate()
        {
            string sClientCommonName = GetClientCommonName(PracticeKey);
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2 cert = store.Certificates
                    .Cast<X509Certificate2>()
                    .FirstOrDefault(o => o.GetNameInfo(X509NameType.SimpleName, false) == sClientCommonName);
                if (cert == null)
                    throw new Exception(string.Format("No client certificate is installed for {0}", sClientCommonName));

                if (!cert.HasPrivateKey)
                {
                    // A certificate of its own with the key, built from PFX bytes: under Mono a copy made
                    // with CopyWithPrivateKey shares state with the store's certificate and can lose the key.
                    RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(GetKeyContainer(cert, CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey));
                    byte[] rgbPfx = CreatePfx(DotNetUtilities.FromX509Certificate(cert), DotNetUtilities.GetRsaKeyPair(rsa).Private, PracticeKey);
                    cert = new X509Certificate2(rgbPfx, PracticeKey, X509KeyStorageFlags.Exportable);
                }
                return cert;
            }
            finally
            {
                store.Close();
            }
        }

        private static CspParameters GetKeyContainer(X509Certificate2 cert, CspProviderFlags flags)
        {
            return new CspParameters { KeyContainerName = cert.GetCertHashString(), Flags = flags };
        }

        /// <summary>
        /// Makes a new RSA key pair and a certificate for it signed by itself, and returns both as
        /// PFX bytes protected by sPassword.
        /// </summary>
        protected byte[] CreateSelfSignCertificatePfx(string sX500DistinguishedName, DateTime dtFrom, DateTime dtTo, string sPassword)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keyPair = generator.GenerateKeyPair();

            // Encoded as X500DistinguishedName encodes it, so the subject reads back as written.
            X509Name name = X509Name.GetInstance(Asn1Object.FromByteArray(new X500DistinguishedName(sX500DistinguishedName).RawData));

            X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();
            certificateGenerator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            certificateGenerator.SetIssuerDN(name);
            certificateGenerator.SetSubjectDN(name);
            certificateGenerator.SetNotBefore(dtFrom.ToUniversalTime());
            certificateGenerator.SetNotAfter(dtTo.ToUniversalTime());
            certificateGenerator.SetPublicKey(keyPair.Public);
            Org.BouncyCastle.X509.X509Certificate certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));

            byte[] rgbPfx = CreatePfx(certificate, keyPair.Private, sPassword);
            _NewClientCertificate = new X509Certificate2(rgbPfx, sPassword, X509KeyStorageFlags.Exportable);
            return rgbPfx;
        }

        private byte[] CreatePfx(Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricKeyParameter privateKey, string sPassword)
        {
            Pkcs12Store pfx = new Pkcs12StoreBuilder().Build();
            pfx.SetKeyEntry(PracticeKey, new AsymmetricKeyEntry(privateKey), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream ms = new MemoryStream())
            {
                pfx.Save(ms, sPassword.ToCharArray(), new SecureRandom());
                return ms.ToArray();
            }
        }
    }
}
