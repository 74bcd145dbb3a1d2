namespace Renvolia.WES.Scan
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Data.JsonDb;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using NodaTime;

	/// <summary>
	/// Manage storage & retrieval of scan tickets and indexes
	/// </summary>
	/// <remarks>
	/// Tickets are stored in blocks under the key "ScanTicketStore:Tickets:{id}", while date indexes are stored under key "ScanTicketStore:Dates:{epoch}"
	/// </remarks>
	public class ScanTicketStore
	{
		#region Private Fields...

		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", "ScanTicketStore");

		private static class Tokens
		{
			/// <summary>
			/// Format argument is the ticket id.
			/// </summary>
			public static readonly string TicketKey = "ScanTicketStore:Tickets:{0}";
			/// <summary>
			/// Format argument is the minute since the Unix epoch.
			/// </summary>
			public static readonly string DateIndex = "ScanTicketStore:Dates:{0}";
		}
		#endregion

		#region Public Properties...

		public JsonDatabase JsonDb { get; }
		public IClock Clock { get; }

		#endregion

		public ScanTicketStore(JsonDatabase jsonDb, IClock clock = null)
		{
			this.JsonDb = jsonDb;
			this.Clock = clock ?? SystemClock.Instance;
		}
		
		/// <summary>
		/// Create a new ticket, and add it to date indexes
		/// </summary>
		/// <param name="id"></param>
		/// <param name="ticket"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task CreateTicketAsync(string id, ScanTicket ticket, CancellationToken ct)
		{
			// Minute bucket: 1,700,000,123,456 ms / 60,000 = 28,333,335. All tickets created
			// within that minute share one index entry.
			string dateIndexKey = string.Format(Tokens.DateIndex, Clock.GetCurrentInstant().ToUnixTimeMilliseconds() / (60 * 1000));
			// The first ticket of a minute creates the array [id]. Later ones append to it. The
			// index is written before the ticket, so it may list an id with no ticket, which the
			// purge skips.
			await this.JsonDb.AddOrUpdateAsync(dateIndexKey, () => JsonArray.Create(id), (val, created) =>
			{
				if (!created)
					val.Add(id);
				return val;
			}, ct);
			// Records the bucket on the ticket so deletion can unlink it without scanning every
			// index.
			ticket.Set(ScanTicket.Tokens.DateIndexKey, dateIndexKey);
			await this.JsonDb.SetValueAsync(string.Format(Tokens.TicketKey, id), ScanTicket.JsonPack(ticket, JsonDb.Configuration.JsonSettings, JsonDb.Configuration.DefaultResolver), ct);
		}
		
		/// <summary>
		/// Returns the ticket stored under the given id (null if it cannot be found)
		/// </summary>
		/// <param name="id"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<ScanTicket> GetTicketAsync(string id, CancellationToken ct)
		{
			return this.JsonDb.GetAsync<ScanTicket>(string.Format(Tokens.TicketKey, id), ct: ct);
		}

		/// <summary>
		/// Update ticket only if condition is verified
		/// </summary>
		/// <param name="id"></param>
		/// <param name="update"></param>
		/// <param name="condition"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<IConditionResult> UpdateTicketAsync(string id, Action<ScanTicket> update, Func<ScanTicket, IConditionResult> condition, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id, "id");
			Contract.NotNull(update, "update");
			Contract.NotNull(condition, "condition");

			// Stays invalid when no ticket exists, so callers can tell a missing ticket from a
			// refused condition.
			IConditionResult result = SimpleConditionResult.Invalid();
			await this.JsonDb.AddOrUpdateAsync<ScanTicket>(string.Format(Tokens.TicketKey, id), () => null, (ticket, created) =>
			{
				// created or null means no ticket was stored under the id, so neither the
				// condition nor the update runs.
				if (created || ticket == null)
					return;
				result = condition(ticket);
				if (!result.IsValid)
					return;
				// Runs only after the condition passed on this same ticket instance.
				update(ticket);
			}, ct);
			return result;
		}

		/// <summary>
		/// Delete a ticket from the store, remove it from date indexes (only if it can be found)
		/// </summary>
		/// <param name="id"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<ScanTicket> DeleteTicketAsync(string id, CancellationToken ct)
		{
			// The ticket is removed before its index entry, so the ticket is gone even if
			// unlinking fails.
			ScanTicket ticket = await this.JsonDb.DeleteAndReturnAsync<ScanTicket>(string.Format(Tokens.TicketKey, id), null, ct: ct);

			if (ticket != null)
			{
				string dateIndex = ticket.Get<string>(ScanTicket.Tokens.DateIndexKey);
				if (dateIndex != null)
				{
					bool shouldDelete = false;
					await this.JsonDb.AddOrUpdateAsync<JsonArray>(dateIndex, () => null, (array, created) =>
					{
						if (!created)
						{
							array.Remove(id);
							shouldDelete = array.Count == 0;
						}
					}, ct);
					// An index left empty is dropped so the purge does not revisit it.
					if (shouldDelete)
						await this.JsonDb.DeleteAsync(dateIndex, ct);
				}
				return ticket;
			}
			return null;
		}

		/// <summary>
		/// Remove any ticket older than the given date from the store, as well as in date index store
		/// </summary>
		/// <param name="date"></param>
		/// <param name="ct"></param>
		public async Task<List<ScanTicket>> DeleteTicketOlderThan(Instant date, CancellationToken ct)
		{
			// Cutoff bucket. Buckets at or before this minute are purged, including the cutoff
			// minute itself.
			long minutesSinceEpoch = date.ToUnixTimeMilliseconds() / (60 * 1000);
			
			List<string> keys = await this.JsonDb.EnumKeysAsync(string.Format(Tokens.DateIndex, "*"), ct);

			List<ScanTicket> res = new List<ScanTicket>();
			foreach (string key in keys)
			{
				// Each enumerated key is used as the minute suffix and re-prefixed to address the
				// index.
				string localKey = string.Format(Tokens.DateIndex, key);
				// A non-numeric bucket is deleted without touching the tickets it lists.
				if (!long.TryParse(key, out long d))
				{
					if (Sioux.IsWarning)
						Sioux.Warning("Found key [" + key + "] with invalid format under dateIndex, removing it and its values...");
					await this.JsonDb.DeleteAsync(localKey, ct);
					continue;
				}
				if (d > minutesSinceEpoch)
					continue;
				List<string> ids = await this.JsonDb.GetAsync<List<string>>(localKey, ct);
				foreach (string id in ids)
				{
					ScanTicket ticket = await this.JsonDb.DeleteAndReturnAsync<ScanTicket>(string.Format(Tokens.TicketKey, id), null, ct: ct);
					// Ids whose ticket was already deleted are skipped.
					if (ticket == null)
						continue;
					res.Add(ticket);
				}
				// The bucket is dropped only after all of its tickets have been processed.
				await this.JsonDb.DeleteAsync(localKey, ct);
			}
			return res;
		}
	}

	public class SimpleConditionResult : IConditionResult
	{
		public bool IsValid { get; set; }

		/// <summary>
		/// Each access returns a new delegate, and each call returns a new valid result.
		/// </summary>
		public static Func<ScanTicket, IConditionResult> True
		{
			get { return (o) => { return Valid(); }; }
		}

		public static SimpleConditionResult Valid()
		{
			return new SimpleConditionResult { IsValid = true };
		}

		public static SimpleConditionResult Invalid()
		{
			return new SimpleConditionResult { IsValid = false };
		}
	}
}
