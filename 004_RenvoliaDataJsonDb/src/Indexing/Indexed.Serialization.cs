using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Monads;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Time;

namespace Renvolia.Data.JsonDb.Indexing
{
	public partial class Indexed<TElement, TKey, TValue>
	{

		/// <summary>
		/// Cleared after every successful load or save.
		/// </summary>
		public bool Dirty { get; private set; }

		#region IJsonSerializable<T>...

		/// <summary>Return a pretty-printed JSON Object describing this index</summary>
		public string ToJson(CrystalJsonSettings? settings = null)
		{
			using(ThreadMaster.GetReadLock(m_lock))
			{
				// Serializing under the read lock keeps the maps from changing while they are
				// written. The default output is compact.
				return CrystalJson.Serialize(this, settings ?? CrystalJsonSettings.JsonCompact);
			}
		}

		private const string VERSION_1_0 = "1.0";

		/// <summary>Writes the JSON representation of this index into a writer</summary>
		internal static void JsonSerialize(Indexed<TElement, TKey, TValue> index, CrystalJsonWriter writer)
		{
			var obj = writer.BeginObject();
			writer.WriteField("Version", VERSION_1_0);
			writer.WriteField("Name", index.Name);
			// Always written as 0. LoadFrom reads it back and ignores it.
			writer.WriteField("Flags", 0L);
			writer.WriteField("Modified", index.Modified);
			writer.WriteField("Created", index.Created);

			writer.WriteName("Values");
			// Each entry is written as a pair [value, [key1...keyN]], the layout LoadFrom reads
			// back.
			writer.WriteArray<TValue, IList<TKey>>(index.ValuesToKeys);

			writer.WriteName("Keys");
			writer.WriteArray<TKey, IList<TValue>>(index.KeysToValues);

			writer.EndObject(obj);
		}

		/// <summary>Creates an index based on the JSON Object</summary>
		private static Indexed<TElement, TKey, TValue> JsonDeserialize(JsonObject value, ICrystalJsonTypeResolver resolver)
		{
			// We still need the 'TElement' or the index definition in order to be able to deserialize
			throw new NotSupportedException("Cannot deserialize index directly. Please on of the LoadFrom(..) methods");
		}

		/// <summary>Load an index's content from the specified file</summary>
		/// <param name="path">Path of the file</param>
		/// <param name="filters">Optional stream filters</param>
		public void LoadFrom(string path, IWrapper<Stream, Stream>? filters = null, CrystalJson.LoadOptions options = CrystalJson.LoadOptions.None)
		{
			// Checked up front, so a missing file raises FileNotFoundException carrying the path.
			if (!System.IO.File.Exists(path)) throw new FileNotFoundException($"Index file not found", path);

			var root = CrystalJson.ParseObjectFrom(path: path, settings: CrystalJsonSettings.Json, filters: filters, options: options);

			LoadFrom(root);
		}

		private void LoadFrom(JsonObject value)
		{
			Contract.NotNull(value);

			// Parsing is done before the lock, and the new maps are built under the upgradable
			// lock. If any check or mapping throws, the current maps stay untouched.
			using(ThreadMaster.GetUpgradableReadLock(m_lock))
			{
				var name = value.Get<string>("Name");
				if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("Invalid or corrupted index file: Missing 'Name' property");
				// The file must carry exactly this index's name, compared case-sensitively.
				if (this.Name != name) throw new InvalidOperationException($"Specified index file is for a different index ('{name}') than the current index ('{this.Name}')");

				var version = value.Get<string>("Version");
				if (version != VERSION_1_0) throw new NotSupportedException($"Unsupported index file version '{version}'");

				// flags, ignored for now
				var flags = value.Get<long>("Flags");

				// modified
				var modified = value.Get<DateTime>("Modified");
				// created
				var created = value.Get<DateTime>("Created");

				// Values = [ [ value, [ key1...keyN ] ], ... ]
				var values = value.GetArray("Values");
				// Keys = [ [ key, [ value1...valueN ] ], ... ]
				var keys = value.GetArray("Keys");

				if (string.IsNullOrEmpty(version)) throw new InvalidOperationException("Invalid or corrupted index file: Missing 'Version' property");
				// Values is required. Keys is optional: without it, the key map loads empty.
				if (values == null) throw new InvalidOperationException("Invalid or corrupted index file: Missing 'Values' section");

				// Map
				var valuesToKeys = new Dictionary<TValue, IList<TKey>>(this.Definition.ValueComparer);
				values.MapTo<TValue, IList<TKey>>(
					valuesToKeys,
					JsonType.Array,
					v => ((JsonArray) v)[0], // the value
					v => ((JsonArray) v)[1], // the array of keys
					null,
					false
				);

				// KeyComparer matches the comparer used by the constructor and by rebuilds.
				var keysToValues = new Dictionary<TKey, IList<TValue>>(KeyComparer);
				if (keys != null)
				{
					keys.MapTo<TKey, IList<TValue>>(
						keysToValues,
						JsonType.Array,
						v => ((JsonArray) v)[0], // the key
						v => ((JsonArray) v)[1], // the array of values
						null,
						false
					);
				}

				using (ThreadMaster.GetWriteLock(m_lock))
				{
					this.Modified = modified;
					this.Created = created;
					// The content now matches the file, so the load time counts as the last store.
					this.LastStored = GlobalTime.Default.Now;
					this.ValuesToKeys = valuesToKeys;
					this.KeysToValues = keysToValues;
					this.Dirty = false;
				}
			}
		}

		/// <summary>Save the index to a file on disk</summary>
		/// <param name="path">Path of the file where to store the index</param>
		/// <param name="filters">Optional stream filters</param>
		public void SaveTo(string path, IWrapper<Stream, Stream>? filters = null)
		{
			Contract.NotNullOrEmpty(path);

			// Resolved once, so a relative path is taken from the current directory at the time of
			// the call.
			path = System.IO.Path.GetFullPath(path);
			// Writers are blocked while the file is written, but readers can still proceed.
			using (ThreadMaster.GetUpgradableReadLock(m_lock))
			{
				// Taken before writing, so LastStored records when the write started.
				var now = GlobalTime.Default.Now;

				// Compact output, with dates serialized as ISO 8601
				var settings = CrystalJsonSettings.JsonCompact.WithIso8601Dates();
				
				// Write to a temporary file to prevent corruption if we crash!
				CrystalJson.SaveTo(path, this, settings, filters: filters, options: CrystalJson.SaveOptions.TempFile);

				using (ThreadMaster.GetWriteLock(m_lock))
				{
					this.Dirty = false;
					this.LastStored = now;
				}
			}
		}
		#endregion
	}
}
