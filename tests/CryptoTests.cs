/*
 * Checks the two key halves against each other: data encrypted through a Certificate's server
 * public key decrypts with a ClientPrivateKey built from StandIn.ServerKeyPair, and signatures
 * made with that key verify through the Certificate.
 */
using System;
using System.Text;
using LANNERIX.Client.Common;
using Xunit;
using Certificate = LANNERIX.Client.Sync.Business.Certificate;

namespace LANNERIX.Tests
{
	public class CryptoTests
	{
		[Fact]
		public void DataOfAnySizeEncryptedWithTheServerPublicKeyDecryptsWithItsPrivateKey()
		{
			// One megabyte of bytes from a fixed seed, so every run encrypts the same data.
			byte[] rgbData = new byte[1 << 20];
			new Random(1).NextBytes(rgbData);

			string sEncrypted = new Certificate("TESTPRACTICE1").ServerPublicKey.EncryptToBase64(rgbData);

			Assert.Equal(rgbData, new ClientPrivateKey(StandIn.ServerKeyPair).DecryptFromBase64(sEncrypted));
		}

		[Fact]
		public void ASignatureVerifiesOnlyForTheValuesSigned()
		{
			string sSignature64 = new ClientPrivateKey(StandIn.ServerKeyPair).GetSignature64("token", "7");
			Certificate cert = new Certificate("TESTPRACTICE1");

			// GetSignature64 with "token" and "7" signs the values joined by a comma, so "token,7"
			// verifies and "token,8" does not.
			Assert.True(cert.VerifySignedData("token,7", sSignature64));
			Assert.False(cert.VerifySignedData("token,8", sSignature64));

			string sSigned = new ClientPrivateKey(StandIn.ServerKeyPair).GetSignedString("token,7");
			// GetSignedString gives the signature as characters, and ISO-8859-1 turns each back
			// into one byte before the Base64 form that VerifySignedData takes.
			Assert.True(cert.VerifySignedData("token,7", Convert.ToBase64String(Encoding.GetEncoding("iso-8859-1").GetBytes(sSigned))));
		}
	}
}
