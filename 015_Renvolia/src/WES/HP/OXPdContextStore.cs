/*
 * Keeps per-queue printer session state in a JsonDatabase: reserved authentication context ids, a
 * UI context id, a permissions map, and accessory records with a current-accessory pointer and
 * per-accessory context links. Every key is built once in the constructor by prefixing text with
 * the queue id. Most methods wrap one database call. The accessory methods chain two calls so that
 * a record is written before the pointer or link that names it, and clearing the current accessory
 * also drops its context link.
 */
namespace Renvolia.WES.HP
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Runtime;
	using Renvolia.Data.JsonDb;
	using Renvolia.WES.HP.SoapManagement;
	using static Renvolia.WES.HP.SoapManagement.HPSoapMessageBuilder;


	/// <summary>
	/// Holds nothing but the key strings and the database, so concurrent callers coordinate only
	/// through the database itself.
	/// </summary>
	public class OXPdContextStore
	{

		public string QueueId { get; }

		/*
		 * Key          :JsonDbQueue:spool1:OXPd:AuthenticationContextId:<ContextId>
		 * Value type   :string
		 */
		public string AuthContextIdKey { get; }

		public string AuthContextIdRootKey { get; }

		public string UiContextIdKey { get; }

		public string AvailablePermissionsKey { get; }

		/*
		 * Key          : JsonDbQueue:spool1:OXPd:Accessories:CurrentAccessory
		 * Value type   : string
		 */
		public string CurrentAccessoryIdKey { get; }

		/*
		 * Key          :JsonDbQueue:spool1:OXPd:Accessories:
		 * Value type   :Accessory
		 */
		public string AccessoryKey { get; }

		/*
		 * Key          : JsonDbQueue:spool1:OXPd:Accessories:ContextIds:<AccessoryId>
		 * Value type   : string
		 */
		public string AccessoryContextIds { get; }

        /// <summary>
        /// Database used by the Store
        /// </summary>
        public JsonDatabase Store { get; }

        /// <summary>
        /// Create an OXPd context store that writes to a <see cref="JsonDatabase"/>
        /// </summary>
        /// <param name="store">JsonDatabase that will be used to store the OXPd contexts</param>
        /// <param name="queueId">Id of the queue whose contexts are stored</param>
        public OXPdContextStore(JsonDatabase store, string queueId)
        {
            Contract.NotNull(store);
            Contract.NotNullOrEmpty(queueId);

            this.Store = store;
            this.QueueId = queueId;

			// The {0} placeholder is filled by string.Format with the context id, so queue q1 and
			// id abc give q1:OXPd:AuthenticationContextId:abc.
			this.AuthContextIdKey = this.QueueId + ":OXPd:AuthenticationContextId:{0}";
			// This is the same text without the placeholder, and it serves as the prefix when
			// enumerating every reservation.
			this.AuthContextIdRootKey = this.QueueId + ":OXPd:AuthenticationContextId:";
			this.UiContextIdKey = this.QueueId + "OXPd:UIContextId";
			this.AvailablePermissionsKey = this.QueueId + "OXPd:AvailablePermissionsCaseSensitive";
			this.CurrentAccessoryIdKey = this.QueueId + "OXPd:Accessories:CurrentAccessory";
			// The pointer and context-link keys below begin with this prefix, so enumerating it
			// returns them too, and GetAllAccessories must filter them out.
			this.AccessoryKey = this.QueueId + "OXPd:Accessories:";
			this.AccessoryContextIds = this.QueueId + "OXPd:Accessories:ContextIds:";
        }

		public Task<List<string>> GetCurrentlyReservedAuthContextes(CancellationToken ct)
		{
			// A reservation is only the presence of its key, so listing the keys under the root
			// lists what is reserved.
			return this.Store.EnumKeysAsync(this.AuthContextIdRootKey + "*", ct);
		}

		public Task<string> GetUiContextId(CancellationToken ct)
		{
			return this.Store.GetAsync<string>(this.UiContextIdKey, ct);
		}

		public Task<Dictionary<string, string>> GetAvailablePermissions(CancellationToken ct)
		{
			return this.Store.GetAsync<Dictionary<string, string>>(this.AvailablePermissionsKey, ct);
		}

		public Task ReserveAuthContextId(string authContextId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(authContextId);
			// The id is both the key suffix and the stored value, and reserving it again writes
			// the same key.
			return this.Store.SetAsync(string.Format(this.AuthContextIdKey, authContextId), authContextId, ct);
		}

		public Task ReleaseAuthContextId(string authContextId, CancellationToken ct)
		{
			return this.Store.DeleteAsync(string.Format(this.AuthContextIdKey, authContextId), ct);
		}

		public Task<bool> IsAuthContextIdReserved(string authContextId, CancellationToken ct)
		{
			return this.Store.ExistsAsync(string.Format(this.AuthContextIdKey, authContextId), ct);
		}

		public Task SetUiContextId(string uiContextId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(uiContextId);
			return this.Store.SetAsync(this.UiContextIdKey, uiContextId, ct);
		}

		public Task DeleteUiContextId(CancellationToken ct)
		{
			return this.Store.DeleteAsync(this.UiContextIdKey, ct);
		}

		public Task SetAvailablePermissions(Dictionary<string, string> permissions, CancellationToken ct)
		{
			Contract.NotNull(permissions);
			return this.Store.SetAsync(this.AvailablePermissionsKey, permissions, ct);
		}

		public Task DeleteAvailablePermissions(CancellationToken ct)
		{
			return this.Store.DeleteAsync(this.AvailablePermissionsKey, ct);
		}

		public async Task<Accessory> GetCurrentAccessory(CancellationToken ct)
		{
			var currentId = await this.Store.GetAsync<string>(this.CurrentAccessoryIdKey, ct);
			// A missing or empty pointer means there is no current accessory, so the method
			// returns null without a second lookup.
			if (string.IsNullOrEmpty(currentId))
			{
				return null;
			}
			return await this.Store.GetAsync<Accessory>(this.AccessoryKey + currentId, ct);

		}

		public Task<string> GetContextIdForAccessory(string accessoryId, CancellationToken ct)
		{
			return this.Store.GetAsync<string>(this.AccessoryContextIds + accessoryId, ct);
		}

		public async Task<List<Accessory>> GetAllAccessories(CancellationToken ct)
		{
			var ids = await this.Store.EnumKeysAsync(this.AccessoryKey + "*", ct);
			// This returns null rather than an empty list when no keys exist, but the list can
			// still come back empty if every key is a pointer or link.
			if (ids == null || ids.Count == 0)
			{
				return null;
			}
			var res = new List<Accessory>(ids.Count);
			foreach (var id in ids)
			{
				// The store lists keys without the prefix, and the pointer and context-link keys
				// share it.
				var key = this.AccessoryKey + id;
				// For example, id CurrentAccessory rebuilds the pointer key and id ContextIds:abc
				// rebuilds a link key, and both are skipped.
				if (key == this.CurrentAccessoryIdKey || key.StartsWith(this.AccessoryContextIds, System.StringComparison.Ordinal))
				{
					continue;
				}
				var accessory = await this.Store.GetAsync<Accessory>(key, ct);
				// Null reads are skipped rather than added to the result.
				if (accessory != null)
				{
					res.Add(accessory);
				}
			}
			return res;
		}

		public async Task<string> GetCurrentAccessoryContextId(CancellationToken ct)
		{
			var currentId = await this.Store.GetAsync<string>(this.CurrentAccessoryIdKey, ct);
			if (string.IsNullOrEmpty(currentId))
			{
				return null;
			}
			return await this.Store.GetAsync<string>(this.AccessoryContextIds + currentId, ct);
		}

		public async Task RemoveCurrentAccesory(CancellationToken ct)
		{
			// Removing the pointer and reading its old value in one call gives the id whose
			// context link must also go. The accessory record itself is left in place.
			var currentId = await this.Store.DeleteAndReturnAsync<string>(this.CurrentAccessoryIdKey, null, ct);
			if (!string.IsNullOrEmpty(currentId))
			{
				await this.Store.DeleteAsync((this.AccessoryContextIds + currentId), ct);
			}
		}

		public async Task RemoveAccessory(Accessory accessory, CancellationToken ct)
		{
			Contract.NotNull(accessory);
			// This deletes only the record and leaves any current pointer or context link for the
			// same id untouched.
			await this.Store.DeleteAsync(this.AccessoryKey + accessory.UniqueId, ct);
		}

		public async Task SetCurrentAccessory(Accessory accessory, CancellationToken ct)
		{
			// The accessory is added only when absent, so an existing record is not rewritten. If
			// adding throws, the pointer is never set to name it.
			var exists = await this.AccessoryExists(accessory, ct);
			if (!exists)
			{
				await this.AddAccessory(accessory, ct);
			}
			await this.Store.SetAsync(this.CurrentAccessoryIdKey, accessory.UniqueId, ct);
		}

		public async Task SetAccessoryContextId(Accessory accessory, string contextId, CancellationToken ct)
		{
			var exists = await this.AccessoryExists(accessory, ct);
			if (!exists)
			{
				await this.AddAccessory(accessory, ct);
			}
			// The link is written only after the record is known to exist, under the accessory's
			// UniqueId.
			await this.Store.SetAsync(this.AccessoryContextIds + accessory.UniqueId, contextId, ct);
		}

		public Task<bool> AccessoryExists(Accessory accessory, CancellationToken ct)
		{
			// The accessory is dereferenced without a check, so callers must pass a non-null one.
			return this.Store.ExistsAsync(this.AccessoryKey + accessory.UniqueId, ct);
		}

		public Task AddAccessory (Accessory accessory, CancellationToken ct)
		{
			return this.Store.SetAsync(this.AccessoryKey + accessory.UniqueId, accessory, ct);
		} 

		public Task RemoveContextId(string accessoryId, CancellationToken ct)
		{
			// Only null is rejected, and an empty id deletes the key equal to the bare link
			// prefix.
			Contract.NotNull(accessoryId);
			return this.Store.DeleteAsync(this.AccessoryContextIds + accessoryId, ct);
		}

	}
}
