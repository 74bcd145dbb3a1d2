/*
 * Round-trips bytes through the gzip and deflate stream filters and checks how failures surface.
 * Encode wraps an empty MemoryStream with a compressor filter through Wrapper.Use, and Decode
 * wraps the input bytes with a decompressor. The native ZLib codec is expected to keep its load
 * failure and raise it only when first used.
 */
using System;
using System.IO;
using System.Text;
using Renvolia.IO.Compression;
using Renvolia.Monads.Wrappers;
using Xunit;

namespace Renvolia.Tests.IO.Compression
{
	public class CompressionTests
	{
		private static byte[] Encode(byte[] data, Renvolia.Monads.IWrapper<Stream, Stream> filter)
		{
			var ms = new MemoryStream();
			// ToArray is read only after the using block, so whatever the filter writes when it is
			// disposed is included; MemoryStream.ToArray also works on a closed stream.
			using (var output = Wrapper.Use(filter, ms)) output.Write(data, 0, data.Length);
			return ms.ToArray();
		}

		private static byte[] Decode(byte[] data, Renvolia.Monads.IWrapper<Stream, Stream> filter)
		{
			var ms = new MemoryStream();
			using (var input = Wrapper.Use(filter, new MemoryStream(data))) input.CopyTo(ms);
			return ms.ToArray();
		}

		[Fact]
		public void A_Stream_Round_Trips_Through_The_Filters_And_A_Corrupt_One_Is_Refused()
		{
			var text = Encoding.UTF8.GetBytes(string.Join(",", new string('x', 2000), "printed", "pages"));

			var gz = Encode(text, CompressionFilters.GzipCompressor);
			// The input is 2000 'x' characters plus ",printed,pages", which is 2014 bytes, so the
			// repeated run must compress to under 503 bytes.
			Assert.True(gz.Length < text.Length / 4);
			Assert.Equal(text, Decode(gz, CompressionFilters.GzipDecompressor));
			Assert.Equal(text, Decode(Encode(text, CompressionFilters.DeflateCompressor), CompressionFilters.DeflateDecompressor));

			// XOR with 0xFF flips every bit of the first header byte, so the stream no longer
			// starts with the gzip signature.
			gz[0] ^= 0xFF; // the gzip magic
			// Either exception type is accepted, so the test does not depend on which one the
			// decompressor raises.
			Assert.True(Record.Exception(() => Decode(gz, CompressionFilters.GzipDecompressor)) is InvalidDataException or IOException);
		}

		[Fact]
		public void Native_Codecs_Report_A_Missing_Library_When_Used()
		{
			// the Windows DLLs are not shipped here: the load failure is kept and raised at first use
			var error = Assert.Throws<InvalidOperationException>(() => ZLib.EnsureIsLoaded());
			Assert.IsType<DllNotFoundException>(error.InnerException);
		}
	}
}
