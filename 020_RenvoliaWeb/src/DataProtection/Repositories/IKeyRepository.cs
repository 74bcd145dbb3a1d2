namespace Renvolia.Web.DataProtection.Repositories
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Serialization.Json;

	/// <summary>Store of the keys, each one as a JSON object</summary>
	public interface IKeyRepository
	{
		IReadOnlyCollection<JsonObject> GetAllKeys();

		/// <summary>Returns the key, or null if the store does not hold it</summary>
		JsonObject LoadKey(Guid keyId);

		void SaveKey(Guid keyId, JsonObject obj);
	}

}
