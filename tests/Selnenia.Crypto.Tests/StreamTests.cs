/*
 * Tests the framed stream format under a fixed AES-128 key. CryptoOutputStream must equal a CBC
 * encryption built here by hand. CryptoInputStream must return the data through reads of any size
 * and stop at a truncated, malformed or oversized message. The encrypt and reader helpers pair the
 * two streams with one key and one buffer length.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Selnenia.Crypto;
using Selnenia.Crypto.Example;
using Xunit;

namespace Selnenia.Crypto.Tests
{
	public class StreamTests
	{
		private static readonly byte[] key_ = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
		private static readonly byte[] data_ = Enumerable.Range(0, 100).Select(i => (byte)(i*7)).ToArray();

		private static byte[] encrypt(byte[] data, int buffer_len)
		{
			var ciphertext = new MemoryStream();
			var s = new CryptoOutputStream(ciphertext, new AesTransform(key_, true), buffer_len);
			s.Write(data, 0, data.Length);
			s.Flush();
			return ciphertext.ToArray();
		}

		private static CryptoInputStream reader(byte[] ciphertext, int buffer_len)
		{
			return new CryptoInputStream(new MemoryStream(ciphertext), new AesTransform(key_, false), buffer_len);
		}

		/// <summary>Reads with a plain Read loop to the end, then checks that one more Read still gives 0</summary>
		private static byte[] read_all(Stream s)
		{
			var result = new MemoryStream();
			var buf = new byte[1000];
			int n;
			while ((n = s.Read(buf, 0, buf.Length)) > 0)
				result.Write(buf, 0, n);
			Assert.Equal(0, s.Read(buf, 0, buf.Length));
			return result.ToArray();
		}

		[Fact]
		public void Output_is_cbc_over_the_framed_messages()
		{
			// A 32-byte buffer holds 28 bytes of data a message: 28, 28, 28, 16
			var framed = new MemoryStream();
			// Each message is a 4-byte length that counts itself, then data, then zero padding to
			// a multiple of 16. For example, the last message has n=16, so its length is 20, it
			// gets 12 pad bytes and fills 32 bytes.
			for (int pos = 0; pos < data_.Length; pos += 28)
			{
				int n = Math.Min(28, data_.Length-pos);
				framed.Write(BitConverter.GetBytes(n+4));
				framed.Write(data_, pos, n);
				framed.Write(new byte[(16 - (n+4) % 16) % 16]);
			}
			var aes = Aes.Create();
			aes.Key = key_;
			// One zero IV covers the whole stream, so CBC chains across message boundaries.
			byte[] expected = aes.EncryptCbc(framed.ToArray(), new byte[16], PaddingMode.None);

			Assert.Equal(expected, encrypt(data_, 32));

			// Dispose with no Flush writes the last message too
			var ciphertext = new MemoryStream();
			using (var s = new CryptoOutputStream(ciphertext, new AesTransform(key_, true), 32))
				s.Write(data_, 0, data_.Length);
			Assert.Equal(expected, ciphertext.ToArray());
		}

		[Fact]
		public void Input_gives_the_data_back_in_uneven_chunks()
		{
			var s = reader(encrypt(data_, 32), 32);
			var result = new MemoryStream();
			var buf = new byte[13];
			// Request sizes run 2, 7, 12, 4, 9, 1, 6…, so reads straddle message boundaries.
			for (int i = 1, n; (n = s.Read(buf, 0, i % 13 + 1)) > 0; i += 5)
				result.Write(buf, 0, n);
			Assert.Equal(data_, result.ToArray());
		}

		[Fact]
		public void Input_stops_at_a_bad_message()
		{
			// Truncated: two messages (60 and 40 bytes of data, 112 bytes of ciphertext), the last block cut off
			byte[] truncated = encrypt(data_, 64)[..96];
			Assert.Equal(data_[..60], read_all(reader(truncated, 64)));

			// A header length under 4
			var header = new byte[16];
			header[0] = 3;
			var aes = Aes.Create();
			aes.Key = key_;
			// Under a zero IV, the ECB block is what CBC would make first, so the reader decrypts
			// a header length of 3. Reading stops there, before the valid messages.
			byte[] bad_header = aes.EncryptEcb(header, PaddingMode.None).Concat(encrypt(data_, 64)).ToArray();
			Assert.Empty(read_all(reader(bad_header, 64)));

			// A message longer than the reader's buffer
			Assert.Empty(read_all(reader(encrypt(data_, 128), 64)));
		}

		[Fact]
		public void Read_and_write_check_their_arguments()
		{
			var input = reader(encrypt(data_, 32), 32);
			var output = new CryptoOutputStream(new MemoryStream(), new AesTransform(key_, true), 32);
			var buf = new byte[10];
			// Read is wrapped to discard its count, so both methods share one Action type and face
			// the same four cases.
			foreach (Action<byte[], int, int> call in new Action<byte[], int, int>[] { (b, o, c) => _ = input.Read(b, o, c), output.Write })
			{
				Assert.Throws<ArgumentNullException>(() => call(null, 0, 1));
				Assert.Throws<ArgumentOutOfRangeException>(() => call(buf, -1, 1));
				Assert.Throws<ArgumentOutOfRangeException>(() => call(buf, 0, -1));
				Assert.Throws<ArgumentException>(() => call(buf, 5, 6));
			}
		}
	}
}
