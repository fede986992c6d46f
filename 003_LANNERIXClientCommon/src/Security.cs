/*
 * Defines the records used to sign each use of a certificate token. A token record carries the
 * token, its expiry window and date, and the next use index. SecurityToken copies these from such
 * a record and pairs them with a Certificate. Each read of TokenUse builds a new signed record for
 * the current index. The index changes only through UpdateTokenUseIndex, so repeated reads sign
 * the same index until it is called.
 */
using System;

namespace LANNERIX.Client.Common
{
    namespace Security
    {
        public interface INextTokenUseIndex
        {
            int NextTokenUseIndex { get; }
        }
        public interface ICertificateToken : INextTokenUseIndex
        {
            string CertificateToken { get; }
            int CertificateTokenExpireWindow { get; }
            DateTime ExpirationDate { get; }
            string UnsignedData { get; }
            string SignedData { get; }
        }

        public interface ITokenUse
        {
            string CertificateToken { get; }
            int TokenUseIndex { get; }
            string Signature64 { get; }
        }
        internal class TokenUse : ITokenUse
        {
            public string CertificateToken { get; internal set; }
            public int TokenUseIndex { get; internal set; }
            public string Signature64 { get; internal set; }
        }


        public class SecurityToken : ICertificateToken
        {
            public Certificate Certificate { get; set; }
            public string CertificateToken { get; set; }
            public int CertificateTokenExpireWindow { get; set; }
            public DateTime ExpirationDate { get; set; }
            public int NextTokenUseIndex { get; private set; }
            public string UnsignedData { get; private set; }
            public string SignedData { get; private set; }

            /// <summary>
            /// Only four fields are copied. UnsignedData and SignedData are never assigned in this
            /// class, so they stay null.
            /// </summary>
            public SecurityToken(Certificate cert, ICertificateToken ctr)
            {
                Certificate = cert;
                CertificateToken = ctr.CertificateToken;
                CertificateTokenExpireWindow = ctr.CertificateTokenExpireWindow;
                ExpirationDate = ctr.ExpirationDate;
                NextTokenUseIndex = ctr.NextTokenUseIndex;
            }

            /// <summary>
            /// Takes the index from any INextTokenUseIndex source, which can be a new
            /// ICertificateToken.
            /// </summary>
            public void UpdateTokenUseIndex(INextTokenUseIndex ntui)
            {
                NextTokenUseIndex = ntui.NextTokenUseIndex;
            }

            public ITokenUse TokenUse
            {
                get
                {
                    // Builds a new object on every read. For token "abc" and index 3, Signature64
                    // is the Base64 SHA-1 signature of "abc,3", made by the certificate's
                    // ClientPrivateKey. It throws if Certificate is null.
                    return new TokenUse
                    {
                        CertificateToken = CertificateToken,
                        TokenUseIndex = NextTokenUseIndex,
                        Signature64 = Certificate.ClientPrivateKey.GetSignature64(CertificateToken, NextTokenUseIndex.ToString())
                    };
                }
            }
        }
    }
}
