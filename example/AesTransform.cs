/*
 * Adapts .NET's Aes to a single-block BlockTransform. It maps one 16-byte block at an offset in
 * one array to an offset in another, with no padding and no chaining between calls.
 */
using System;
using System.Security.Cryptography;

namespace Selnenia.Crypto.Example
{
	/// <summary>A caller's <c>BlockTransform</c>: AES over one block (ECB of one block), encrypting or decrypting</summary>
	public class AesTransform : BlockTransform
	{
		private Aes aes_;
		private bool encrypt_;

		public AesTransform(byte[] key, bool encrypt)
		{
			aes_ = Aes.Create();
			aes_.Key = key;
			encrypt_ = encrypt;
		}

		public int block_size { get { return 16; } }

		public void transform(byte[] source, int source_offset, byte[] dest, int dest_offset)
		{
			// Throws ArgumentOutOfRangeException if fewer than 16 bytes remain from either offset.
			var input = new ReadOnlySpan<byte>(source, source_offset, block_size);
			var output = new Span<byte>(dest, dest_offset, block_size);
			if (encrypt_)
				aes_.EncryptEcb(input, output, PaddingMode.None);
			else
				aes_.DecryptEcb(input, output, PaddingMode.None);
		}
	}
}
