/*
 * Keeps authentication tokens in memory as JSON text keyed by token ID, with two secondary indexes
 * listing token IDs per subject and per client ID. Every access goes through one reader/writer
 * lock, and the write lock covers each change to all three maps, so they change together. Tokens
 * are serialized when added and deserialized on each read. The subject index compares
 * case-insensitively, while the ID map and client index compare ordinally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections.Lookup;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;

namespace Renvolia.Web.Hosting.Authentication
{

	/// <summary>
	/// In-Memory cache of tokens, for testing
	/// </summary>
	/// <typeparam name="TToken">Type of the tokens</typeparam>
	[DebuggerDisplay("Tokens={m_tokens.Count}, Subjects={m_tokensBySubject.Count}, Clients={m_tokensByClientId.Count}")]
	public class InMemoryTokenStore<TToken> : IAuthenticationTokenStore<TToken>
		where TToken : class, IAuthenticationToken
	{

		#region Private Members...

		/// <summary>Synchronization lock for multi-reader/single-writer access to the data structures</summary>
		private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

		/// <summary>Map of all the currently known tokens, mapped by their unique ID.</summary>
		private readonly Dictionary<string, TokenEntry> m_tokens = new Dictionary<string, TokenEntry>(StringComparer.Ordinal);

		/// <summary>Map of all the currently known tokens, mapped by their Subject ("User ID")</summary>
		private readonly HashLookup<string, string> m_tokensBySubject = new HashLookup<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Map of all the currently known tokens, mapped by their Client ID</summary>
		private readonly HashLookup<string, string> m_tokensByClientId = new HashLookup<string, string>(StringComparer.Ordinal);

		/// <summary>
		/// PackToken and UnpackToken share these settings, so stored text is read back with the
		/// settings that wrote it.
		/// </summary>
		private readonly CrystalJsonSettings m_jsonSettings;

		#endregion

		/// <summary>Create a new in-memory token store</summary>

		public InMemoryTokenStore()
			: this(null)
		{
		}

		/// <summary>Create a new in-memory token store</summary>
		public InMemoryTokenStore(CrystalJsonSettings jsonSettings)
		{
			// A null argument falls back to the compact JSON settings.
			m_jsonSettings = jsonSettings ?? CrystalJsonSettings.JsonCompact;
		}

		/// <summary>Represents a Token that has been packed into memory</summary>
		protected struct TokenEntry
		{
			/// <summary>
			/// Subject and ClientId are kept beside the JSON so removals can find the index
			/// groupings without deserializing the token.
			/// </summary>
			public readonly string Subject;
			public readonly string ClientId;
			public readonly string Data;

			public TokenEntry(string subject, string clientId, string data)
			{
				this.Subject = subject;
				this.ClientId = clientId;
				this.Data = data;
			}
		}

		/// <summary>
		/// Convert the rich security token into a memory-packed entry.
		/// </summary>
		protected virtual TokenEntry PackToken(TToken token)
		{
			// Subject and ClientId are copied out of the token, and the whole token is serialized
			// into Data.
			return new TokenEntry(
				token.Subject,
				token.ClientId,
				CrystalJson.Serialize(token, m_jsonSettings)
			);
		}

		/// <summary>Unpack a token entry into a useable Authentication ticket</summary>
		/// <param name="entry">Entry to unpack</param>
		/// <returns>Token or null if the entry was invalid</returns>
		protected virtual TToken UnpackToken(TokenEntry entry)
		{
			return CrystalJson.Deserialize<TToken>(entry.Data, m_jsonSettings);
		}

		public Task AddTokenAsync(TToken token, CancellationToken ct)
		{
			Contract.NotNull(token, nameof(token));
			ct.ThrowIfCancellationRequested();

			string tokenId = token.Id;
			// Id must be non-empty, while Subject and ClientId only need to be non-null, so an
			// empty string is accepted as a subject or client key.
			if (string.IsNullOrEmpty(tokenId)) throw new ArgumentException("Missing Token Id", nameof(token));
			if (token.Subject == null) throw new ArgumentException("Missing Subject", nameof(token));
			if (token.ClientId == null) throw new ArgumentException("Missing Client Id", nameof(token));

			// Serialization runs before the write lock is taken, keeping the locked section short.
			var entry = PackToken(token);
			using (ThreadMaster.GetWriteLock(m_lock))
			{
				// Cancellation is checked again once the lock is held, since waiting for it may
				// take time. Nothing has been changed yet at this point.
				ct.ThrowIfCancellationRequested();

				// Adding a token whose ID already exists replaces the stored entry under that ID.
				m_tokens[tokenId] = entry;
				m_tokensBySubject.AddOrUpdateGrouping(entry.Subject, tokenId, out _);
				m_tokensByClientId.AddOrUpdateGrouping(entry.ClientId, tokenId, out _);
			}

			return Task.CompletedTask;
		}

		public Task<TToken> GetTokenAsync(string tokenId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(tokenId, nameof(tokenId));
			ct.ThrowIfCancellationRequested();

			TokenEntry entry;
			using (ThreadMaster.GetReadLock(m_lock))
			{
				ct.ThrowIfCancellationRequested();

				// A missing ID yields a completed task with a null result rather than an
				// exception.
				if (!m_tokens.TryGetValue(tokenId, out entry))
				{ // not found ?
					return Task.FromResult<TToken>(null);
				}
			}

			// unpack
			var token = UnpackToken(entry);
			// Unpacking runs after the lock is released, using the struct copied out of the map.
			// The check rejects stored data whose Id differs from the key it was filed under.
			if (token.Id != tokenId)
			{
				throw new InvalidOperationException("The ID of the token in database does not match the key");
			}
			return Task.FromResult(token);
		}

		public Task<bool> RemoveTokenAsync(string tokenId, CancellationToken ct)
		{
			Contract.NotNull(tokenId, nameof(tokenId));
			ct.ThrowIfCancellationRequested();

			// The upgradable read lock lets the lookup proceed alongside readers, and it upgrades
			// to the write lock only when there is something to remove.
			using (ThreadMaster.GetUpgradableReadLock(m_lock))
			{
				ct.ThrowIfCancellationRequested();

				if (!m_tokens.TryGetValue(tokenId, out var entry))
				{ // not found ?
					return TaskHelpers.False;
				}

				using (ThreadMaster.GetWriteLock(m_lock))
				{
					ct.ThrowIfCancellationRequested();

					m_tokens.Remove(tokenId);
					// The entry's stored Subject and ClientId locate the index groupings that must
					// drop this ID.
					m_tokensBySubject.Remove(entry.Subject, tokenId);
					m_tokensByClientId.Remove(entry.ClientId, tokenId);
				}
			}

			// True is returned only after the token was found and removed; a missing ID returns
			// false earlier.
			return TaskHelpers.True;
		}

		public Task RemoveAllTokensBySubjectAsync(string subject, CancellationToken ct)
		{
			Contract.NotNull(subject, nameof(subject));
			ct.ThrowIfCancellationRequested();

			using (ThreadMaster.GetUpgradableReadLock(m_lock))
			{
				ct.ThrowIfCancellationRequested();
				var group = m_tokensBySubject.GetGrouping(subject);
				// An unknown subject, or one with no tokens, is not an error: the method returns
				// at once without taking the write lock.
				if (group == null || group.Count == 0)
				{
					return TaskHelpers.False;
				}

				using (ThreadMaster.GetWriteLock(m_lock))
				{
					ct.ThrowIfCancellationRequested();

					// Each ID in the subject's group is removed from the main map and the client
					// index. IDs no longer in the main map are skipped. The subject's whole
					// grouping is dropped after the loop.
					foreach (var tokenId in group)
					{
						if (m_tokens.TryGetValue(tokenId, out var entry))
						{
							m_tokensByClientId.Remove(entry.ClientId, tokenId);
							m_tokens.Remove(tokenId);
						}
					}
					m_tokensBySubject.Remove(subject);
				}
				return Task.CompletedTask;
			}
		}

		public List<string> GetAllSubjects()
		{
			List<string> res;
			using (ThreadMaster.GetReadLock(m_lock))
			{
				res = m_tokensBySubject.Keys.ToList();
			}
			// Sorting runs on the private copy after the lock is released. Subjects sort
			// case-insensitively to match the index comparer.
			res.Sort(StringComparer.OrdinalIgnoreCase);
			return res;
		}

		public List<string> GetAllClients()
		{
			List<string> res;
			using (ThreadMaster.GetReadLock(m_lock))
			{
				res = m_tokensByClientId.Keys.ToList();
			}
			res.Sort(StringComparer.Ordinal);
			return res;
		}

		public List<TToken> GetAllTokens()
		{
			List<TokenEntry> all;
			using (ThreadMaster.GetReadLock(m_lock))
			{
				// Entries are copied under the read lock, then unpacked and ordered by Issued
				// without holding it.
				all = m_tokens.Values.ToList();
			}
			return all
				.Select(entry => UnpackToken(entry))
				.OrderBy(user => user.Issued)
				.ToList();
		}

		public IQueryable<TToken> QueryUsers()
		{
			// The full sorted list is built first, so queries run in memory over that snapshot.
			return GetAllTokens().AsQueryable();
		}

	}
}
