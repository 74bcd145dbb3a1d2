using System.IO;
using System.Security.Cryptography;
using Renvolia.Monads;
using Renvolia.Monads.Wrappers;

namespace Renvolia.Security.Cryptography
{
	/// <summary>Set of cryptographic filters for a stream.</summary>
	public static class CryptoFilters
	{

		/// <summary>Filter that encrypts the content written to the stream with a symmetric algorithm (key and IV of <paramref name="algorithm"/>).</summary>
		public static IWrapper<Stream, Stream> SymmetricEncryptor(SymmetricAlgorithm algorithm, bool leaveOpen) => Wrapper.Return((Stream stream) => (Stream) new CryptoStream(stream, algorithm.CreateEncryptor(), CryptoStreamMode.Write, leaveOpen));

		/// <summary>Filter that decrypts the content read from the stream with a symmetric algorithm (key and IV of <paramref name="algorithm"/>).</summary>
		public static IWrapper<Stream, Stream> SymmetricDecryptor(SymmetricAlgorithm algorithm, bool leaveOpen) => Wrapper.Return((Stream stream) => (Stream) new CryptoStream(stream, algorithm.CreateDecryptor(), CryptoStreamMode.Read, leaveOpen));

	}

}
