namespace Renvolia.Crypto
{
	using System;

	public sealed partial class SecuredDataReadableStream
	{

		/// <summary>
		/// Copies the clear content from the current position, at most up to the end of the cached chunk; the next chunk is read once this one is used up.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (count <= 0 || m_position >= this.Length) return 0;

			var chunk = m_currentChunk ?? ReadNextChunk();
			if (m_currentChunkPos >= chunk.Count)
			{
				chunk = ReadNextChunk();
				if (chunk.Count == 0) return 0;
			}

			int n = Math.Min(count, chunk.Count - m_currentChunkPos);
			chunk.Substring(m_currentChunkPos, n).CopyTo(buffer, offset);
			m_currentChunkPos += n;
			m_position += n;
			return n;
		}

	}
}
