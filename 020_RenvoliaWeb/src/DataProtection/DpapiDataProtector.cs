/*
 * Protects bytes with Windows DPAPI, passing the accumulated purpose bytes as optional entropy, so
 * data protected under one purpose chain and scope unprotects only under the same chain and scope.
 * CreateProtector never changes the current instance: it returns a new protector holding a fresh
 * array with the child purpose appended.
 */
using System;
using System.Security.Cryptography;
using Renvolia.Crypto;
using Renvolia.Memory;

namespace Renvolia.Web.DataProtection
{

	public sealed class DpapiDataProtector : IDataProtector, IDataProtectionProvider
	{

		internal const string DefaultEntropyString = "Renvolia.Web.Hosting.Authentication.DpapiDataProtector";

		private Slice m_combinedPurpose;

		private readonly DataProtectionScope m_scope;

		internal DpapiDataProtector(Slice combinedPurpose, DataProtectionScope scope)
		{
			m_combinedPurpose = combinedPurpose;
			m_scope = scope;
		}

		public IDataProtector CreateProtector(string purpose)
		{
			byte[] purposeBytes = CryptoHelper.SecureUtf8Encoding.GetBytes(purpose);
			// Purposes are joined with no separator, so parent "ab" with child "c" gives the same
			// entropy, and so the same protection, as parent "a" with child "bc".
			byte[] bytes = new byte[m_combinedPurpose.Count + purposeBytes.Length];
			if (m_combinedPurpose.Count > 0)
			{
				Array.Copy(m_combinedPurpose.Array, m_combinedPurpose.Offset, bytes, 0, m_combinedPurpose.Count);
			}
			if (purposeBytes.Length > 0)
			{
				Array.Copy(purposeBytes, 0, bytes, m_combinedPurpose.Count, purposeBytes.Length);
			}

			return new DpapiDataProtector(bytes.AsSlice(), this.m_scope);
		}

		public int Protect(ref SliceWriter output, Slice userData, int paddingAfter = 0)
		{
			userData.EnsureSliceIsValid();

			if (userData.Count == 0)
			{ // special case: empty => empty
				return 0;
			}

			// Empty input has already returned 0 above, so DPAPI is only called with a non-empty
			// blob.
			return ProtectedDataEx.Protect(ref output, userData, this.m_combinedPurpose, this.m_scope, paddingAfter);
		}

		public int Unprotect(ref SliceWriter output, Slice protectedData)
		{
			protectedData.EnsureSliceIsValid();

			if (protectedData.Count == 0)
			{ // special case: empty => empty
				return 0;
			}

			return ProtectedDataEx.Unprotect(ref output, protectedData, this.m_combinedPurpose, this.m_scope);
		}

	}

}
