namespace Selnenia.Crypto
{
	/// <summary>
	/// Transforms exactly one block of block_size bytes; the streams do the CBC chaining
	/// themselves.
	/// </summary>
	public interface BlockTransform
	{
		/// <summary>Returns the block size, in bytes</summary>
		int block_size { get; }
		/// <summary>source_offset + block_size must not exceed source.Length and dest_offset + block_size must not exceed dest.Length</summary>
		void transform(byte[] source, int source_offset, byte[] dest, int dest_offset);
	}
}
