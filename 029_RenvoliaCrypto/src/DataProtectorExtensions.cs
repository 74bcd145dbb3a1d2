using Renvolia.IO;
using Renvolia.Memory;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using NodaTime;

namespace Renvolia.Crypto
{
	using Renvolia.Diagnostics.Contracts;

	#region Interfaces...

	/// <summary>Data used to identify a secure file</summary>
	/// <remarks>This is stored in the first header of the file, which is always in plaintext</remarks>
	public struct FileDescriptor
	{
		public long FileSize { get; set; }

		public Instant? LastModification { get; set; }

		public bool IsEncrypted { get; set; }
	}

	public static class DataProtectionExtensions
	{
		/// <summary>Create an object to generate and consume protected data.</summary>
		/// <param name="provider">The provider with which a protector will be created.</param>
		/// <param name="purposes">Additional purposes to hierarchically continue to subdivide this provider to create protectors.</param>
		/// <returns>A data protector.</returns>
		public static IDataProtector CreateProtector(this IDataProtectionProvider provider, params string[] purposes)
		{
			// Purposes are joined with ";", so ("a", "b") and ("a;b") produce the same protector.
			// Order matters.
			return provider.CreateProtector(String.Join(";", purposes));
		}
	}

	#endregion 

	#region Extensions...

	public static class DataProtectorExtensions
	{
		/// <summary>Cryptographically protects a piece of plaintext data.</summary>
		/// <param name="self">The protector to use for cryptographic operations.</param>
		/// <param name="plainText">The plaintext data to protect.</param>
		/// <returns>The protected form of the plaintext data as a Base64-encoded UTF8-string.</returns>
		/// <exception cref="ArgumentNullException">Throw when plainText is null.</exception>
		/// <exception cref="CryptographicException">Throw when unable to protect plainText.</exception>
		public static string Protect(this IDataProtector self, string plainText)
		{
			Contract.NotNull(plainText, nameof(plainText));

			var ms = default(SliceWriter);
			// Strict encoding throws on unpaired surrogates. No additional data is bound.
			self.Protect(ref ms, CryptoHelper.SecureUtf8Encoding.GetBytes(plainText).AsSlice(), default);
			// If ToBase64 returns null, an empty string is returned instead.
			return ms.ToSlice().ToBase64() ?? string.Empty;
		}

		/// <summary>Cryptographically unprotects a piece of protected data.</summary>
		/// <param name="self">The protector to use for cryptographic operations.</param>
		/// <param name="cipherTextBase64">The protected data to unprotect.</param>
		/// <returns>The plaintext form of the protected data.</returns>
		/// <exception cref="ArgumentNullException">Thrown when cipherTextBase64 is null.</exception>
		/// <exception cref="CryptographicException">Thrown when unable to unprotect cipher text.</exception>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "The static call used inside will do that validation.")]
		public static string Unprotect(this IDataProtector self, string cipherTextBase64)
		{
			Contract.NotNull(cipherTextBase64, nameof(cipherTextBase64));

			var ms = default(SliceWriter);
			// Expects standard Base64, matching Protect, not the Base64Url used by CryptoHelper.
			self.Unprotect(ref ms, Slice.FromBase64(cipherTextBase64));
			// Only the first Position bytes of the buffer are output. Invalid UTF-8 throws.
			return CryptoHelper.SecureUtf8Encoding.GetString(ms.Buffer, 0, ms.Position);
		}
	}
	#endregion
}
