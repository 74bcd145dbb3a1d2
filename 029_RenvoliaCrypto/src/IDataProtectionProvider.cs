namespace Renvolia.Crypto
{
	using Renvolia.Memory;

	public interface IDataProtectionProvider
	{
		/// <summary>Create a new instance of the data protector</summary>
		/// <param name="purpose">String that specifies the purpose for which you intend to use this data protector and util</param>
		IDataProtector CreateProtector(string purpose);
	}

	/// <summary>
	/// A protector is also a provider. Callers here treat an Unprotect result of 0 as no data.
	/// </summary>
	public interface IDataProtector : IDataProtectionProvider
	{

		/// <summary>Protect some data</summary>
		int Protect(ref SliceWriter output, Slice userData, int paddingAfter = 0);

		/// <summary>Unprotect some data</summary>
		int Unprotect(ref SliceWriter output, Slice protectedData);

	}
}
