using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Serialization.Json;
using JetBrains.Annotations;
using NodaTime;

namespace Renvolia.Data.JsonDb
{
	/// <summary>
	/// Ultra simple lexicographic key/values storage.
	/// </summary>
	/// <remarks>
	/// This backing storage works similar to a ConcurrentDictionary or a local Redis/MongoDB server focused on a single JSON database.
	/// It does not support:
	/// <list type="bullet">
	/// <item><description>multiple readers/writers accessing a same instance</description></item>
	/// <item><description>transactions (no rollback or locking)</description></item>
	/// <item><description>concurrent reads and writes</description></item>
	/// </list>
	/// <para>Only one single writer is expected to be able to modify the database, without concurrent reads. Reads may be concurrent, but calling methods is not thread safe.</para>
	/// </remarks>
	public interface IJsonDataStorage : IDisposable
	{

		/// <summary>Name of the backing storage type</summary>
		[NotNull]
		string Type { get; }

		/// <summary>If true, the methods that normally return a Task are guaranteed to yield immediately</summary>
		bool AlwaysCompleteImmediately { get; }

		/// <summary>URI of the document source (null or empty if not backed by any actual storage).</summary>
		[CanBeNull]
		string Uri { get; }

		#region Sync API...

		/// <summary>Initialize the backing store</summary>
		void Open(CancellationToken ct);

		/// <summary>Check the connection status with the store</summary>
		(bool Success, string? Error) CheckConnection();

		/// <summary>Flush any internal cache</summary>
		void Flush(CancellationToken ct);

		/// <summary>Deletes all existing keys in the store</summary>
		void DeleteEverything(CancellationToken ct);

		/// <summary>Check if a document with a specific key exists</summary>
		bool Exists(string key, CancellationToken ct);

		/// <summary>Fetch a document from the store, by its key</summary>
		/// <param name="key">Unique identifier of the document</param>
		/// <param name="ct"></param>
		/// <returns>Untyped document, or null if not found</returns>
		[NotNull]
		Slice Get(string key, CancellationToken ct);

		/// <summary>Store or replace the value an element in the store</summary>
		/// <param name="key">Unique key of the document</param>
		/// <param name="value">New value of the document</param>
		/// <param name="ct"></param>
		/// <returns>True if an existing document was replaced, or false if a new document was added</returns>
		bool Put(string key, Slice value, CancellationToken ct);

		/// <summary>Delete a document from the store, by its key</summary>
		/// <param name="key">Unique identifier of the document</param>
		/// <param name="ct"></param>
		/// <returns>True if the document was correctly deleted, or false if no document with this key was found.</returns>
		bool Delete(string key, CancellationToken ct);

		/// <summary>Delete a document from the store, by its key, and return its last value</summary>
		/// <param name="key">Unique identifier of the document</param>
		/// <param name="ct"></param>
		/// <returns>Untyped value of the document that was deleted, or empty (<see cref="Slice.Nil" />) if not document with the given key was found.</returns>
		Slice DeleteAndReturn(string key, CancellationToken ct);

		/// <summary>Include all the keys that starts with the specified prefix</summary>
		/// <param name="pattern">Only the keys that start with this prefix (can contain '*')</param>
		/// <param name="ct"></param>
		/// <returns>Ordered list of matching keys</returns>
		[NotNull, ItemNotNull]
		List<string> List([NotNull] string pattern, CancellationToken ct);

		#endregion

		#region Async API...

		/// <summary>
		/// Async form of Open; when AlwaysCompleteImmediately is true, this and the other tasks
		/// below are already complete on return.
		/// </summary>
		Task OpenAsync(CancellationToken ct);

		/// <summary>Check the connection status with the store</summary>
		Task<(bool Success, string? Error)> CheckConnectionAsync(CancellationToken ct);

		/// <summary>
		/// Async form of Flush.
		/// </summary>
		Task FlushAsync(CancellationToken ct);

		/// <summary>
		/// Removes every key; the store has no transactions, so this cannot be rolled back.
		/// </summary>
		Task DeleteEverythingAsync(CancellationToken ct);

		/// <summary>
		/// Async form of Exists.
		/// </summary>
		Task<bool> ExistsAsync(string key, CancellationToken ct);

		/// <summary>
		/// Same result as Get for a given key.
		/// </summary>
		Task<Slice> GetAsync(string key, CancellationToken ct);

		/// <summary>
		/// True when an existing document was replaced, false when a new one was added.
		/// </summary>
		Task<bool> PutAsync(string key, Slice value, CancellationToken ct);

		/// <summary>
		/// False when no document had this key.
		/// </summary>
		Task<bool> DeleteAsync(string key, CancellationToken ct);

		/// <summary>
		/// Returns Slice.Nil when no document had this key.
		/// </summary>
		Task<Slice> DeleteAndReturnAsync(string key, CancellationToken ct);

		/// <summary>
		/// The pattern is a key prefix that may contain '*'; matching keys come back ordered.
		/// </summary>
		Task<List<string>> ListAsync([NotNull] string pattern, CancellationToken ct);

		#endregion

	}
}
