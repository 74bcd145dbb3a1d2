/*
 * Declares a disposable encryptor whose Protect and Unprotect write into a caller's SliceWriter,
 * taking user data plus separate additional data.
 */
namespace Renvolia.Crypto
{
	using System;
	using Renvolia.Memory;

	public interface ISecuredDataEncryptor : IDisposable
	{

		/// <summary>Encrypt article</summary>
		int Protect(ref SliceWriter output, Slice userData, Slice additionalData);

		/// <summary>Decrypt article</summary>
		int Unprotect(ref SliceWriter output, Slice userData, Slice additionalData);

	}

}
