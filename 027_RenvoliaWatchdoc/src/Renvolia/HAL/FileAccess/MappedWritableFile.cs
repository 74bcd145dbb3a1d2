namespace Renvolia.HAL.FileAccess
{
	using System;
	using System.IO;
	using System.IO.MemoryMappedFiles;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Editable view of a spool file on disk: the original bytes are read through a read-only memory map of the file, the edits stay in memory</summary>
	public sealed unsafe class MappedWritableFile : NoWriteEditableFile
	{
		private MemoryMappedFile? m_map;
		private MemoryMappedViewAccessor? m_view;
		private byte* m_origin;

		public override NoWriteEditableFileType Type => NoWriteEditableFileType.MappedWritableFile;

		/// <summary>Opens a file that was not edited yet</summary>
		public MappedWritableFile(string path)
		{
			Map(path);
			// a fresh file is a single part that reads through to the original content
			m_indexes = new[] { 0L };
			m_parts = new[]
			{
				new FilePart
				{
					Begin = 0L,
					Length = this.Length,
					Data = null,
					DataLength = this.Length,
					DataOffset = 0L,
				}
			};
		}

		/// <summary>Opens a file with the edits that were saved for it</summary>
		public MappedWritableFile(SerializableNWE edits, string path)
		{
			Contract.NotNull(edits);
			Map(path);
			long len = 0;
			m_indexes = new long[edits.Parts.Count];
			m_parts = new FilePart[edits.Parts.Count];
			int i = 0;
			foreach (var part in edits.Parts)
			{
				len += part.Length;
				m_indexes[i] = part.Begin;
				m_parts[i] = part;
				i++;
			}
			this.Length = len;
		}

		private void Map(string path)
		{
			Contract.NotNullOrEmpty(path);
			long length = new FileInfo(path).Length;
			this.Length = length;
			// an empty file cannot be mapped, and has nothing to read
			if (length == 0) return;
			m_map = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
			m_view = m_map.CreateViewAccessor(0, length, MemoryMappedFileAccess.Read);
			byte* ptr = null;
			m_view.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
			m_origin = ptr + m_view.PointerOffset;
		}

		protected override void ReadFromOriginalFile(byte* buffer, long from, int length)
		{
			Buffer.MemoryCopy(m_origin + from, buffer, length, length);
		}

		protected override long SearchInOriginalFile(byte pattern, long fromIndex, long toIndex)
		{
			for (long i = fromIndex; i < toIndex; i++)
			{
				if (m_origin[i] == pattern) return i;
			}
			return -1;
		}

		protected override long ReverseSearchInOriginalFile(byte pattern, long fromIndex, long toIndex)
		{
			for (long i = toIndex - 1; i >= fromIndex; i--)
			{
				if (m_origin[i] == pattern) return i;
			}
			return -1;
		}

		protected override long SearchInOriginalFile(UnsafeSearchPattern pattern, long fromIndex, long toIndex)
		{
			long found = BinarySearcher.Search(pattern, m_origin + fromIndex, toIndex - fromIndex);
			return found >= 0 ? found + fromIndex : -1;
		}

		protected override long ReverseSearchInOriginalFile(UnsafeSearchPattern pattern, long fromIndex, long toIndex)
		{
			long found = BinarySearcher.ReverseSearch(pattern, m_origin + fromIndex, toIndex - fromIndex);
			return found >= 0 ? found + fromIndex : -1;
		}

		public override void Dispose()
		{
			if (m_view != null)
			{
				m_view.SafeMemoryMappedViewHandle.ReleasePointer();
				m_view.Dispose();
				m_view = null;
			}
			m_map?.Dispose();
			m_map = null;
			m_origin = null;
		}
	}
}
