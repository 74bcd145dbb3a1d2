/*
 * Writes a small PDF file to a temporary path, splits its bytes into two linked ReadOnlySequence
 * segments and checks that SequenceDocumentReader reports the full length and reads windows that
 * straddle the split. The file is deleted in finally even when an assertion fails.
 */
using System;
using System.Buffers;
using System.IO;
using System.Text;
using Renvolia.Watchdoc.PDL.Adobe.PDF;
using Xunit;

namespace Renvolia.Tests.PDL
{
	public class SequenceDocumentReaderTests
	{
		/// <summary>
		/// Links segments into a chain: each new segment starts at the running index where the
		/// previous one ends and becomes its Next, so the second segment here starts at 10.
		/// </summary>
		private sealed class Segment : ReadOnlySequenceSegment<byte>
		{
			public Segment(byte[] data, Segment previous)
			{
				this.Memory = data;
				if (previous != null)
				{
					this.RunningIndex = previous.RunningIndex + previous.Memory.Length;
					previous.Next = this;
				}
			}
		}

		[Fact]
		public void Reads_A_Window_Across_Segments_Of_A_Document_File()
		{
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
			File.WriteAllText(path, "%PDF-1.4\n1 0 obj\n<< /Type /Catalog >>\nendobj\n%%EOF\n", Encoding.ASCII);
			try
			{
				var bytes = File.ReadAllBytes(path);
				var first = new Segment(bytes.AsSpan(0, 10).ToArray(), null);
				var last = new Segment(bytes.AsSpan(10).ToArray(), first);
				var reader = new SequenceDocumentReader(new ReadOnlySequence<byte>(first, 0, last, bytes.Length - 10));

				Assert.Equal(bytes.Length, reader.Length);
				Assert.False(reader.IsSingleSegment);
				// Bytes 0 to 11 cross the split after byte 9, so this window must be joined from
				// both segments.
				Assert.Equal("%PDF-1.4\n1 0", Encoding.ASCII.GetString(reader.GetWindow(0, 12, exactly: true).ToArray()));
				Assert.Equal("obj", Encoding.ASCII.GetString(reader.GetWindow(13, 3, exactly: true).ToArray()));
				// Asking for exactly 10 bytes from 2 bytes before the end cannot be met, and
				// throws FormatException.
				Assert.Throws<FormatException>(() => reader.GetWindow(bytes.Length - 2, 10, exactly: true));
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
