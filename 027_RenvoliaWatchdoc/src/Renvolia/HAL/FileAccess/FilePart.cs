/*
 * Describes one write into a file: Begin and Length place it in the file, while Data, DataOffset
 * and DataLength select the source bytes.
 */
namespace Renvolia.HAL.FileAccess
{
	using System.Diagnostics;

	[DebuggerDisplay("Begin={Begin},Length={Length},DataOffset={DataOffset}")]
	public struct FilePart
	{
		/// <summary>Position dans le fichier</summary>
		public long Begin;

		/// <summary>Number of byte to be written</summary>
		public long Length;

		public byte[] Data;
		public long DataOffset;
		public long DataLength;
	}

	public enum TokenInclusion
	{
		Exclude = 0,
		IncludeBoth = 1,
		IncludeFirst = 2,
		IncludeLast = 3
	}

	public enum NoWriteEditableFileType
	{
		MappedWritableFile = 0,
		SecuredEditable = 1
	}
}
