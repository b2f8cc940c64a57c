using System;
using System.IO;

namespace Selnenia.Crypto
{
	/// <summary>
	/// Reads messages written by CryptoOutputStream, given the matching inverse transform: each
	/// message is a little-endian length header plus data, zero-padded to whole blocks and
	/// CBC-encrypted.
	/// </summary>
	public class CryptoInputStream : Stream
	{
		private const int HeaderLen = 4;  // Message length (for VBR)

		private Stream plaintext_;
		private BlockTransform crypto_;
		private byte[] buffer_;
		private int message_len_;  // Valid bytes inside the buffer
		private int read_pos_;

		/// <summary>
		/// Holds C_(i-1). It is never reset between messages, so messages must be read in the order
		/// they were written, starting from a zero IV.
		/// </summary>
		private byte[] last_ciphertext_;
		private byte[] temp_buf_;

		/// <summary>
		/// Rounds up to a multiple of block_size, e.g. 5 with 8-byte blocks gives 8.
		/// </summary>
		private int align_block(int n) { return (n+crypto_.block_size-1) / crypto_.block_size * crypto_.block_size; }

		/// Block must be at least one byte
		private void decrypt(byte[] data, int offset)
		{
			// CBC: P_i = D[C_i] ^ C_(i-1). The ciphertext is saved before the in-place transform
			// because it becomes C_(i-1) for the next block.
			for (int i = 0; i < last_ciphertext_.Length; i++)
				temp_buf_[i] = data[offset+i];  // Save the ciphertext
			crypto_.transform(temp_buf_, 0, data, offset);
			for (int i = 0; i < last_ciphertext_.Length; i++)
				data[offset+i] ^= last_ciphertext_[i];
            
            { var tmp = temp_buf_; temp_buf_ = last_ciphertext_; last_ciphertext_ = tmp; }  // Swap the two buffers
        }

		/// <summary>Decrypts the data inside the internal buffer, and sets <c>read_pos_</c> to <c>HeaderLen</c></summary>
		/// <returns>Returns <c>true</c> on success, <c>false</c> on failure</returns>
		private bool fill_buffer()
		{
			int block_size = crypto_.block_size;

			// Read the first block (including the length header)
			int header_blocks_len = (HeaderLen+block_size-1) / block_size * block_size;
			int buffer_pos = 0;
			// The header spans more than one block when block_size < HeaderLen. Source reads may
			// return fewer bytes, so loop until whole blocks are in; 0 means the stream ended
			// mid-block.
			while (buffer_pos != header_blocks_len)
			{
				int n = plaintext_.Read(buffer_, buffer_pos, header_blocks_len-buffer_pos);
				if (n <= 0)
					return false;  // We can't decrypt this
				buffer_pos += n;
			}

			// Decrypt the first block(s)
			for (int start = 0; start <= (header_blocks_len-block_size); start += block_size)
				decrypt(buffer_, start);

			// Read the length from the header
			message_len_ = buffer_[0] | buffer_[1]<<8 | buffer_[2]<<16 | buffer_[3]<<24;
			// The length counts the header itself, so the writer never produces a value below
			// HeaderLen.
			if (message_len_ < HeaderLen)
				return false;  // Invalid message length

			// Read the rest of the message
			int plaintext_blocks_len = (message_len_+block_size-1) / block_size * block_size;
			if (message_len_ > buffer_.Length)
				return false;  // Buffer length is too small

			// Continues from buffer_pos, since the header blocks already sit at the start of
			// buffer_.
			while (buffer_pos != plaintext_blocks_len)
			{
				int n = plaintext_.Read(buffer_, buffer_pos, plaintext_blocks_len-buffer_pos);
				if (n <= 0)
					return false;  // We can't decrypt this
				buffer_pos += n;
			}

			// Decrypt the rest of the data
			for (int start = header_blocks_len; start <= (plaintext_blocks_len-block_size); start += block_size)
				decrypt(buffer_, start);

			// Reading starts past the header. Padding beyond message_len_ is never returned.
			read_pos_ = HeaderLen;
			return true;
		}

		public CryptoInputStream(Stream plaintext, BlockTransform crypto, int buffer_len)
		{
			this.plaintext_ = plaintext;
			this.crypto_ = crypto;

			last_ciphertext_ = new byte[crypto_.block_size];  // Initialised to 0
			temp_buf_ = new byte[crypto_.block_size];

			// Rounded up to whole blocks, e.g. 1 with 8-byte blocks becomes 8. Messages can be as
			// large as the writer's buffer, so this must be at least the writer's buffer_len.
			buffer_len = Math.Max(buffer_len, HeaderLen+1);  // We need at least one byte for the message
			buffer_len = align_block(buffer_len);
			buffer_ = new byte[buffer_len];
			message_len_ = 0;
			read_pos_ = 0;
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return false; }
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
			if (buffer == null) throw new ArgumentNullException("buffer");
			if (offset < 0) throw new ArgumentOutOfRangeException("offset", "Offset cannot be negative.");
			if (count < 0) throw new ArgumentOutOfRangeException("count", "Count cannot be negative.");
			if (offset+count > buffer.Length)
				throw new System.ArgumentException("The sum of offset and count is larger than the buffer length.");

			int pos = offset;
			int buffer_end = offset+count;
			// Keeps pulling messages until count bytes are copied, so a short result means the
			// next message could not be read. After one failure the source is never read again.
			// With a count of 0, nothing is read.
			while (pos != buffer_end)
			{
				// Check if the block buffer is empty, first
				if (read_pos_ == message_len_)
					if (read_pos_ < 0 || !fill_buffer())
					{
						read_pos_ = message_len_ = -1;  // Failed: every later Read returns 0
						break;
					}

				// Copy the minimum of the amount of valid data left in the block buffer and
				// the entire size of the destination buffer into the destination buffer
				int n = Math.Min(message_len_-read_pos_, buffer_end-pos);
				Array.Copy(buffer_, read_pos_, buffer, pos, n);
				pos += n;
				read_pos_ += n;
			}
			return pos-offset;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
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
			plaintext_.Flush();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// Disposing also disposes the underlying stream.
			if (disposing)
				plaintext_.Dispose();
		}
	}
}
