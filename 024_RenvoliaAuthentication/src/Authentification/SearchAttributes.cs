using System;

namespace Renvolia.Authentification
{
	/// <summary>Attributes that a user search looks into</summary>
	[Flags]
	public enum SearchAttributes
	{
		None = 0,
		Login = 1,
		FullName = 2,
		Email = 4,
		Mail = Email,
	}
}
