using System;
using System.IO;
using System.Security.Cryptography;

namespace LANNERIX.Client.Common
{
    /// <summary>
    /// Encrypts data of any size for the holder of an RSA private key: a new AES key encrypts the
    /// data and the RSA key encrypts the AES key, so the result is the encrypted AES key, the IV
    /// and the encrypted data, in that order.
    /// </summary>
    public static class CryptoProvider
    {
        public static byte[] Encrypt(byte[] rgbData, RSACryptoServiceProvider rsa)
        {
            using (Aes aes = Aes.Create())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] rgbKey = rsa.Encrypt(aes.Key, true);
                ms.Write(rgbKey, 0, rgbKey.Length);
                ms.Write(aes.IV, 0, aes.IV.Length);
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(rgbData, 0, rgbData.Length);
                }
                return ms.ToArray();
            }
        }

        public static byte[] Decrypt(byte[] rgbData, RSACryptoServiceProvider rsa)
        {
            // The encrypted AES key is as long as the RSA modulus.
            int iKeyLength = rsa.KeySize / 8;
            byte[] rgbKey = new byte[iKeyLength];
            Buffer.BlockCopy(rgbData, 0, rgbKey, 0, iKeyLength);

            using (Aes aes = Aes.Create())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] rgbIV = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(rgbData, iKeyLength, rgbIV, 0, rgbIV.Length);
                aes.Key = rsa.Decrypt(rgbKey, true);
                aes.IV = rgbIV;

                int iOffset = iKeyLength + rgbIV.Length;
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(rgbData, iOffset, rgbData.Length - iOffset);
                }
                return ms.ToArray();
            }
        }
    }
}
