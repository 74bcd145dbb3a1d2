using System;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{

	/// <summary>Random access to the bytes of a document</summary>
	public interface IDocumentReader
	{

		long Length { get; }

		bool IsSingleSegment { get; }

		ReadOnlyMemory<byte> GetWindow(long offset, int size, bool exactly);

	}

}
