/*
 * Checks EcP256 against .NET's ECDiffieHellman on P-256. A secret encapsulated to a generated
 * public key and decapsulated with its private key must be nonzero, equal on both sides and equal
 * to the raw ECDH agreement. A corrupted public key must give all-zero outputs, and wrongly sized
 * buffers must throw ArgumentException.
 */
using System;
using System.Security.Cryptography;
using Selnenia.Crypto;
using Xunit;

namespace Selnenia.Crypto.Tests
{
	public class EcP256Tests
	{
		/// <summary>
		/// Splits an uncompressed point (a 0x04 byte, then 32-byte X and 32-byte Y) into
		/// coordinates; a null private key gives a public-only object.
		/// </summary>
		private static ECDiffieHellman ecdh(byte[] point, byte[] private_key)
		{
			return ECDiffieHellman.Create(new ECParameters
			{
				Curve = ECCurve.NamedCurves.nistP256,
				Q = new ECPoint { X = point[1..33], Y = point[33..65] },
				D = private_key,
			});
		}

		[Fact]
		public void Encapsulated_secret_is_the_ecdh_secret_on_both_sides()
		{
			var private_key = new byte[EcP256.PrivateKeySize];
			var public_key = new byte[EcP256.PublicKeySize];
			EcP256.generate_key(private_key, public_key);
			Assert.Equal(0x04, public_key[0]);

			var secret = new byte[EcP256.SharedSecretSize];
			var message = new byte[EcP256.MessageSize];
			EcP256.encrypt(public_key, RandomNumberGenerator.GetBytes(EcP256.NonceSize), secret, message);
			var received = new byte[EcP256.SharedSecretSize];
			EcP256.decrypt(private_key, message, received);

			Assert.NotEqual(new byte[EcP256.SharedSecretSize], secret);
			Assert.Equal(secret, received);
			// Importing the key pair checks that the public key is d*G
			Assert.Equal(secret, ecdh(public_key, private_key).DeriveRawSecretAgreement(ecdh(message, null).PublicKey));
		}

		[Fact]
		public void A_point_off_the_curve_leaves_the_outputs_zero()
		{
			var private_key = new byte[EcP256.PrivateKeySize];
			var public_key = new byte[EcP256.PublicKeySize];
			EcP256.generate_key(private_key, public_key);
			public_key[64] ^= 1;

			var secret = new byte[EcP256.SharedSecretSize];
			var message = new byte[EcP256.MessageSize];
			EcP256.encrypt(public_key, RandomNumberGenerator.GetBytes(EcP256.NonceSize), secret, message);
			Assert.Equal(new byte[EcP256.SharedSecretSize], secret);
			Assert.Equal(new byte[EcP256.MessageSize], message);

			// Seeds a nonzero byte, so the all-zero check shows that decrypt cleared its output
			// rather than leaving it untouched; the corrupted public key serves as the message.
			secret[0] = 1;
			EcP256.decrypt(private_key, public_key, secret);
			Assert.Equal(new byte[EcP256.SharedSecretSize], secret);
		}

		[Fact]
		public void A_buffer_of_the_wrong_size_is_refused()
		{
			// Each call passes a buffer sized unlike the other tests, such as a 64-byte public key
			// or a 33-byte secret.
			Assert.Throws<ArgumentException>(() => EcP256.generate_key(new byte[32], new byte[64]));
			Assert.Throws<ArgumentException>(() => EcP256.encrypt(new byte[65], new byte[31], new byte[32], new byte[65]));
			Assert.Throws<ArgumentException>(() => EcP256.decrypt(new byte[32], new byte[65], new byte[33]));
		}
	}
}
