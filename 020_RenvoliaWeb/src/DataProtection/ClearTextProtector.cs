/*
 * Passes bytes through unchanged behind the protector and provider interfaces, so it can stand in
 * wherever a real protector is expected. Every purpose returns the same shared Default instance,
 * and empty input yields zero bytes written.
 */
using Renvolia.Crypto;
using Renvolia.Memory;

namespace Renvolia.Web.DataProtection
{
	public sealed class ClearTextProtector : IDataProtector, IDataProtectionProvider
	{

		public static readonly ClearTextProtector Default = new ClearTextProtector();

		private ClearTextProtector()
		{ }

		public IDataProtector CreateProtector(string purpose)
		{
			return this;
		}

		public int Protect(ref SliceWriter output, Slice userData, int paddingAfter = 0)
		{
			userData.EnsureSliceIsValid();

			if (userData.Count == 0)
			{ // special case: empty => empty
				return 0;
			}
			// Reserves paddingAfter spare bytes past the copy without writing or counting them;
			// checked makes an overflowing sum throw instead of wrapping to a small size.
			output.EnsureBytes(checked(userData.Count + paddingAfter));
			output.WriteBytes(userData);
			return userData.Count;
		}

		public int Unprotect(ref SliceWriter output, Slice protectedData)
		{
			protectedData.EnsureSliceIsValid();

			if (protectedData.Count == 0)
			{ // special case: empty => empty
				return 0;
			}
			output.WriteBytes(protectedData);
			return protectedData.Count;
		}

	}

}
