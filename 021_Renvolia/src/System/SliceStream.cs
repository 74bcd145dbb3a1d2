using System.IO;

namespace System
{

	/// <summary>Read-only stream over the bytes of a <see cref="Slice"/></summary>
	public sealed class SliceStream : MemoryStream
	{

		public SliceStream(Slice slice) : base(slice.Array ?? Array.Empty<byte>(), slice.Offset, slice.Count, writable: false, publiclyVisible: true)
		{ }

	}

}
