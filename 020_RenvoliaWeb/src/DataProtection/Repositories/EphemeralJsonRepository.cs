/*
 * Keeps key JSON objects in an in-memory dictionary by id, deep-copying on every save and read so
 * callers never share mutable objects with the store. A missing id loads as null, and everything
 * is lost with the instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvolia.Serialization.Json;

namespace Renvolia.Web.DataProtection.Repositories
{

	[DebuggerDisplay("Count={Keys.Count}")]
	public class EphemeralJsonRepository : IKeyRepository
	{
		private Dictionary<Guid, JsonObject> Keys { get; } = new Dictionary<Guid, JsonObject>();

		public IReadOnlyCollection<JsonObject> GetAllKeys()
		{
			return this.Keys.Values.Select(x => x.Copy(deep: true)).ToList().AsReadOnly();
		}

		public JsonObject LoadKey(Guid keyId)
		{
			this.Keys.TryGetValue(keyId, out var key);
			return key?.Copy(deep: true);
		}

		public void SaveKey(Guid keyId, JsonObject obj)
		{
			this.Keys[keyId] = obj.Copy(deep: true);
		}
	}

}
