namespace Renvolia.Web.DataProtection
{
	using Renvolia.Memory;

	/// <summary>Encrypts and authenticates payloads with one key</summary>
	public interface IAuthenticatedEncryptor
	{
		/// <summary>Writes the encrypted and authenticated form of <paramref name="plaintext"/>, and returns the number of bytes written</summary>
		/// <param name="additionalAuthenticatedData">Data that is authenticated with the payload but not written (the purpose)</param>
		/// <param name="paddingAfter">Room to reserve in the output after the payload</param>
		int Encrypt(ref SliceWriter output, Slice plaintext, Slice additionalAuthenticatedData, int paddingAfter = 0);

		/// <summary>Checks and decrypts a payload, writes the plain text, and returns the number of bytes written</summary>
		/// <exception cref="System.Security.Cryptography.CryptographicException">If the payload was tampered with, or the additional data differs</exception>
		int Decrypt(ref SliceWriter output, Slice ciphertext, Slice additionalAuthenticatedData);
	}

}
