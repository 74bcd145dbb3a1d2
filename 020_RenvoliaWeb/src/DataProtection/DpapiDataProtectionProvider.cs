/*
 * Roots a DPAPI protector chain in the given scope with no purpose bytes; each CreateProtector
 * call derives a child protector from that root.
 */
using Renvolia.Crypto;
using System.Security.Cryptography;

namespace Renvolia.Web.DataProtection
{
	public sealed class DpapiDataProtectionProvider : IDataProtectionProvider
	{

		private DpapiDataProtector Protector { get; }

		public DpapiDataProtectionProvider(DataProtectionScope scope)
		{
			Protector = new DpapiDataProtector(Slice.Empty, scope);
		}

		public IDataProtector CreateProtector(string purpose)
		{
			return this.Protector.CreateProtector(purpose);
		}
	}


}
