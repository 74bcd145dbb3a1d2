using System;

namespace Renvolia.Authentication
{
	/// <summary>How a login is checked by an authority</summary>
	[Flags]
	public enum LoginOptions
	{
		/// <summary>Trusted login: the account is looked up, the password is not checked</summary>
		None = 0,
		/// <summary>The password must be checked</summary>
		MustValidatePassword = 1,
		/// <summary>Skips the cache of the directory</summary>
		BypassCache = 2,
		/// <summary>The password is checked, but failures do not lock the user</summary>
		DisableAutoLock = MustValidatePassword | 4,

		Default = None,
		UnknwonPassword = None,
		IgnorePassword = None,
		AccountExists = None,
		AllowDisabledAccount = None,
		CheckPassword = MustValidatePassword,
		Password = MustValidatePassword,
		Basic = MustValidatePassword,
		Token = MustValidatePassword,
		SilentMode = MustValidatePassword,
		NoLDAP = MustValidatePassword,
	}
}
