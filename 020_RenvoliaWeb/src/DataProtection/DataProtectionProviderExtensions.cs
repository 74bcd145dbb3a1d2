namespace Renvolia.Web.DataProtection
{
	using Renvolia.Crypto;
	using Renvolia.Diagnostics.Contracts;

	public static class DataProtectionProviderExtensions
	{
		/// <summary>Protector for a chain of purposes (each one scopes the protector of the previous one)</summary>
		public static IDataProtector CreateProtector(this IDataProtectionProvider provider, string purpose, params string[] subPurposes)
		{
			Contract.NotNull(provider, nameof(provider));
			var protector = provider.CreateProtector(purpose);
			foreach (var sub in subPurposes)
			{
				protector = protector.CreateProtector(sub);
			}
			return protector;
		}
	}

}
