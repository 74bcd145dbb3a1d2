namespace Renvolia.WES.KonicaMinolta.OpenAPI.Authentication
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring;
	using Microsoft.Win32;

#pragma warning disable 1591

	/// <summary>
	/// None is 0, so a default value means no codes.
	/// </summary>
	public enum KMCodesType
	{
		/// <summary>No codes</summary>
		None = 0,

		/// <summary>Simple codes</summary>
		Simple = 1,

		/// <summary>Search list codes</summary>
		SearchList = 2,
	}

	/// <summary>
	/// Only 1 and 4 are defined, so 0 and the numbers between match no member.
	/// </summary>
	public enum KmAuthenticationMode
	{
		ProhibitAuthentication = 1,
		RelayServerAuthentication = 4
	}

	public enum KmBoxAdminPermission
	{
		/// <summary>Keep Box Admin</summary>
		AllowBoxAdmin = 1,

		/// <summary>Don't Keep Box Admin</summary>
		DisallowBoxAdmin = 2,
	}

	public enum KmPublicPermission
	{
		AllowPublicUser = 1,
		DisallowPublicUser = 2
	}

#pragma warning restore 1591
}
