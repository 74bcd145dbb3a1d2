/*
 * Keeps one queue's ticket ids as a list in a shared JsonDatabase, under a key built from
 * Keys.Items and the queue id, so several queues can share one database without clashing.
 */
using Renvolia.Data.JsonDb;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Printing;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Spooling.Serialization
{
	public class JsonDbSpoolingQueueSerializer : ISpoolingQueueSerializer
	{
		public string Id { get; }
		public JsonDatabase JsonDb { get; }
		public SpoolingQueueConfig Config { get; }

		public JsonDbSpoolingQueueSerializer(string id, SpoolingQueueConfig config, JsonDatabase jsDb)
		{
			this.Id = id;
			this.JsonDb = jsDb;
			this.Config = config;
			// Fills an empty Config.Id with the queue id. The config object is changed in place,
			// so every other holder of it sees the new id.
			if (string.IsNullOrEmpty(this.Config.Id)) this.Config.Id = this.Id;
		}

		public Task AddItem(string ticketId, CancellationToken ct)
		{
			return this.JsonDb.ListAddAsync(string.Format(Keys.Items, this.Id), ticketId, ct: ct);
		}

		public Task<IList<string>> GetAllTickets(CancellationToken ct)
		{
			return this.JsonDb.ListEnumAsync<string>(string.Format(Keys.Items, this.Id), ct: ct);
		}

		public Task RemoveItem(string ticketId, CancellationToken ct)
		{
			// Matches entries against ticketId with ordinal string equality.
			return this.JsonDb.ListRemoveAsync(string.Format(Keys.Items, this.Id), ticketId, (s, s1) => s == s1, ct: ct);
		}

		public Task RemoveEverythingAsync(CancellationToken ct)
		{
			// Deleting the key drops the whole ticket list in one step.
			return this.JsonDb.DeleteAsync(string.Format(Keys.Items, this.Id), ct: ct);
		}

		public static class Keys
		{
			/// <summary>
			/// Queue id "Q1" gives the key "Q1:Jobs".
			/// </summary>
			public static string Items = "{0}:Jobs";

		}
	}
}
