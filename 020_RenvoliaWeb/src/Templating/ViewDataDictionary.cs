namespace Renvolia.Web.Templating
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Serialization;
	using System.Linq;

	/// <summary>Dictionary used transport model data across layers and views</summary>
	/// <remarks>Keys are case-insensitive</remarks>
	public sealed class ViewDataDictionary : IDictionary<string, object>
	{

		private readonly Dictionary<string, object> m_items;

		//
		// Constructors
		//

		/// <summary>Creates an empty dictionary</summary>
		public ViewDataDictionary()
		{
			m_items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>Creates a dictionary initialized with the specified items</summary>
		public ViewDataDictionary(IDictionary<string, object> items)
		{
			// Source keys that differ only in case collide under this comparer and throw
			// ArgumentException; a null source throws ArgumentNullException.
			m_items = new Dictionary<string, object>(items, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>Copy constructor</summary>
		internal ViewDataDictionary(ViewDataDictionary source)
		{
			// A null source gives an empty dictionary. Only entries are copied; value objects stay
			// shared with the source.
			if (source == null)
			{
				m_items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			}
			else
			{
				m_items = new Dictionary<string, object>(source.m_items, StringComparer.OrdinalIgnoreCase);
			}
		}

		//
		// IDictionary interface
		//

		/// <summary>Adds a new value with the specified key</summary>
		public void Add(string key, object value)
		{
			// Throws ArgumentException if the key already exists in any casing; the indexer setter
			// overwrites instead.
			this.m_items.Add(key, value);
		}

		/// <summary>Remove from the dictionary the item with the specified key</summary>
		public bool Remove(string key)
		{
			return this.m_items.Remove(key);
		}

		/// <summary>Check if dictionary contains an item with the specified key</summary>
		public bool ContainsKey(string key)
		{
			return this.m_items.ContainsKey(key);
		}

		/// <summary>Check if the dictionary has an item with the specified key and convertible to T, or false otherwise</summary>
		public bool Has<T>(string key)
		{
			object o;
			// A key stored with null counts as absent.
			return this.m_items.TryGetValue(key, out o) && o != null && o is T;
		}

		/// <summary>Gets a collection containing the keys in the dictionary</summary>
		public ICollection<string> Keys
		{
			get { return this.m_items.Keys; }
		}

		/// <summary>Gets a collection containing the values in the dictionary</summary>
		public ICollection<object> Values
		{
			get { return this.m_items.Values; }
		}

		/// <summary>Tries to find the specified value by key, and returns true if the key exists (or false it it does not)</summary>
		public bool TryGetValue(string key, out object value)
		{
			return this.m_items.TryGetValue(key, out value);
		}

		/// <summary>Try to get an item with the specified key, and returns a default value is not found</summary>
		public T Get<T>(string key, T missing = default(T))
		{
			object o;
			if (this.m_items.TryGetValue(key,  out o))
			{
				// Absent and null both give missing, but a value of another type throws
				// InvalidCastException, e.g. a boxed int read with Get<long>.
				if (o == null) return missing;
				return (T)o;
			}
			return missing;
		}

		/// <summary>Try to get an item with the specified key, or create and store it if not found</summary>
		public T GetOrCreate<T>(string key, Func<T> factory)
		{
			object o;
			// A stored null is treated as absent and replaced. The factory result is stored even
			// when null, so the factory runs again on the next call.
			if (this.m_items.TryGetValue(key, out o) && o != null)
			{
				return (T) o;
			}
			var val = factory();
			this.m_items[key] = val;
			return val;
		}

		/// <summary>Try to get/set the item with the specified key</summary>
		public object this[string key]
		{
			get
			{
				object o;
				// Unlike Dictionary, a missing key reads as null instead of throwing, so use
				// TryGetValue or ContainsKey to tell missing from null.
				if (!this.m_items.TryGetValue(key, out o))
				{
					return null;
				}
				return o;
			}
			set { this.m_items[key] = value; }
		}

		/// <summary>Remove all items from the dcitionary</summary>
		public void Clear()
		{
			this.m_items.Clear();
		}

		/// <summary>Get the number of items in the dictionary</summary>
		public int Count
		{
			get { return this.m_items.Count; }
		}

		//
		// ICollection implementation
		//

		bool ICollection<KeyValuePair<string, object>>.IsReadOnly { get { return false; } }

		void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
		{
			this.m_items.Add(item.Key, item.Value);
		}

		bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
		{
			// The key is matched ignoring case and the value by its default equality; Remove below
			// follows the same rule.
			return ((ICollection<KeyValuePair<string, object>>) this.m_items).Contains(item);
		}

		void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<string, object>>) this.m_items).CopyTo(array, arrayIndex);
		}

		bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
		{
			return ((ICollection<KeyValuePair<string, object>>) this.m_items).Remove(item);
		}

		IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
		{
			// Order is not guaranteed, and changing the dictionary while enumerating throws
			// InvalidOperationException.
			return this.m_items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.m_items.GetEnumerator();
		}
	}
}
