using System;
using System.Linq;
using System.IO;

namespace Selnenia.Crypto
{
	/// <summary>
	/// Buffers writes and emits each buffer as one message: length header, data, zero padding, all
	/// CBC-encrypted. Every Flush emits a separate message with its own header and padding.
	/// </summary>
	public class CryptoOutputStream : Stream
	{
		//
		// CBC scheme
		//
		//   X_0  = IV = 0
		//   X_i  = E[ X_(i-1) ^ P_i ]  for i = 1 .. n
		//

		private const int HeaderLen = 4;  // Message length (for VBR)

		private Stream plaintext_;
		private BlockTransform crypto_;
		private byte[] buffer_;
		private int message_len_;

		/// <summary>
		/// Holds X_(i-1). It is carried across messages and never reset, so the reader must decrypt
		/// every message in order.
		/// </summary>
		private byte[] last_ciphertext_;

		private int align_block(int n) { return (n+crypto_.block_size-1) / crypto_.block_size * crypto_.block_size; }

		private void encrypt(byte[] data, int offset)
		{
			// In place: P_i ^ X_(i-1) is transformed into last_ciphertext_, which becomes the next
			// chaining value, then copied back.
			for (int i = 0; i < last_ciphertext_.Length; i++)
				data[offset+i] ^= last_ciphertext_[i];
			crypto_.transform(data, offset, last_ciphertext_, 0);
			for (int i = 0; i < last_ciphertext_.Length; i++)
				data[offset+i] = last_ciphertext_[i];  // Write the encrypted data back
		}

		public CryptoOutputStream(Stream plaintext, BlockTransform crypto, int buffer_len)
		{
			this.plaintext_ = plaintext;
			this.crypto_ = crypto;

			last_ciphertext_ = new byte[crypto_.block_size];

			buffer_len = Math.Max(buffer_len, HeaderLen+1);  // We need at least one byte for the message
			buffer_len = align_block(buffer_len);
			buffer_ = new byte[buffer_len];
			// Starts at HeaderLen to reserve the length header at the start of buffer_. It counts
			// header plus data, e.g. 10 data bytes give 14.
			message_len_ = HeaderLen;
		}

		private void flush_buffer()
		{
			int block_size = crypto_.block_size;

			// Write the length header
			buffer_[0] = (byte)((message_len_) & 0xFF);
			buffer_[1] = (byte)((message_len_ >> 8) & 0xFF);
			buffer_[2] = (byte)((message_len_ >> 16) & 0xFF);
			buffer_[3] = (byte)((message_len_ >> 24) & 0xFF);

			// ISO/IEC 9797-1 padding, method 1
			int nr_padding_bytes;
			// Pads to the next multiple of block_size, or adds nothing when already aligned. For
			// example, 14 with 8-byte blocks gives 7 - 21 % 8 = 2, so 16 bytes go out. The padding
			// fits because buffer_.Length is block-aligned.
			nr_padding_bytes = block_size - 1 - (message_len_+block_size-1) % block_size;
			for (int i = message_len_; i < (message_len_+nr_padding_bytes); i++)
				buffer_[i] = 0x00;

			int blocks_len = message_len_ + nr_padding_bytes;

			// CBC encryption
			for (int start = 0; start <= (blocks_len-block_size); start += block_size)
				encrypt(buffer_, start);

			// Only whole blocks are written. The header length lets the reader drop the padding.
			plaintext_.Write(buffer_, 0, blocks_len);
			message_len_ = HeaderLen;
		}

		public override bool CanRead
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");
			if (offset < 0) throw new ArgumentOutOfRangeException("offset", "Offset cannot be negative.");
			if (count < 0) throw new ArgumentOutOfRangeException("count", "Count cannot be negative.");
			if (offset+count > buffer.Length)
				throw new System.ArgumentException("The sum of offset and count is larger than the buffer length.");

			int pos = offset;
			int buffer_end = offset+count;
			while (pos != buffer_end)
			{
				// Check if the block buffer is full, first
				if (message_len_ == buffer_.Length)
					flush_buffer();

				// Copy the minimum of the amount of free space in the block buffer and
				// the remainder of the source buffer into the block buffer
				int n = Math.Min(buffer_.Length-message_len_, buffer_end-pos);
				Array.Copy(buffer, pos, buffer_, message_len_, n);
				message_len_ += n;
				pos += n;
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Flush()
		{
			// Flush the remaining data from the buffer
			if (message_len_ != HeaderLen)
				flush_buffer();
			plaintext_.Flush();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				// Write the remaining data from the buffer, as Flush does
				if (message_len_ != HeaderLen)
					flush_buffer();
				// Disposing also disposes the underlying stream.
				plaintext_.Dispose();
			}
		}
	}
}
