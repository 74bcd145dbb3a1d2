namespace Renvolia.Web.DataProtection.KeyManagement
{
	using System;
	using System.Collections.Generic;

	/// <summary>Creates and lists the keys kept in a store</summary>
	public interface IKeyManager
	{
		IReadOnlyCollection<IKey> GetAllKeys();

		IKey CreateNewKey(DateTimeOffset activationDate, DateTimeOffset expirationDate);
	}

}
