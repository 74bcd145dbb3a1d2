/*
 * Provides pass-through compressor and protector implementations: compressing, decompressing,
 * protecting and unprotecting all copy the input bytes to the output unchanged and return the
 * input's length. The providers and factory methods just return new instances, ignoring keys,
 * purposes and IVs. Pack writes only the 32-bit format tag, and Unpack does not read it back.
 */
using Renvolia.Memory;

namespace Renvolia.Crypto
{
	using Renvolia.Diagnostics.Contracts;

	public sealed class FakeDataCompressor : ISerializableDataCompressor, ISecureDataSerializer, ISerializableDataCompressionProvider
	{
		public const uint FORMAT = (uint) 'p' << 24 | (uint) 'e' << 16 | (uint) 'u' << 8 | 'i';

		/// <summary>
		/// Writes userData verbatim, so the returned size equals the input size; scratch is left
		/// untouched.
		/// </summary>
		public int Compress(ref byte[] scratch, ref SliceWriter output, Slice userData)
		{
			output.WriteBytes(userData);
			return userData.Count;
		}

		/// <summary>
		/// originalSize is ignored and the data is copied as it is.
		/// </summary>
		public int Decompress(ref SliceWriter output, Slice compressedData, int originalSize)
		{
			output.WriteBytes(compressedData);
			return compressedData.Count;
		}

		public ISerializableDataCompressor CreateCompressor()
		{
			return new FakeDataCompressor();
		}

		public uint Format { get; } = FORMAT;

		public void Pack(ref SliceWriter writer)
		{
			writer.WriteFixed32(this.Format);
		}

		public static FakeDataCompressor Unpack(Slice data)
		{
			return new FakeDataCompressor();
		}
	}

	public sealed class FakeDataCompressionProvider : ISerializableDataCompressionProvider
	{
		public ISerializableDataCompressor CreateCompressor()
		{
			return new FakeDataCompressor();
		}
	}

	public sealed class FakeDataProtector : ISecuredDataProtector
	{
		/// <summary>
		/// Holds the same tag value as FakeDataCompressor.FORMAT.
		/// </summary>
		public const uint FORMAT = (uint) 'p' << 24 | (uint) 'e' << 16 | (uint) 'u' << 8 | 'i';

		public sealed class Encryptor : ISecuredDataEncryptor
		{
			public int Protect(ref SliceWriter output, Slice userData, Slice additionalData)
			{
				output.WriteBytes(userData);
				return userData.Count;
			}

			/// <summary>
			/// Mirrors Protect, so a Protect then Unprotect round trip returns the original bytes;
			/// additionalData is never checked.
			/// </summary>
			public int Unprotect(ref SliceWriter output, Slice userData, Slice additionalData)
			{
				output.WriteBytes(userData);
				return userData.Count;
			}

			public void Dispose()
			{

			}
		}

		public ISecuredDataProtector CreateSecuredProtector(string purpose)
		{
			return new FakeDataProtector();
		}

		public ISecuredDataEncryptor CreateEncryptor()
		{
			return new Encryptor();
		}

		public uint Format { get; } = FORMAT;

		public void Pack(ref SliceWriter writer)
		{
			writer.WriteFixed32(this.Format);
		}

		/// <summary>
		/// data is not inspected, not even the format tag that Pack wrote.
		/// </summary>
		public static FakeDataProtector Unpack(Slice data)
		{
			return new FakeDataProtector();
		}
	}

	public sealed class FakeDataProtectionProvider : ISecuredDataProtectionProvider
	{
		public ISecuredDataProtector CreateSecuredProtector(Uuid128 keyEtag, Slice fileKey, string purpose, Slice IVs)
		{
			return new FakeDataProtector();
		}

		public ISecuredDataProtector CreateSecuredProtector(Uuid128 keyEtag, Slice fileKey, string purpose)
		{
			return new FakeDataProtector();
		}
	}
}
