/*
 * Presents a key-value store of JSON values, binary blobs, hashes and lists on top of an
 * IJsonDataStorage that the configuration creates when Open or OpenAsync runs. Keyed operations
 * validate the key, require an open store and run under a per-key lock from m_locks, so reads and
 * read-modify-write cycles on one key do not interleave within this instance. Typed reads go
 * through Fetch, which gets raw bytes from the store and hands them to ParseAndCheck. Updates go
 * through Modify, which passes the current value to a callback and saves only when the callback
 * returns a changed ModifyResult. Store errors are wrapped in JsonDbException unless
 * PassThroughException lets them through.
 */
using Renvolia;


namespace Renvolia.Data.JsonDb
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;

	/// <summary>
	/// Database instance bound to one name and one configuration. It owns the store it creates and
	/// releases it on Dispose; after that, Open builds a new store.
	/// </summary>
	public sealed class JsonDatabase : IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("JSDB", "JsonDatabase");


		#region Constructors...

		/// <summary>
		/// Only records the name and configuration. No store exists until Open or OpenAsync runs,
		/// so any data operation called before then fails in EnsureIsLoaded.
		/// </summary>
		public JsonDatabase(string name, JsonDbConfiguration configuration)
		{
			Contract.NotNullOrEmpty(name);
			Contract.NotNull(configuration);
			m_name = name;
			m_configuration = configuration;
		}
		#endregion

		#region Public Properties...

		/// <summary>Database Type</summary>
		public string Type => m_store?.Type ?? "unknown";

		/// <summary>Name of the database instance</summary>
		public string Name => m_name;

		/// <summary>DB Configuration</summary>
		public JsonDbConfiguration Configuration => m_configuration;

		/// <summary>Low-level data store</summary>
		/// <remarks>Can use used to interact directly with the raw data: avoid at all cost, unless you are building a tool on top of Json DB, like a data migrator or backup tool</remarks>
		public IJsonDataStorage Store => m_store;

		/// <summary>Last connectivity error (if any)</summary>
		public string LastError { get; private set; }

		#endregion

		/// <summary>List of lookup, one for each key</summary>
		private readonly AsyncLockTable<string> m_locks = new AsyncLockTable<string>(StringComparer.Ordinal);

		#region Public Methods...

		/// <summary>
		/// Once the store is initialized, a second call returns without touching it.
		/// </summary>
		public void Open()
		{
			if (!m_initialized) Initialize();
		}

		/// <summary>
		/// Returns an already completed task when the store is open. Otherwise it awaits
		/// InitializeAsync, which sets m_initialized only after the store has opened.
		/// </summary>
		public Task OpenAsync(CancellationToken ct)
		{
			if (m_initialized) return Task.CompletedTask;
			return InitializeAsync(ct);
		}

		/// <summary>
		/// Asks the store for a (success, error) pair and copies it into LastError, clearing
		/// LastError on success so it always reflects the latest check.
		/// </summary>
		public async Task<ValueTuple<bool, string>> CheckConnectionAsync(CancellationToken ct)
		{
			var x = await m_store.CheckConnectionAsync(ct);
			LastError = x.Success ? null : x.Error;
			return x;
		}

		/// <summary>
		/// Blocking twin of CheckConnectionAsync with the same LastError handling. It calls m_store
		/// directly, so Open must have run first.
		/// </summary>
		public ValueTuple<bool, string> CheckConnection()
		{
			var x = m_store.CheckConnection();
			LastError = x.Success ? null : x.Error;
			return x;
		}

		/// <summary>Returns true if the current backend supports caching</summary>
		public bool IsCacheAvailable()
		{
			// Before Open, and after Dispose, there is no store and therefore no cache.
			if (this.Store == null) return false;
			// Only the SQL-backed store can report cache support; any other store type answers
			// false.
			if (!(this.Store is JsonDbSqlStore sql)) return false;

			return sql.CanUseCache();
		}

		/// <summary>Deletes everything in the database</summary>
		public void DeleteEverything(bool everyDataWillBeLostForever, CancellationToken ct = default)
		{
			// The flag must be passed as true on purpose; false throws InvalidOperationException
			// before the store is touched.
			if (!everyDataWillBeLostForever) throw new InvalidOperationException();
			EnsureIsLoaded();
			m_store.DeleteEverything(ct);
		}

		/// <summary>Deletes everything in the database</summary>
		public Task DeleteEverythingAsync(bool everyDataWillBeLostForever, CancellationToken ct)
		{
			// Same guard as the blocking version. The store's task is returned directly, so store
			// failures surface unwrapped when the task is awaited.
			if (!everyDataWillBeLostForever) throw new InvalidOperationException();
			EnsureIsLoaded();
			return m_store.DeleteEverythingAsync(ct);
		}

		#endregion

		#region Start / Stop / Initialize...

		/// <summary>
		/// Database name that JsonDbException messages and the Name property use.
		/// </summary>
		private readonly string m_name;
		private readonly JsonDbConfiguration m_configuration;
		/// <summary>
		/// Set only after the store has opened and reset by Dispose. EnsureIsLoaded checks it
		/// before every data operation.
		/// </summary>
		private bool m_initialized;
		/// <summary>
		/// Created by the configuration with a back-reference to this database. It is null before
		/// Open and after Dispose.
		/// </summary>
		private IJsonDataStorage m_store;
		private const int MAX_RETRY_DEFAULT = 5;

		/// <summary>
		/// The store is opened before the flag is set. If Open throws, the database still reports
		/// itself as not initialized, and a later Open creates a new store from scratch.
		/// </summary>
		internal void Initialize(CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();

			// create the implementation
			m_store = Configuration.CreateStore(this);

			// and initialize it
			m_store.Open(ct);

			// connect
			m_initialized = true;
		}

		/// <summary>
		/// Async variant of Initialize. A store flagged AlwaysCompleteImmediately is opened
		/// synchronously, so no continuation is needed; any other store is awaited without
		/// capturing the synchronization context.
		/// </summary>
		internal async Task InitializeAsync(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// create the implementation
			m_store = Configuration.CreateStore(this);

			// Initialize...
			if (m_store.AlwaysCompleteImmediately)
			{
				ct.ThrowIfCancellationRequested();

				m_store.Open(ct);
			}
			else
			{
				await m_store.OpenAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
			}
			m_initialized = true;
		}

		/// <summary>
		/// Disposes and drops the store and clears the flag, so later data operations fail in
		/// EnsureIsLoaded until Open is called again. A second Dispose finds m_store null and does
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			m_store?.Dispose();
			m_store = null;
			m_initialized = false;
		}
		#endregion

		#region Private Helpers...

		/// <summary>
		/// Guard shared by the data operations: throws a JsonDbException with no key when Open has
		/// not completed.
		/// </summary>
		private void EnsureIsLoaded()
		{
			if (!m_initialized)
			{
				throw new JsonDbException(null, m_name, "Database must be initialized before any operation");
			}
		}

		/// <summary>
		/// Encodes any non-binary value to JSON bytes using the configuration's settings and
		/// resolver. Save and SaveAsync pass the result straight to the store.
		/// </summary>
		private Slice Serialize<T>(T value)
		{
			return CrystalJson.ToBuffer(value, m_configuration.JsonSettings, m_configuration.DefaultResolver);
		}

		/// <summary>
		/// Turns raw store bytes into a JsonDbObject. A null Slice means the key is absent. Binary
		/// items are returned without JSON parsing. Other items are parsed, shape-checked when they
		/// are List or Hash, and bound to T.
		/// </summary>
		private JsonDbObject<T> ParseAndCheck<T>(string key, Slice data, bool required, JsonDbItemType expectedType)
		{
			// Absent key: throws when required is true; otherwise returns null, which callers read
			// as missing=true.
			if (data.IsNull)
			{
				if (required) throw new JsonDbException(key, m_name, $"Key '{key}' was not found");
				return null;
			}

			JsonValue value;

			// Binary values come back as raw bytes in one of three shapes; any other T is rejected
			// with a JsonDbException that names the type.
			if (expectedType == JsonDbItemType.Binary)
			{ // binary data are directly handled
				if (typeof(T) == typeof(Slice))
				{
					// The double cast through object lets the generic T be returned once T is
					// known at runtime to be Slice.
					var slice = (T) (object) data;
					return new JsonDbObject<T>(key, slice, JsonDbItemType.Binary);
				}
				else if (typeof(T) == typeof(byte[]))
				{
					var blob = (T) (object) data.GetBytes();
					return new JsonDbObject<T>(key, blob, JsonDbItemType.Binary);
				}
				else if (typeof(T) == typeof(ArraySegment<byte>))
				{
					var blob = (T) (object) (ArraySegment<byte>) data;
					return new JsonDbObject<T>(key, blob, JsonDbItemType.Binary);
				}
				else
				{
					throw new JsonDbException(key, m_name, "Unable to deserialize binary data into type " + TypeHelper.GetFriendlyName(typeof(T)));
				}
			}

			// Parse
			value = CrystalJson.Parse(data, this.Configuration.JsonSettings);

			// check if this is what we are expecting
			switch (expectedType)
			{
				// List items must parse to an array, but a JSON null is accepted too. That is why
				// the list selectors test array == null as well as missing.
				case JsonDbItemType.List:
				{
					if (!value.IsArray && !value.IsNull)
					{
						throw new JsonDbException(key, m_name, $"Was expecting an Array for Key '{key}', but got a {value.Type} instead");
					}
					break;
				}
				// Hash items must parse to an object, and JSON null is tolerated in the same way.
				// Value items get no shape check at all.
				case JsonDbItemType.Hash:
				{
					if (!value.IsMap && !value.IsNull)
					{
						throw new JsonDbException(key, m_name, $"Was expecting an Object for Key '{key}', but got a {value.Type} instead");
					}
					break;
				}
			}

			// Bind to the type
			var bound = value.As<T>(this.Configuration.DefaultResolver);

			// Inflate it back
			return new JsonDbObject<T>(key, bound, expectedType);
		}

		/// <summary>
		/// Async read of one key: validates the key, requires an open store, and uses the
		/// synchronous Get when the store says it always completes immediately. Cancellation is
		/// checked again before parsing, so a cancelled call never returns parsed data.
		/// </summary>
		private async Task<JsonDbObject<T>> FetchAsync<T>(string key, bool required, JsonDbItemType expectedType, CancellationToken ct)
		{
			// first check the key....
			CheckIsValidKey(key);

			EnsureIsLoaded();

			try
			{
				Slice data;

				if (m_store.AlwaysCompleteImmediately)
				{
					ct.ThrowIfCancellationRequested();
					data = m_store.Get(key, ct);
				}
				else
				{
					data = await m_store.GetAsync(key, ct).ConfigureAwait(continueOnCapturedContext: false);
				}

				ct.ThrowIfCancellationRequested();
				return ParseAndCheck<T>(key, data, required, expectedType);
			}
			catch (Exception ex) when (!PassThroughException(ex))
			{
				// Any other failure, including parse or binding errors from ParseAndCheck, is
				// wrapped with the key and the database name. Exceptions that PassThroughException
				// accepts propagate as they are.
				throw new JsonDbException(key, m_name, inner: ex);
			}
		}

		/// <summary>
		/// Async write of one key. Binary kinds accept byte[], ArraySegment&lt;byte&gt; or Slice
		/// as-is; everything else is JSON-serialized. The bytes then go to Put or PutAsync
		/// depending on AlwaysCompleteImmediately. It takes no lock itself; callers such as
		/// WriteAsync and ModifyAsync already hold the key lock.
		/// </summary>
		private async Task SaveAsync<T>(string key, T value, JsonDbItemType storageType, CancellationToken ct)
		{
			CheckIsValidKey(key);

			EnsureIsLoaded();

			ct.ThrowIfCancellationRequested();

			try
			{
				Slice data;

				if (storageType == JsonDbItemType.Binary)
				{
					if (typeof(T) == typeof(byte[]))
					{ // blob
						data = ((byte[]) (object) value).AsSlice();
					}
					else if (typeof(T) == typeof(ArraySegment<byte>))
					{
						data = ((ArraySegment<byte>) (object) value).AsSlice();
					}
					else if (typeof(T) == typeof(Slice))
					{
						data = (Slice) (object) value;
					}
					else
					{
						// Binary storage with an unsupported T fails before any bytes reach the
						// store. Being a JsonDbException, the error is not wrapped a second time.
						throw new JsonDbException(key, m_name, "Cannot serialize binary data from type '" + TypeHelper.GetFriendlyName(typeof(T)) + "'");
					}
				}
				else
				{
					// serialize the input to JSON
					data = this.Serialize(value);
				}

				if (m_store.AlwaysCompleteImmediately)
				{
					m_store.Put(key, data, ct);
				}
				else
				{
					await m_store.PutAsync(key, data, ct).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
			catch (Exception ex) when (!PassThroughException(ex))
			{
				throw new JsonDbException(key, m_name, inner: ex);
			}
		}

		/// <summary>
		/// Async delete that returns the store's boolean. It takes no lock; DeleteAsync takes the
		/// lock before calling it.
		/// </summary>
		private async Task<bool> RemoveAsync(string key, CancellationToken ct)
		{
			CheckIsValidKey(key);

			EnsureIsLoaded();

			try
			{
				if (m_store.AlwaysCompleteImmediately)
				{
					ct.ThrowIfCancellationRequested();
					return m_store.Delete(key, ct);
				}

				return await m_store.DeleteAsync(key, ct).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (Exception ex) when (!PassThroughException(ex))
			{
				throw new JsonDbException(key, m_name, inner: ex);
			}
		}

		/// <summary>
		/// Deletes the key and parses whatever the store returned as its previous content, always
		/// as a Value item. A missing key yields missingValue.
		/// </summary>
		private async Task<T> RemoveAndReturnAsync<T>(string key, T missingValue, CancellationToken ct)
		{
			CheckIsValidKey(key);

			EnsureIsLoaded();

			try
			{
				Slice data;

				if (m_store.AlwaysCompleteImmediately)
				{
					ct.ThrowIfCancellationRequested();
					data = m_store.DeleteAndReturn(key, ct);
				}
				else
				{
					data = await m_store.DeleteAndReturnAsync(key, ct);
				}

				ct.ThrowIfCancellationRequested();

				var doc = ParseAndCheck<T>(key, data, required: false, expectedType: JsonDbItemType.Value);
				// doc is null only when the store returned a null Slice, meaning nothing was there
				// to delete.
				if (doc == null) return missingValue;
				return doc.Value;
			}
			catch (Exception ex) when (!PassThroughException(ex))
			{
				throw new JsonDbException(key, m_name, inner: ex);
			}
		}
		#endregion

		#region Atomic Operations on Keys...

		/// <summary>
		/// Static check run inside every keyed fetch, save and remove, and by Exists before
		/// locking. Its failures carry a null database name because a static method has no access
		/// to m_name.
		/// </summary>
		static void CheckIsValidKey(string key)
		{
			if (string.IsNullOrEmpty(key))
			{
				throw new JsonDbException(null, null, "Key cannot be empty");
			}
			if (key.IndexOfAny(s_badChars) >= 0)
			{
				throw new JsonDbException(key, null, "Invalid character found in key");
			}
		}

		/// <summary>
		/// Runs an operation while holding the per-key async lock. The using block releases the
		/// lock when the awaited operation finishes or throws.
		/// </summary>
		private async Task<T> UseLockAsync<T>(string key, Func<string, CancellationToken, Task<T>> what, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			using(await m_locks.EnterLock(key, ct).ConfigureAwait(continueOnCapturedContext: false))
			{
				return await what(key, ct).ConfigureAwait(continueOnCapturedContext: false);
			}
		}

		/// <summary>
		/// Read path for selector-based queries. It takes the key lock, fetches without requiring
		/// the key, and calls selector with (key, value, missing); an absent key gives
		/// default(TContainer) and missing=true.
		/// </summary>
		private async Task<TResult> ReadAsync<TContainer, TResult>(
			JsonDbItemType expectedType,
			string key,
			Func<string, TContainer, bool, TResult> selector,
			CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			using (await m_locks.EnterLock(key, ct).ConfigureAwait(continueOnCapturedContext: false))
			{

				var doc = await FetchAsync<TContainer>(key, required: false, expectedType: expectedType, ct: ct).ConfigureAwait(continueOnCapturedContext: false);
				var value = default(TContainer);
				bool missing = true;
				if (doc != null)
				{
					value = doc.Value;
					missing = false;
				}
				try
				{
					// Selector exceptions, such as the KeyNotFoundException from ThrowMissingKey,
					// are wrapped with the key. A JsonDbException thrown inside passes through
					// unchanged.
					return selector(key, value, missing);
				}
				catch (Exception x) when (!PassThroughException(x))
				{
					throw new JsonDbException(key, m_name, inner: x);
				}
			}
		}

		/// <summary>
		/// Read-modify-write under one key lock: fetch the value, let the updator decide, and save
		/// back only when it returned a changed result. A call that changes nothing costs one read
		/// and no write.
		/// </summary>
		private async Task<TResult> ModifyAsync<TContainer, TResult>(
			JsonDbItemType expectedType,
			string key,
			Func<string, TContainer, bool, ModifyResult<TResult,TContainer>> updator,
			CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			using (await m_locks.EnterLock(key, ct).ConfigureAwait(continueOnCapturedContext: false))
			{

				var doc = await FetchAsync<TContainer>(key, required: false, expectedType: expectedType, ct: ct).ConfigureAwait(continueOnCapturedContext: false);

				var value = default(TContainer);
				bool missing = true;
				if (doc != null)
				{
					value = doc.Value;
					missing = false;
				}

				ModifyResult<TResult, TContainer> modified;
				try
				{
					modified = updator(key, value, missing);
				}
				catch (Exception x) when (!PassThroughException(x))
				{
					throw new JsonDbException(key, m_name, inner: x);
				}

				// An unchanged result skips the save entirely. The stored value stays as it was
				// even if the updator mutated the container in place.
				if (modified.WasChanged)
				{
					await SaveAsync<TContainer>(key, modified.Container, expectedType, ct).ConfigureAwait(continueOnCapturedContext: false);
				}
				return modified.Result;
			}
		}

		/// <summary>
		/// Multi-key variant of ModifyAsync. It locks every key, fetches each value in the caller's
		/// order, shows all of them to the updator together, then saves each returned container to
		/// the key at the same index.
		/// </summary>
		private async Task<TResult> ModifyMultipleAsync<TContainer, TResult>(
			JsonDbItemType expectedType,
			IEnumerable<string> keys,
			Func<string[], TContainer[], bool[], ModifyResult<TResult, TContainer[]>> updator,
			CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// sort the keys alphabetically to avoid deadlocks
			var theKeys = keys.ToArray();
			// Locks use a sorted copy, while theKeys keeps the caller's order so the updator's
			// arrays line up with the keys passed in. For example, keys {"b","a"} are locked as a
			// then b but reach the updator as b then a.
			var lockKeys = (string[]) theKeys.Clone();
			Array.Sort(lockKeys);
			ct.ThrowIfCancellationRequested();

			// the lock ensure that nobody can read or write any of the keys while we are updating
			using (await m_locks.EnterLocks(lockKeys, ct).ConfigureAwait(continueOnCapturedContext: false))
			{

				// get all existing values
				var containers = new TContainer[theKeys.Length];
				// missings[i] is true exactly when key i had no stored value; containers[i] is
				// then default.
				var missings = new bool[theKeys.Length];

				for (int i = 0; i < containers.Length; i++)
				{
					var doc = await FetchAsync<TContainer>(theKeys[i], required: false, expectedType: expectedType, ct: ct).ConfigureAwait(continueOnCapturedContext: false);
					containers[i] = doc != null ? doc.Value : default(TContainer);
					missings[i] = (doc == null);
				}

				// apply the updator func
				ModifyResult<TResult, TContainer[]> modified;
				try
				{
					modified = updator(theKeys, containers, missings);
				}
				catch (Exception x) when (!PassThroughException(x))
				{
					// Updator failures are wrapped without a key because several keys are
					// involved.
					throw new JsonDbException(null, m_name, inner: x);
				}

				if (modified.WasChanged)
				{
					// A changed result must supply one container per key. An array of any other
					// length throws before anything is written.
					if (modified.Container.Length != theKeys.Length)
					{
						throw new JsonDbException(null, m_name, "List of modified values must have the same length has the input keys");
					}

					// note: if we wanted everything to be atomic, we should make this inside a single transaction, but that implies that the store has some KVP backend...
					for (int i = 0; i < modified.Container.Length; i++)
					{
						await SaveAsync(theKeys[i], modified.Container[i], expectedType, ct).ConfigureAwait(continueOnCapturedContext: false);
					}
				}

				return modified.Result;
			}

		}

		/// <summary>
		/// Plain overwrite under the key lock. No read happens, so the previous value and its kind
		/// are never checked.
		/// </summary>
		private async Task WriteAsync<T>(JsonDbItemType expectedType, string key, T value, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			using (await m_locks.EnterLock(key, ct).ConfigureAwait(continueOnCapturedContext: false))
			{
				await SaveAsync(key, value, expectedType, ct).ConfigureAwait(continueOnCapturedContext: false);
			}
		}

		/// <summary>
		/// Blocking counterpart of FetchAsync. It always calls the store's synchronous Get, with
		/// the same key check, load check, cancellation checks and exception wrapping.
		/// </summary>
		private JsonDbObject<T> Fetch<T>(string key, bool required, JsonDbItemType expectedType, CancellationToken ct)
		{
			// first check the key....
			CheckIsValidKey(key);

			EnsureIsLoaded();

			ct.ThrowIfCancellationRequested();
			try
			{
				Slice data = m_store.Get(key, ct);
				ct.ThrowIfCancellationRequested();
				return ParseAndCheck<T>(key, data, required, expectedType);
			}
			catch (Exception ex) when (!PassThroughException(ex))
			{
				throw new JsonDbException(key, m_name, inner: ex);
			}
		}

		/// <summary>
		/// Blocking counterpart of SaveAsync with the same binary and JSON rules. It always uses
		/// the store's synchronous Put.
		/// </summary>
		private void Save<T>(string key, T value, JsonDbItemType storageType, CancellationToken ct)
		{
			CheckIsValidKey(key);

			EnsureIsLoaded();

			ct.ThrowIfCancellationRequested();
			try
			{
				Slice data;

				if (storageType == JsonDbItemType.Binary)
				{ // we will try to save it "as is"
					if (typeof(T) == typeof(byte[]))
					{ // blob
						data = ((byte[]) (object) value).AsSlice();
					}
					else if (typeof(T) == typeof(ArraySegment<byte>))
					{
						data = ((ArraySegment<byte>) (object) value).AsSlice();
					}
					else if (typeof(T) == typeof(Slice))
					{
						data = (Slice) (object) value;
					}
					else
					{
						throw new JsonDbException(key, m_name, "Cannot serialize binary data from type '" + TypeHelper.GetFriendlyName(typeof(T)) + "'");
					}
				}
				else
				{
					// serialize the input to JSON
					data = Serialize(value);
					ct.ThrowIfCancellationRequested();
				}

				// store it...
				m_store.Put(key, data, ct);
			}
			catch (Exception ex) when (!PassThroughException(ex))
			{
				throw new JsonDbException(key, m_name, inner: ex);
			}
		}

		/// <summary>
		/// Blocking delete that returns the store's boolean; Delete takes the key lock before
		/// calling it.
		/// </summary>
		private bool Remove(string key, CancellationToken ct = default(CancellationToken))
		{
			// first check the key....
			CheckIsValidKey(key);

			EnsureIsLoaded();

			ct.ThrowIfCancellationRequested();

			try
			{
				return m_store.Delete(key, ct);
			}
			catch (Exception ex) when (!PassThroughException(ex))
			{
				throw new JsonDbException(key, m_name, inner: ex);
			}
		}

		/// <summary>
		/// Blocking counterpart of RemoveAndReturnAsync: deletes the key, then parses the returned
		/// previous bytes as a Value, giving missingValue for an absent key.
		/// </summary>
		private T RemoveAndReturn<T>(string key, T missingValue, CancellationToken ct)
		{
			// first check the key....
			CheckIsValidKey(key);

			EnsureIsLoaded();

			ct.ThrowIfCancellationRequested();
			try
			{
				Slice data = m_store.DeleteAndReturn(key, ct);
				ct.ThrowIfCancellationRequested();
				var doc = ParseAndCheck<T>(key, data, required: false, expectedType: JsonDbItemType.Value);

				if (doc == null) return missingValue;
				return doc.Value;
			}
			catch (Exception ex) when (!PassThroughException(ex))
			{
				throw new JsonDbException(key, m_name, inner: ex);
			}
		}

		/// <summary>
		/// Blocking lock wrapper. EnterLockByBlocking takes no token, so ct reaches only the
		/// operation.
		/// </summary>
		private T UseLock<T>(string key, Func<string, CancellationToken, T> what, CancellationToken ct)
		{
			using (m_locks.EnterLockByBlocking(key))
			{
				return what(key, ct);
			}
		}

		/// <summary>
		/// Blocking counterpart of ReadAsync. The extra cancellation check after fetching keeps the
		/// selector from running on a cancelled call.
		/// </summary>
		private TResult Read<TContainer, TResult>(
			JsonDbItemType expectedType,
			string key,
			Func<string, TContainer, bool, TResult> selector,
			CancellationToken ct
		)
		{
			ct.ThrowIfCancellationRequested();

			using (m_locks.EnterLockByBlocking(key))
			{

				var doc = Fetch<TContainer>(key, required: false, expectedType: expectedType, ct: ct);
				var value = default(TContainer);
				bool missing = true;
				if (doc != null)
				{
					value = doc.Value;
					missing = false;
				}

				ct.ThrowIfCancellationRequested();

				try
				{
					return selector(key, value, missing);
				}
				catch (Exception x) when (!PassThroughException(x))
				{
					throw new JsonDbException(key, m_name, inner: x);
				}
			}
		}

		/// <summary>
		/// Blocking counterpart of ModifyAsync. Cancellation is checked after fetching and again
		/// after the updator, so a call cancelled at either point writes nothing.
		/// </summary>
		private TResult Modify<TContainer, TResult>(
			JsonDbItemType expectedType,
			string key,
			Func<string, TContainer, bool, ModifyResult<TResult, TContainer>> updator,
			CancellationToken ct
		)
		{
			ct.ThrowIfCancellationRequested();

			using (m_locks.EnterLockByBlocking(key))
			{

				var doc = Fetch<TContainer>(key, required: false, expectedType: expectedType, ct: ct);
				var value = default(TContainer);
				bool missing = true;
				if (doc != null)
				{
					value = doc.Value;
					missing = false;
				}
				ct.ThrowIfCancellationRequested();

				ModifyResult<TResult, TContainer> modified;
				try
				{
					modified = updator(key, value, missing);
				}
				catch (Exception x) when (!PassThroughException(x))
				{
					throw new JsonDbException(key, m_name, inner: x);
				}

				ct.ThrowIfCancellationRequested();

				if (modified.WasChanged)
				{
					Save(key, modified.Container, expectedType, ct);
				}
				return modified.Result;
			}
		}

		/// <summary>
		/// Blocking overwrite under the key lock, mirroring WriteAsync.
		/// </summary>
		private void Write<T>(JsonDbItemType expectedType, string key, T value, CancellationToken ct)
		{
			using (m_locks.EnterLockByBlocking(key))
			{
				Save(key, value, expectedType, ct);
			}
		}

		/// <summary>
		/// Builds a result marked changed, which makes Modify and ModifyAsync save newValue.
		/// </summary>
		private static ModifyResult<TResult, TContainer> Modified<TResult, TContainer>(TResult result, TContainer newValue)
		{
			return new ModifyResult<TResult, TContainer>(result, newValue);
		}

		/// <summary>
		/// Builds a result marked unchanged. The container argument is ignored and Container is
		/// left at default.
		/// </summary>
		private static ModifyResult<TResult, TContainer> Unchanged<TResult, TContainer>(TResult result, TContainer a)
		{
			return new ModifyResult<TResult, TContainer>(result);
		}

		/// <summary>
		/// Outcome of an updator callback: Result goes back to the caller, and Container is what
		/// gets stored when WasChanged is true.
		/// </summary>
		private readonly struct ModifyResult<TResult, TContainer>
		{
			public readonly TResult Result;
			public readonly TContainer Container;
			public readonly bool WasChanged;

			public ModifyResult(TResult result)
			{
				this.Result = result;
				this.Container = default(TContainer);
				this.WasChanged = false;
			}
			public ModifyResult(TResult result, TContainer newValue)
			{
				this.Result = result;
				this.Container = newValue;
				this.WasChanged = true;
			}
		}

		/// <summary>
		/// Throws KeyNotFoundException from list selectors and is kept out of line by NoInlining.
		/// Because it is not a JsonDbException, Read and Modify wrap it before it reaches callers.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ThrowMissingKey(string key)
		{
			throw new KeyNotFoundException($"Key '{key}' was not found");
		}

		/// <summary>
		/// Decides which exceptions escape unwrapped: database errors that already carry context,
		/// cancellations, NotImplementedException, and whatever IsFatalError reports. Every other
		/// exception gets wrapped in JsonDbException.
		/// </summary>
		private static bool PassThroughException(Exception e)
		{
			return
				e is JsonDbException
				|| e is TaskCanceledException
				|| e is OperationCanceledException
				|| e is NotImplementedException
				|| e.IsFatalError();
		}

		#endregion

		#region Keys...

		/// <summary>Test if a key exists</summary>
		/// <param name="key">Key to verify</param>
		/// <param name="ct"></param>
		/// <returns>true if the key exists in the database</returns>
		public Task<bool> ExistsAsync(string key, CancellationToken ct)
		{
			// The key is checked before the lock is requested. Existence is left to the store's
			// ExistsAsync, so nothing is parsed.
			CheckIsValidKey(key);

			EnsureIsLoaded();

			return UseLockAsync(key, (k, c) => m_store.ExistsAsync(k, c), ct);
		}

		/// <summary>Test if a key exists</summary>
		/// <param name="key">Key to verify</param>
		/// <param name="ct"></param>
		/// <returns>true if the key exists in the database</returns>
		public bool Exists(string key, CancellationToken ct = default(CancellationToken))
		{
			// Same as ExistsAsync, but through the blocking lock and the store's synchronous
			// Exists.
			CheckIsValidKey(key);

			EnsureIsLoaded();

			return UseLock(key, (k, c) => m_store.Exists(k, c), ct);
		}
		#endregion

		#region GetDocument/Value/Dynamic...

		public Task<JsonObject> GetDocumentAsync(string key, CancellationToken ct)
		{ // root must be an OBJECT { }
			// A missing key gives null. The Value kind has no shape check, so the outcome for a
			// stored non-object depends on binding to JsonObject.
			return GetAsync<JsonObject>(key, missingKeyValue: null, ct: ct);
		}

		public Task<JsonValue> GetValueAsync(string key, CancellationToken ct)
		{ // root can be anything: "foo", 123, "[...]", "{...}"
			// A missing key gives JsonNull.Missing instead of null.
			return GetAsync<JsonValue>(key, missingKeyValue: JsonNull.Missing, ct: ct);
		}

		public Task<T> GetAsync<T>(string key, CancellationToken ct)
		{
			// A missing key gives default(T), which cannot be told apart from a stored default
			// value.
			return GetAsync(key, default(T), ct);
		}

		public Task<T> GetAsync<T>(string key, T missingKeyValue, CancellationToken ct)
		{
			// Reads under the key lock as a Value item. missingKeyValue is used only when the key
			// is absent, so a stored JSON null still goes through binding.
			return ReadAsync<T, T>(
				JsonDbItemType.Value,
				key,
				(_, value, missing) => missing ? missingKeyValue : value,
				ct
			);
		}

		/// <summary>
		/// Marked obsolete as a warning only. It returns DynamicJsonNull.Missing for an absent key
		/// and ToDynamic of the parsed value otherwise.
		/// </summary>
		[Obsolete("Use GetAsync<T>(...) instead.", false)]
		[SuppressMessage("ReSharper", "RedundantCast")]
		public Task<object> GetDynamicAsync(string key, CancellationToken ct)
		{ // root can be anything: "foo", 123, "[...]", "{...}"
			return ReadAsync<JsonValue, object>(
				JsonDbItemType.Value,
				key,
				(_, value, missing) =>
				{
					if (!missing)
					{
						return value.ToDynamic();
					}
					return DynamicJsonNull.Missing;
				},
				ct
			);
		}
		#endregion

		#region AddOrUpdate...

		/// <summary>
		/// Calls factory only when the key is absent, then hands the container and the missing flag
		/// to addOrUpdate. The container is always written back because addOrUpdate may have
		/// mutated it in place, and addOrUpdate's return value becomes the call's result.
		/// </summary>
		public Task<TResult> AddOrUpdateAsync<TContainer, TResult>(
			string key,
			Func<TContainer> factory,
			Func<TContainer, bool, TResult> addOrUpdate,
			CancellationToken ct
		)
		{
			// note: the factory is used to get THE initial added value
			// the addOrUpdate func may return a non-default value, like a counter or a generated value that depends on the data

			return ModifyAsync<TContainer, TResult>(
				JsonDbItemType.Value,
				key,
				(k, value, missing) =>
				{
					if (missing) value = factory();
					return Modified(addOrUpdate(value, missing), value);
				},
				ct
			);
		}

		/// <summary>
		/// Action-based variant with the same factory rule and unconditional save; the key is
		/// passed as a throwaway result so the shared ModifyAsync can be reused.
		/// </summary>
		public Task AddOrUpdateAsync<TContainer>(
			string key,
			Func<TContainer> factory,
			Action<TContainer, bool> addOrUpdate,
			CancellationToken ct
		)
		{

			return ModifyAsync<TContainer, string>(
				JsonDbItemType.Value,
				key,
				(k, value, missing) =>
				{
					if (missing) value = factory();
					addOrUpdate(value, missing);
					return Modified(key, value);
				},
				ct
			);
		}
		#endregion

		#region SetValue/Document...
		//note: sync-over-async versions of SetValue and SetDocument are defined at the end of the class!

		public Task SetDocumentAsync(string key, JsonObject value, CancellationToken ct)
		{ // root must be an OBJECT { }
			// Routes to SetAsync, so the document is stored as a plain Value item.
			return SetAsync(key, value, ct);
		}

		public Task SetValueAsync(string key, JsonValue value, CancellationToken ct)
		{ // root can be anything: "foo", 123, "[...]", "{...}"
			return SetAsync(key, value, ct);
		}

		public Task SetAsync<T>(string key, T value, CancellationToken ct)
		{
			// Overwrites under the key lock with JSON serialization; the previous content is never
			// read.
			return WriteAsync(JsonDbItemType.Value, key, value, ct);
		}
		#endregion

		#region Delete...

		/// <summary>
		/// Takes the key lock and then deletes, so within this instance a delete cannot land in the
		/// middle of another operation's read-modify-write on the same key.
		/// </summary>
		public async Task<bool> DeleteAsync(string key, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			using (await m_locks.EnterLock(key, ct).ConfigureAwait(continueOnCapturedContext: false))
			{
				// a deleted field is a success here (atomic)
				return await RemoveAsync(key, ct).ConfigureAwait(continueOnCapturedContext: false);
			}
		}

		/// <summary>
		/// Returns the deleted value bound to T, or missingValue when nothing was stored, under the
		/// same key lock.
		/// </summary>
		public async Task<T> DeleteAndReturnAsync<T>(string key, T missingValue, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			using(await m_locks.EnterLock(key, ct).ConfigureAwait(continueOnCapturedContext: false))
			{
				return await RemoveAndReturnAsync(key, missingValue, ct).ConfigureAwait(continueOnCapturedContext: false);
			}
		}

		/// <summary>
		/// Blocking delete under the key lock; returns whatever the store's Delete reports.
		/// </summary>
		public bool Delete(string key, CancellationToken ct = default(CancellationToken))
		{
			ct.ThrowIfCancellationRequested();

			using (m_locks.EnterLockByBlocking(key))
			{
				// a deleted field is a success here (atomic)
				return Remove(key, ct);
			}
		}

		public T DeleteAndReturn<T>(string key, T missingValue, CancellationToken ct = default(CancellationToken))
		{
			ct.ThrowIfCancellationRequested();

			using (m_locks.EnterLockByBlocking(key))
			{
				// a deleted field is a success here (atomic)
				return RemoveAndReturn(key, missingValue, ct);
			}
		}
		#endregion

		#region Increment...
		/// <summary>
		/// Stores the counter as a long: an absent key becomes 1, otherwise value+1 is stored and
		/// returned, so a stored 41 returns and saves 42. At long.MaxValue the checked add throws
		/// OverflowException, which Modify wraps in JsonDbException, and nothing is saved.
		/// </summary>
		public long Increment(string key, CancellationToken ct = default(CancellationToken))
		{
			return Modify<long, long>(
				JsonDbItemType.Value,
				key,
				(k, value, missing) =>
				{
					if (missing)
					{
						return Modified(1L, 1L);
					}
					else
					{
						var v = checked(value + 1);
						value = v;
						return Modified(v, value);
					}
				},
				ct
			);
		}

		/// <summary>
		/// The async counter reads the value as a JsonNumber, so a stored JSON null counts as
		/// absent and restarts at 1. Otherwise ToInt64()+1 is stored back as a new JsonNumber, with
		/// the same checked overflow behaviour.
		/// </summary>
		public Task<long> IncrementAsync(string key, CancellationToken ct)
		{
			return ModifyAsync<JsonNumber, long>(
				JsonDbItemType.Value,
				key,
				(k, value, missing) =>
				{
					if (missing || value is null)
					{
						return Modified(1L, JsonNumber.One);
					}
					else
					{
						var v = checked(value.ToInt64() + 1);
						value = JsonNumber.Return(v);
						return Modified(v, value);
					}
				},
				ct
			);
		}
		#endregion

		#region EnumKeys...

		/// <summary>Returns a list of all existing keys stored in the database.</summary>
		/// <param name="pattern">Filter that is/isn't applied by the underlying storage (if not empty). The syntax depends on the type of storage and the client must handle both cases.</param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<List<string>> EnumKeysAsync(string pattern, CancellationToken ct)
		{
			// Requires an open store but takes no key locks; the pattern goes to the store
			// unchanged.
			EnsureIsLoaded();
			return m_store.ListAsync(pattern, ct);
		}

		/// <summary>Returns a list of all existing keys stored in the database.</summary>
		/// <param name="pattern">Filter that is/isn't applied by the underlying storage (if not empty). The syntax depends on the type of storage and the client must handle both cases.</param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public List<string> EnumKeys(string pattern, CancellationToken ct = default(CancellationToken))
		{
			EnsureIsLoaded();
			return m_store.List(pattern, ct);
		}
		#endregion

		#region Binary data...

		/// <summary>
		/// Binary read under the key lock. The stored bytes come back as a byte[] without JSON
		/// parsing, or as missingKeyValue (null by default) when the key is absent.
		/// </summary>
		public Task<byte[]> GetBinaryAsync(string key, byte[] missingKeyValue = null, CancellationToken ct = default(CancellationToken))
		{
			return ReadAsync<byte[], byte[]>(
				JsonDbItemType.Binary,
				key,
				(_, value, missing) => missing ? missingKeyValue : value,
				ct
			);
		}

		public byte[] GetBinary(string key, byte[] missingKeyValue, CancellationToken ct = default(CancellationToken))
		{
			return Read<byte[], byte[]>(
				JsonDbItemType.Binary,
				key,
				(_, value, missing) => missing ? missingKeyValue : value,
				ct
			);
		}

		/// <summary>
		/// Stores the bytes as-is as a Binary item, replacing any earlier value.
		/// </summary>
		public Task SetBinaryAsync(string key, byte[] data, CancellationToken ct)
		{
			return WriteAsync(JsonDbItemType.Binary, key, data, ct);
		}

		public Task SetBinaryAsync(string key, Slice data, CancellationToken ct)
		{
			return WriteAsync(JsonDbItemType.Binary, key, data, ct);
		}

		public void SetBinary(string key, byte[] data, CancellationToken ct = default(CancellationToken))
		{
			Write(JsonDbItemType.Binary, key, data, ct);
		}

		public void SetBinary(string key, Slice data, CancellationToken ct = default(CancellationToken))
		{
			Write(JsonDbItemType.Binary, key, data, ct);
		}

		/// <summary>
		/// Wraps the stored array in a read-only MemoryStream without copying it; publiclyVisible
		/// lets consumers call GetBuffer. An absent key gives null, not an empty stream.
		/// </summary>
		public Task<System.IO.MemoryStream> ReadBinaryAsync(string key, CancellationToken ct)
		{
			return ReadAsync<byte[], System.IO.MemoryStream>(
				JsonDbItemType.Binary,
				key,
				(_, value, missing) =>
				{
					if (missing || value == null) return null;
					return new System.IO.MemoryStream(value, 0, value.Length, writable: false, publiclyVisible: true);
				},
				ct
			);
		}

		/// <summary>
		/// Sends the stream's bytes as a Binary item, reusing the internal buffer when possible and
		/// copying it otherwise.
		/// </summary>
		public Task WriteBinaryAsync(string key, System.IO.MemoryStream stream, CancellationToken ct)
		{
			Contract.NotNull(stream);
			if (!stream.CanRead) throw new ArgumentException("Cannot read from input stream", nameof(stream));

			byte[] buffer = null;
			// GetBuffer returns the whole underlying array, which can hold unused space past
			// Length; only when Capacity equals Length is that array exactly the content. For
			// example, 100 bytes in a 256-byte buffer fail this test and are copied with ToArray.
			if (stream.Capacity == stream.Length)
			{ // we can grab the internal buffer...
				try
				{
					// Throws UnauthorizedAccessException when the stream was built over an array
					// without publiclyVisible; the copy below is then used instead.
					buffer = stream.GetBuffer();
				}
				catch (UnauthorizedAccessException)
				{ //we don't have enough right to read from the buffer
				}
			}

			if (buffer == null)
			{ // need to create a copy
				// ToArray copies everything up to Length, whatever the stream's current Position.
				buffer = stream.ToArray();
			}

			return WriteAsync(JsonDbItemType.Binary, key, buffer, ct);
		}
		#endregion

		#region Hash...

		/// <summary>
		/// True only when the key exists, holds an object, and that object has the field. The
		/// stored object is not modified.
		/// </summary>
		public Task<bool> HashExists(string key, string field, CancellationToken ct)
		{
			return ReadAsync<JsonObject, bool>(
				JsonDbItemType.Hash,
				key,
				(_, obj, missing) => !missing && obj != null && obj.ContainsKey(field),
				ct
			);
		}

		/// <summary>
		/// Reads one field of a stored object and binds it to T. An absent key, a null object or a
		/// missing field all give missingKeyValue. Binding uses As&lt;T&gt;() with no resolver
		/// argument.
		/// </summary>
		public Task<T> HashGetAsync<T>(string key, string field, T missingKeyValue, CancellationToken ct)
		{
			return ReadAsync<JsonObject, T>(
				JsonDbItemType.Hash,
				key,
				(_, obj, missing) =>
				{
					if (missing) return missingKeyValue;
					if (obj == null) return missingKeyValue;
					JsonValue value;
					if (!obj.TryGetValue(field, out value)) return missingKeyValue;
					return value.As<T>();
				},
				ct
			);
		}

		/// <summary>
		/// Blocking twin of HashGetAsync with the same fallbacks.
		/// </summary>
		public T HashGet<T>(string key, string field, T missingKeyValue = default(T), CancellationToken ct = default(CancellationToken))
		{
			return Read<JsonObject, T>(
				JsonDbItemType.Hash,
				key,
				(_, obj, missing) =>
				{
					if (missing) return missingKeyValue;
					if (obj == null) return missingKeyValue;
					JsonValue value;
					if (!obj.TryGetValue(field, out value)) return missingKeyValue;
					return value.As<T>();
				},
				ct
			);
		}

		/// <summary>
		/// Returns null for an absent key or a null object; otherwise returns the object that Pick
		/// builds from the requested fields. fields is checked for null before any lock is taken.
		/// </summary>
		public Task<JsonObject> HashMultipleGetAsync(string key, IEnumerable<string> fields, CancellationToken ct)
		{
			Contract.NotNull(fields);
			return ReadAsync<JsonObject, JsonObject>(
				JsonDbItemType.Hash,
				key,
				(_, obj, missing) =>
				{
					if (missing || obj == null) return null;
					return obj.Pick(fields, true);
				},
				ct
			);
		}

		public Task<T> HashMultipleGetAsync<T>(string key, IEnumerable<string> fields, Func<JsonObject, T> selector, CancellationToken ct)
		{
			Contract.NotNull(selector);
			// selector runs through Then on the result of HashMultipleGetAsync, after the key lock
			// has been released, and may receive null.
			return HashMultipleGetAsync(key, fields, ct).Then(selector, ct);
		}

		/// <summary>
		/// Sets one field, starting from JsonObject.Empty when the key is absent or holds null, and
		/// always saves. The value passed in is returned, not its stored form.
		/// </summary>
		public Task<T> HashSetAsync<T>(string key, string field, T value, CancellationToken ct)
		{
			return ModifyAsync<JsonObject, T>(
				JsonDbItemType.Hash,
				key,
				(_, obj, missing) =>
				{
					if (missing || obj == null) obj = JsonObject.Empty;
					obj[field] = JsonValue.FromValue(value);
					return Modified(value, obj);
				},
				ct
			);
		}

		public T HashSet<T>(string key, string field, T value, CancellationToken ct = default(CancellationToken))
		{
			return Modify<JsonObject, T>(
				JsonDbItemType.Hash,
				key,
				(_, obj, missing) =>
				{
					if (missing || obj == null) obj = JsonObject.Empty;
					obj[field] = JsonValue.FromValue(value);
					return Modified(value, obj);
				},
				ct
			);
		}

		/// <summary>
		/// Removes a field and saves only when Remove reports that the field was there. Otherwise
		/// it returns false and leaves the key untouched, even when the key is absent.
		/// </summary>
		public Task<bool> HashDeleteAsync(string key, string field, CancellationToken ct)
		{
			return ModifyAsync<JsonObject, bool>(
				JsonDbItemType.Hash,
				key,
				(_, obj, missing) =>
				{
					return (!missing && obj != null && obj.Remove(field))
						? Modified(true, obj)
						: Unchanged<bool, JsonObject>(false, obj);
				},
				ct
			);
		}

		public bool HashDelete(string key, string field, CancellationToken ct = default(CancellationToken))
		{
			return Modify<JsonObject, bool>(
				 JsonDbItemType.Hash,
				 key,
				 (_, obj, missing) =>
				 {
					 return (!missing && obj != null && obj.Remove(field))
						 ? Modified(true, obj)
						 : Unchanged<bool, JsonObject>(false, obj);
				 },
				 ct
			 );
		}
		#endregion

		#region List...

		/// <summary>
		/// Element count of a stored array, with 0 for an absent key or a JSON null.
		/// </summary>
		public Task<int> ListLengthAsync(string key, CancellationToken ct)
		{
			return ReadAsync<JsonArray, int>(
				JsonDbItemType.List,
				key,
				(_, array, missing) => (!missing && array != null) ? array.Count : 0,
				ct
			);
		}

		/// <summary>
		/// A negative index counts from the end: with 4 items, -1 becomes 3, and -5 becomes -1,
		/// which is out of range and gives missingKeyValue. An absent key throws through
		/// ThrowMissingKey and reaches the caller wrapped in JsonDbException.
		/// </summary>
		public Task<T> ListGetAsync<T>(string key, int index, T missingKeyValue = default(T), CancellationToken ct = default(CancellationToken))
		{
			return ReadAsync<JsonArray, T>(
				JsonDbItemType.List,
				key,
				(k, array, missing) =>
				{
					if (missing || array == null)
					{
						ThrowMissingKey(k);
					}
					if (index < 0) index += array.Count;

					var value = (index < 0 || index >= array.Count) ? null : array[index];
					if (value == null)
					{
						return missingKeyValue;
					}
					return value.As<T>();
				},
				ct
			);
		}

		/// <summary>
		/// Replaces an existing slot, using the same negative-index rule as ListGetAsync. Here an
		/// out-of-range index throws instead of falling back, and an absent key throws rather than
		/// creating the list.
		/// </summary>
		public Task ListSetAsync<T>(string key, int index, T value, CancellationToken ct)
		{
			return ModifyAsync<JsonArray, T>(
				JsonDbItemType.List,
				key,
				(k, array, missing) =>
				{
					if (missing || array == null)
					{
						ThrowMissingKey(k);
					}
					if (index < 0) index += array.Count;
					if (index < 0 || index >= array.Count)
					{
						throw new JsonDbException(key, m_name, "Index is out of range");
					}
					array[index] = JsonValue.FromValue(value);
					return Modified(value, array);
				},
				ct
			);
		}

		/// <summary>
		/// Returns how many items were removed and stores an empty array. An absent, null or
		/// already empty list returns 0 and writes nothing.
		/// </summary>
		public Task<int> ListClearAsync(string key, CancellationToken ct)
		{
			return ModifyAsync<JsonArray, int>(
				JsonDbItemType.List,
				key,
				(_, array, missing) =>
				{
					return (!missing && array != null && array.Count != 0)
						? Modified(array.Count, JsonArray.Empty)
						: Unchanged(0, array);
				},
				ct
			);
		}

		/// <summary>
		/// Removes one slot after resolving a negative index from the end. An absent list returns
		/// false, while a bad index throws a JsonDbException.
		/// </summary>
		public Task<bool> ListRemoveAtAsync(string key, int index, CancellationToken ct)
		{
			return ModifyAsync<JsonArray, bool>(
				JsonDbItemType.List,
				key,
				(_, array, missing) =>
				{
					if (missing || array == null)
					{
						return Unchanged(false, array);
					}

					if (index < 0) index += array.Count;
					if (index < 0 || index >= array.Count)
					{
						throw new JsonDbException(key, m_name, "Index is out of range");
					}

					array.RemoveAt(index);
					return Modified(true, array);
				},
				ct
			);
		}

		/// <summary>
		/// index and count are checked before locking; the rest of the range check is left to
		/// List.RemoveRange, whose exception is wrapped in JsonDbException. With 5 items, index 3
		/// and count 3 fails, while index 3 and count 2 leaves items 0 to 2.
		/// </summary>
		public Task<bool> ListRemoveRangeAsync(string key, int index, int count, CancellationToken ct)
		{
			if (index < 0) throw new JsonDbException(key, m_name, "Index is out of range");
			if (count < 0) throw new JsonDbException(key, m_name, "Count is out of range");

			return ModifyAsync<JsonArray, bool>(
				JsonDbItemType.List,
				key,
				(k, array, missing) =>
				{
					if (missing || array == null)
					{
						return Unchanged(false, array);
					}
					// Works on a copy of the elements and stores a newly built array.
					var items = array.ToList();
					items.RemoveRange(index, count);
					var result = new JsonArray(items);
					return Modified(true, result);
				},
				ct
			);
		}

		/// <summary>
		/// Binds each element to T, removes only the first one that matches value, and saves only
		/// if an element was removed.
		/// </summary>
		public Task<bool> ListRemoveAsync<T>(string key, T value, Func<T, T, bool> comparer = null, CancellationToken ct = default(CancellationToken))
		{
			return ModifyAsync<JsonArray, bool>(
				JsonDbItemType.List,
				key,
				(_, array, missing) =>
				{
					if (missing || array == null)
					{
						return Unchanged(false, array);
					}
					if (comparer == null)
					{
						// For strings, object.Equals compares ordinally and accepts nulls; every
						// other type uses its default equality.
						if (typeof(T) == typeof(string))
						{
							comparer = (e, b) => object.Equals(e, b);
						}
						else
						{
							comparer = EqualityComparer<T>.Default.Equals;
						}
					}
					for (int i = 0; i < array.Count; i++)
					{
						if (comparer(array[i].As<T>(), value))
						{
							array.RemoveAt(i);
							return Modified(true, array);
						}
					}
					return Unchanged(false, array);
				},
				ct
			);
		}

		/// <summary>
		/// Stops at the first element whose bound value satisfies predicate. An absent or null list
		/// gives false.
		/// </summary>
		public Task<bool> ListContainsAsync<T>(string key, Func<T, bool> predicate, CancellationToken ct)
		{
			Contract.NotNull(key);
			Contract.NotNull(predicate);
			return ReadAsync<JsonArray, bool>(
				JsonDbItemType.List,
				key,
				(_, array, missing) =>
				{
					if (missing || array == null)
					{
						return false;
					}
					foreach (var value in array)
					{
						if (predicate(value.As<T>()))
						{
							return true;
						}
					}
					return false;
				},
				ct
			);
		}

		/// <summary>
		/// Returns the first matching element bound to T, or default(T) when nothing matches, which
		/// a caller cannot tell apart from a stored default.
		/// </summary>
		public Task<T> ListFindAsync<T>(string key, Func<T, bool> predicate, CancellationToken ct)
		{
			Contract.NotNull(key);
			Contract.NotNull(predicate);
			return ReadAsync<JsonArray, T>(
				JsonDbItemType.List,
				key,
				(_, array, missing) =>
				{
					if (missing || array == null)
					{
						return default(T);
					}
					foreach (var value in array)
					{
						var v = value.As<T>();
						if (predicate(v)) return v;
					}
					return default(T);
				},
				ct
			);
		}

		/// <summary>
		/// Appends one element, creating the list when the key is absent, and returns the new
		/// length: a list of 2 becomes 3 and 3 is returned.
		/// </summary>
		public Task<int> ListAddAsync<T>(string key, T value, CancellationToken ct)
		{
			return ModifyAsync<JsonArray, int>(
				JsonDbItemType.List,
				key,
				(_, array, missing) =>
				{
					if (missing || array == null) array = JsonArray.Empty;
					array.Add(JsonValue.FromValue(value));
					return Modified(array.Count, array);
				},
				ct
			);
		}

		public Task<int> ListAddMultipleAsync<T>(string key, IEnumerable<T> values, CancellationToken ct)
		{
			// values is materialized before the lock is taken, so the caller's enumeration never
			// runs while the key is locked.
			var newValues = values.ToArray();
			return ModifyAsync<JsonArray, int>(
				JsonDbItemType.List,
				key,
				(_, array, missing) =>
				{
					if (missing || array == null) array = JsonArray.Empty;
					// optimization
					if (!missing && newValues.Length == 0)
					{
						// An empty batch for an existing list returns its length and skips the
						// write. An absent key still gets an empty array stored, because missing
						// bypasses this shortcut.
						return Unchanged(array.Count, array);
					}
					array.AddRange(newValues);
					return Modified(array.Count, array);
				},
				ct
			);
		}

		/// <summary>
		/// Inserts before index. Negative values count from one past the end, so with 3 items -1
		/// becomes 3 and appends, while -5 becomes -1 and throws.
		/// </summary>
		public Task<int> ListInsertAsync<T>(string key, T value, int index, CancellationToken ct)
		{
			return ModifyAsync<JsonArray, int>(
				JsonDbItemType.List,
				key,
				(_, array, missing) =>
				{
					if (missing || array == null) array = JsonArray.Empty;
					if (index < 0) index += (array.Count + 1);
					if (index < 0 || index > array.Count)
					{
						throw new JsonDbException(key, m_name, "Index is out of range");
					}
					array.Insert(index, JsonValue.FromValue(value));
					return Modified(array.Count, array);
				},
				ct
			);
		}

		/// <summary>
		/// Removes and returns the last element. An absent, null or empty list returns
		/// missingKeyValue and writes nothing.
		/// </summary>
		public Task<T> ListPopAsync<T>(string key, T missingKeyValue, CancellationToken ct)
		{
			return ModifyAsync<JsonArray, T>(
				JsonDbItemType.List,
				key,
				(_, array, missing) =>
				{
					if (missing || array == null || array.Count == 0)
					{
						return Unchanged(missingKeyValue, array);
					}
					int last = array.Count - 1;
					var value = array[last].As<T>();
					array.RemoveAt(last);
					return Modified(value, array);
				},
				ct
			);
		}

		/// <summary>
		/// Pops up to count elements from the end and returns them in their stored order, not in
		/// pop order. A count of 0 changes nothing.
		/// </summary>
		public Task<IList<T>> ListPopMultipleAsync<T>(string key, int count, CancellationToken ct)
		{
			return ModifyAsync<JsonArray, IList<T>>(
				JsonDbItemType.List,
				key,
				(_, array, missing) =>
				{
					if (missing || array == null || array.Count == 0 || count == 0)
					{ // key does not exist or empty array
						return Unchanged<IList<T>, JsonArray>(new List<T>(), array);
					}
					// A negative count, or one at least as large as the list, takes everything and
					// stores an empty array.
					if (count < 0 || count >= array.Count)
					{ // all!!
						var values = array.ToList<T>();
						array = JsonArray.Empty;
						return Modified<IList<T>, JsonArray>(values, array);
					}

					// we only pop some
					int n = array.Count;
					// p is how many items stay. With n=5 and count=2, p=3: items 0 to 2 form the
					// new array, and items 3 and 4 are returned in that order.
					int p = n - count;

					// get the values
					var buffer = new JsonValue[p];
					array.CopyTo(0, buffer, 0, p);
					// build a new array!
					var newList = new JsonArray(buffer);

					// get the elements to pop
					var popped = new List<T>(count);
					for (int i = p; i < n; i++)
					{
						popped.Add(array[i].As<T>());
					}

					return Modified<IList<T>, JsonArray>(popped, newList);
				},
				ct
			);
		}

		public Task<IList<T>> ListMoveAllAsync<T>(string fromKey, string toKey, bool includeAllData, CancellationToken ct)
		{
			// Appends every element of fromKey to toKey while both keys are locked, then stores
			// fromKey as an empty array. The result lists only the moved values, or the whole
			// destination when includeAllData is set.
			return ModifyMultipleAsync<JsonArray, IList<T>>(
				JsonDbItemType.List,
				new[] { fromKey, toKey },
				(keys, arrays, missings) =>
				{
					var toArray = arrays[1];
					if (missings[1] || toArray == null)
					{ // first empty list
						toArray = JsonArray.Empty;
					}

					var fromArray = arrays[0];
					// An absent or empty source changes nothing. The destination's values are
					// still returned when includeAllData is set, and an absent destination reads
					// as empty.
					if (fromArray == null || fromArray.Count == 0)
					{ // nothing to copy
						if (includeAllData)
						{
							return Unchanged<IList<T>, JsonArray[]>(
								toArray.ToList<T>(value => value.As<T>()),
								arrays
							);
						}
						else
						{
							return Unchanged<IList<T>, JsonArray[]>(new List<T>(0), arrays);
						}
					}

					toArray.AddRange(fromArray);

					// we only need to return the values from the 'fromArray'
					// => AddRange is guaranteed to make a deep copy "as if" we added the values one by one (or not, because structural equality)
					var values = (includeAllData ? toArray : fromArray).ToList<T>(value => value.As<T>());

					// reassign the new arrays
					fromArray = JsonArray.Empty;

					return Modified<IList<T>, JsonArray[]>(values, new[] { fromArray, toArray });
				},
				ct
			);
		}

		public Task<IList<T>> ListRangeAsync<T>(string key, int start, int stop, CancellationToken ct)
		{
			// Inclusive range whose negative bounds count from the end before clamping. With 5
			// items, start=-2 and stop=-1 resolve to 3 and 4 and return two elements; start=7
			// stays above the clamped stop of 4 and returns an empty list.
			return ReadAsync<JsonArray, IList<T>>(
				JsonDbItemType.List,
				key,
				(_, array, missing) =>
				{
					if (missing || array == null || array.Count == 0)
					{
						return new List<T>(0);
					}
					if (start < 0) start += array.Count;
					if (stop < 0) stop += array.Count;
					if (stop >= array.Count) stop = array.Count - 1;
					if (start < 0) start = 0;

					if (start > stop)
					{ // yes, this is possible after resolution (if both points are outside of the array)
						return new List<T>(0);
					}

					// we want both bounds, inclusive
					var list = new List<T>(stop - start + 1);
					for (int i = start; i <= stop; i++)
					{
						list.Add(array[i].As<T>());
					}
					return list;
				},
				ct
			);
		}

		public Task<IList<T>> ListEnumAsync<T>(string key, CancellationToken ct)
		{
			// Bounds 0 and -1 resolve to the first and last index, so the whole list is returned.
			return ListRangeAsync<T>(key, 0, -1, ct);
		}
		#endregion

		#region Private Helpers...

		/// <summary>
		/// Characters refused in keys: wildcard and path characters, the double quote, angle
		/// brackets, the pipe, and every control character from U+0000 to U+001F.
		/// </summary>
		private static readonly char[] s_badChars = {
			'*', '?', '\\', '/', '"', '<', '>', '|', '\0',
			'\u0001', '\u0002', '\u0003', '\u0004', '\u0005', '\u0006', '\u0007', '\u0008', '\u0009', '\u000A', '\u000B', '\u000C', '\u000D', '\u000E', '\u000F',
			'\u0010', '\u0011', '\u0012', '\u0013', '\u0014', '\u0015', '\u0016', '\u0017', '\u0018', '\u0019', '\u001A', '\u001B', '\u001C', '\u001D', '\u001E', '\u001F'
		};

		#endregion

		#region Sync-Over-Async helpers...

		/// <summary>
		/// Synchronously GET the content of a specific document in the database.
		/// </summary>
		/// <param name="key">Idenfier of the document</param>
		/// <param name="ct">Token used to cancel this operation.</param>
		/// <returns>Content of the document, or null if it does not exist.</returns>
		public JsonObject GetDocument(string key, CancellationToken ct = default(CancellationToken))
		{
			// A missing key gives null, as in GetDocumentAsync, but through the blocking path.
			return Get<JsonObject>(key, default, ct);
		}

		/// <summary>
		/// Synchronously GET the content of a specific typed value in the database.
		/// </summary>
		/// <param name="key">Idenfier of the value</param>
		/// <param name="ct">Token used to cancel this operation.</param>
		/// <returns>Content of the value, or <see cref="JsonNull.Missing"/> if it does not exist.</returns>
		public JsonValue GetValue(string key, CancellationToken ct = default(CancellationToken))
		{
			// A missing key gives JsonNull.Missing, matching GetValueAsync.
			return Get<JsonValue>(key, JsonNull.Missing, ct);
		}

		/// <summary>
		/// Synchronously GET the content of specific document in the database.
		/// </summary>
		/// <param name="key">Idenfier of the document</param>
		/// <param name="ct">Token used to cancel this operation.</param>
		/// <typeparam name="T">Type in which the document will be serialized</typeparam>
		/// <returns>Content of the document, or the default value of <typeparamref name="T"/> if it does not exist.</returns>
		public T Get<T>(string key, CancellationToken ct = default(CancellationToken))
		{
			// A missing key gives default(T).
			return Read<T, T>(
				JsonDbItemType.Value,
				key,
				(_, value, missing) => missing ? default : value,
				ct
			);
		}

		/// <summary>
		/// Synchronously GET the content of specific document in the database, or a specific default value if the document does not exist.
		/// </summary>
		/// <param name="key">Idenfier of the document</param>
		/// <param name="missingKeyValue">Default value that is returned if document does not exist</param>
		/// <param name="ct">Token used to cancel this operation.</param>
		/// <typeparam name="T">Type in which the document will be serialized</typeparam>
		/// <returns>Content of the document if it exists, otherwise; <paramref name="missingKeyValue"/>.</returns>
		public T Get<T>(string key, T missingKeyValue, CancellationToken ct = default(CancellationToken))
		{
			// Blocking twin of GetAsync with an explicit fallback value.
			return Read<T, T>(
				JsonDbItemType.Value,
				key,
				(_, value, missing) => missing ? missingKeyValue : value,
				ct
			);
		}

		/// <summary>
		/// Synchronously GET the content of a specific value in the database.
		/// </summary>
		/// <param name="key">Idenfier of the value in the database</param>
		/// <param name="ct">Token used to cancel this operation.</param>
		/// <returns>Dynamic content of the value, or a missing value if it does not exist.</returns>
		[SuppressMessage("ReSharper", "RedundantCast")]
		[Obsolete("Use Get<T>(...) instead.", error: true)]
		public object GetDynamic(string key, CancellationToken ct)
		{ // root can be anything: "foo", 123, "[...]", "{...}"
			// Marked obsolete as an error, so call sites no longer compile; the body mirrors
			// GetDynamicAsync.
			return Read<JsonValue, object>(
				JsonDbItemType.Value,
				key,
				(_, value, missing) =>
				{
					if (!missing)
					{
						return value.ToDynamic();
					}
					return DynamicJsonNull.Missing;
				},
				ct
			);
		}

		/// <summary>
		/// Blocking twin of AddOrUpdateAsync: factory runs only when the key is absent, the
		/// container is always written back, and addOrUpdate's return value is the result.
		/// </summary>
		public TResult AddOrUpdate<TContainer, TResult>(
			string key,
			Func<TContainer> factory,
			Func<TContainer, bool, TResult> addOrUpdate,
			CancellationToken ct = default(CancellationToken)
		)
		{
			return Modify<TContainer, TResult>(
				JsonDbItemType.Value,
				key,
				(_, value, missing) =>
				{
					if (missing) value = factory();
					// we need to write the result!
					return Modified(addOrUpdate(value, missing), value);
				},
				ct
			);
		}

		/// <summary>
		/// Blocking action-based variant; the key stands in as the discarded result.
		/// </summary>
		public void AddOrUpdate<TContainer>(
			string key,
			Func<TContainer> factory,
			Action<TContainer, bool> addOrUpdate,
			CancellationToken ct = default(CancellationToken)
		)
		{
			Modify<TContainer, string>(
				JsonDbItemType.Value,
				key,
				(k, value, missing) =>
				{
					if (missing) value = factory();
					addOrUpdate(value, missing);
					return Modified(key, value); // we need to write the result!
				},
				ct
			);
		}

		/// <summary>
		/// Synchronously save a document in the database.
		/// </summary>
		/// <param name="key">Idenfifier of the document</param>
		/// <param name="value">Value of the document.</param>
		/// <param name="ct">Token used to cancel this operation.</param>
		/// <remarks>If the document already exists, it will be overwritten.</remarks>
		public void SetDocument(string key, JsonObject value, CancellationToken ct = default(CancellationToken))
		{
			// Stored as a plain Value item through Set.
			Set(key, value, ct);
		}

		/// <summary>
		/// Synchronously save a typed value in the database.
		/// </summary>
		/// <param name="key">Idenfifier of the value</param>
		/// <param name="value">Value.</param>
		/// <param name="ct">Token used to cancel this operation.</param>
		/// <remarks>If the value already exists, it will be overwritten.</remarks>
		public void SetValue(string key, JsonValue value, CancellationToken ct = default(CancellationToken))
		{
			Set(key, value, ct);
		}

		/// <summary>
		/// Synchronously save a typed value in the database.
		/// </summary>
		/// <param name="key">Idenfifier of the value</param>
		/// <param name="value">Value.</param>
		/// <param name="ct">Token used to cancel this operation.</param>
		/// <remarks>If the value already exists, it will be overwritten.</remarks>
		public void Set<T>(string key, T value, CancellationToken ct = default(CancellationToken))
		{
			// Blocking overwrite under the key lock, serializing value to JSON.
			Write(JsonDbItemType.Value, key, value, ct);
		}
		#endregion

	}

}
