/*
 * Holds configuration items in a dictionary keyed by an ordinal, case-sensitive string, which a
 * subclass derives from each item through GetItemKey. The class exposes them as an ICollection and
 * packs them to and from JSON. Adding a key that is already present throws, through
 * Dictionary.Add. Enumeration, CopyTo and JSON packing all read the dictionary's values, so they
 * share its order.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;

	/// <summary>Base class for collections of resources</summary>
	public abstract class CollectionBuilderBase<TElement> : IConfigurationBuilder, ICollection<TElement>, IJsonPackable, IJsonBindable where TElement : class, IConfigurationBuilder
	{
		protected Dictionary<string, TElement> Items { get; } = new Dictionary<string, TElement>(StringComparer.Ordinal);

		public abstract string GetTypeName();

		public abstract void AppendXml(CrystalXmlBuilder builder);

		protected abstract string GetItemKey(TElement item);

		protected abstract void Serialize(JsonObject obj);

		protected abstract void Deserialize(JsonObject obj);

		string IConfigurationBuilder.ItemType => this.GetTypeName();

		string IConfigurationBuilder.GetItemKey() => this.GetTypeName();

		/// <summary>Gets or sets the element with the specified key (null if it is missing)</summary>
		public TElement this[string id]
		{
			// A missing id gives null instead of throwing, unlike a plain dictionary lookup.
			get => this.Items.TryGetValue(id, out var val) ? val : null;
			// Stores the value under the given id, not under GetItemKey(value), and replaces any
			// item already there; Remove later looks items up by GetItemKey.
			set => this.Items[id] = value;
		}

		public bool TryGetValue(string id, out TElement value)
		{
			return this.Items.TryGetValue(id, out value);
		}

		/// <summary>Return the value of the specified key, or default(TValue) is the key is missing</summary>
		/// <param name="key">Key to search</param>
		/// <param name="required">True if the key is mandatory; false if it can be skipped.</param>
		/// <returns>The found value, or default(TValue)</returns>
		public TElement GetValue(string key, bool required = false)
		{
			if (!this.Items.TryGetValue(key, out var val))
			{
				// The exception names the parameter "key", so callers can tell which argument was
				// missing.
				if (required) throw new ArgumentException("The specified element was not found", nameof(key));
				return null;
			}
			return val;
		}

		#region ICollection<T>

		public IEnumerator<TElement> GetEnumerator()
		{
			return this.Items.Values.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		public virtual void Add(TElement item)
		{
			Contract.NotNull(item, nameof(item));

			this.Items.Add(this.GetItemKey(item), item);
		}

		public void Clear()
		{
			this.Items.Clear();
		}

		public bool Contains(TElement item)
		{
			// Scans every value using the default equality of TElement, so the cost grows with
			// Count.
			return this.Items.ContainsValue(item);
		}

		public void CopyTo(TElement[] array, int arrayIndex)
		{
			this.Items.Values.CopyTo(array, arrayIndex);
		}

		public bool Remove(TElement item)
		{
			return this.Items.Remove(this.GetItemKey(item));
		}

		/// <summary>
		/// There is no null check on each item. A duplicate key throws partway through and leaves
		/// the items before it already added.
		/// </summary>
		public void AddRange(IEnumerable<TElement> items)
		{
			foreach (var item in items)
			{
				this.Items.Add(this.GetItemKey(item), item);
			}
		}

		/// <summary>Number of elements in this collection</summary>
		public int Count => this.Items.Count;

		bool ICollection<TElement>.IsReadOnly => false;

		#endregion

		#region IJsonPackable...

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			var obj = JsonObject.Empty;
			// Subclass fields are written first, so an "Items" entry written by Serialize is
			// overwritten on the next line.
			this.Serialize(obj);
			obj["Items"] = JsonArray.FromValues(this.Items.Values);
			return obj;
		}

		void IJsonBindable.JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			var obj = value.AsObject(true);
			// Subclass state is restored before the items are added. Items are appended without
			// clearing the collection, so unpacking into a collection that already holds the same
			// keys throws.
			this.Deserialize(obj);
			this.AddRange(obj.Get<List<TElement>>("Items", true));
		}

		#endregion
	}

}
