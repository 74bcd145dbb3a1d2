/*
 * Bundles the open stream of one secured file with its header, offset table, data protector and
 * compressor, and closes that stream on disposal.
 */
namespace Renvolia.Crypto
{
	using System;
	using System.IO;
	using Renvolia.IO.Compression;

	public sealed class SecureFileTracker : IDisposable
	{
		/// <summary>Identifier of the file</summary>
		public string Identifier { get; set; }

		public Stream Stream { get; set; }

		public SecuredFileHeader Header { get; set; }

		public SecuredFileOffsetTable OffsetTable { get; set; }

		public ISecuredDataProtector Protector { get; set; }

		public ISerializableDataCompressor Compressor { get; set; }

		public bool IsReadOnly => !this.Stream.CanWrite;

		/// <summary>
		/// The copy shares the identifier, header, protector and compressor but not the offset
		/// table, which stays null in the read-only tracker.
		/// </summary>
		public SecureFileTracker ToReadOnly(Stream readonlyStream)
		{
			return new SecureFileTracker
			{
				Identifier = this.Identifier,
				Stream = readonlyStream,
				Header = this.Header,
				Protector = this.Protector,
				Compressor = this.Compressor
			};
		}

		public void Dispose()
		{
			// Both calls tolerate a null stream, so disposing a tracker that has no stream does
			// nothing.
			this.Stream?.Close();
			this.Stream?.Dispose();
		}
	}
}
