using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.Serialization.Json
{
	/// <summary>A JSON array</summary>
	public sealed class JsonArray : JsonValue, IList<JsonValue>
	{
		private readonly List<JsonValue> m_items;

		public JsonArray()
		{
			m_items = new List<JsonValue>();
		}

		public JsonArray(int capacity)
		{
			m_items = new List<JsonValue>(capacity);
		}

		public JsonArray(IEnumerable<JsonValue> items)
		{
			m_items = new List<JsonValue>(items.Select(x => x ?? JsonNull.Null));
		}

		/// <summary>Returns a new empty array</summary>
		public static JsonArray Empty => new JsonArray();

		public override JsonType Type => JsonType.Array;

		#region Factories...

		public static JsonArray Create(params JsonValue[] values) => new JsonArray(values);

		/// <summary>Converts each item into a JSON value</summary>
		public static JsonArray FromValues<T>(IEnumerable<T> values) => new JsonArray(values.Select(x => FromValue(x)));

		/// <summary>Copies a span of values</summary>
		public static JsonArray CopyFrom(ReadOnlySpan<JsonValue> values) => new JsonArray(values.ToArray());

		/// <summary>Converts every item of an array into <typeparamref name="T"/></summary>
		/// <param name="required">If true, a null array raises a <see cref="JsonBindingException"/>; else it gives null</param>
		public static T[] BindArray<T>(JsonValue value, ICrystalJsonTypeResolver resolver = null, bool required = false) => value.AsArray(required)?.ToArray<T>(resolver);

		/// <summary>Converts every item of an array into <typeparamref name="T"/></summary>
		/// <param name="required">If true, a null array raises a <see cref="JsonBindingException"/>; else it gives null</param>
		public static List<T> BindList<T>(JsonValue value, ICrystalJsonTypeResolver resolver = null, bool required = false) => value.AsArray(required)?.ToList<T>(resolver);

		#endregion

		#region List...

		/// <summary>Item at <paramref name="index"/>; <see cref="JsonNull.Missing"/> past the end</summary>
		public override JsonValue this[int index]
		{
			get => index >= 0 && index < m_items.Count ? m_items[index] : JsonNull.Missing;
			set => m_items[index] = value ?? JsonNull.Null;
		}

		public int Count => m_items.Count;

		bool ICollection<JsonValue>.IsReadOnly => false;

		public void Add(JsonValue value) => m_items.Add(value ?? JsonNull.Null);

		/// <summary>Adds each value, converted into a JSON value</summary>
		public void AddRange<T>(IEnumerable<T> values) => m_items.AddRange(values.Select(x => FromValue(x)));

		/// <summary>Removes the items that match, and returns how many were removed</summary>
		public int RemoveAll(Predicate<JsonValue> match) => m_items.RemoveAll(match);

		public void Insert(int index, JsonValue value) => m_items.Insert(index, value ?? JsonNull.Null);

		public int IndexOf(JsonValue value) => m_items.IndexOf(value);

		public bool Contains(JsonValue value) => m_items.Contains(value);

		public bool Remove(JsonValue value) => m_items.Remove(value);

		public void RemoveAt(int index) => m_items.RemoveAt(index);

		public void Clear() => m_items.Clear();

		public void CopyTo(JsonValue[] array, int arrayIndex) => m_items.CopyTo(array, arrayIndex);

		/// <summary>Copies <paramref name="count"/> items, from <paramref name="index"/>, into <paramref name="array"/></summary>
		public void CopyTo(int index, JsonValue[] array, int arrayIndex, int count) => m_items.CopyTo(index, array, arrayIndex, count);

		public IEnumerator<JsonValue> GetEnumerator() => m_items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		#endregion

		#region Typed getters...

		/// <summary>Item at <paramref name="index"/> converted into <typeparamref name="T"/></summary>
		public T Get<T>(int index) => this[index].As<T>();

		/// <summary>Item at <paramref name="index"/> as an object, or null</summary>
		public JsonObject GetObject(int index) => this[index].AsObject();

		/// <summary>Reads an item if it is there and not null</summary>
		public bool TryGet<T>(int index, out T value)
		{
			var json = this[index];
			value = json.IsNull ? default(T) : json.As<T>();
			return !json.IsNull;
		}

		/// <summary>Items as objects</summary>
		/// <param name="nullIfMissing">If true, a null item gives null; else it raises a <see cref="JsonBindingException"/></param>
		public IEnumerable<JsonObject> AsObjects(bool nullIfMissing = false) => m_items.Select(x => x.AsObject(required: !nullIfMissing));

		/// <summary>Adds an entry to <paramref name="target"/> for each item, whose key and value are selected from the item</summary>
		/// <param name="expectedType">Kind of every item; another kind raises a <see cref="JsonBindingException"/></param>
		/// <param name="overwrite">If false, a key that is already there raises an <see cref="ArgumentException"/></param>
		public void MapTo<TKey, TValue>(IDictionary<TKey, TValue> target, JsonType expectedType, Func<JsonValue, JsonValue> keySelector, Func<JsonValue, JsonValue> valueSelector, ICrystalJsonTypeResolver resolver, bool overwrite)
		{
			foreach (var item in m_items)
			{
				if (item.Type != expectedType) throw new JsonBindingException($"Expected JSON {expectedType} but got {item.Type}");
				var key = keySelector(item).As<TKey>(resolver);
				var value = valueSelector(item).As<TValue>(resolver);
				if (overwrite) target[key] = value;
				else target.Add(key, value);
			}
		}

		/// <summary>Converts every item into <typeparamref name="T"/></summary>
		public T[] ToArray<T>(ICrystalJsonTypeResolver resolver = null) => m_items.Select(x => x.As<T>(resolver)).ToArray();

		/// <summary>Converts every item into <typeparamref name="T"/></summary>
		public List<T> ToList<T>(ICrystalJsonTypeResolver resolver = null) => m_items.Select(x => x.As<T>(resolver)).ToList();

		/// <summary>Converts every item into <typeparamref name="T"/> with <paramref name="selector"/></summary>
		public List<T> ToList<T>(Func<JsonValue, T> selector) => m_items.Select(selector).ToList();

		#endregion

		/// <summary>A new array with the same items</summary>
		/// <param name="deep">If true, the objects and arrays inside are copied too</param>
		public new JsonArray Copy(bool deep = false) => new JsonArray(deep ? m_items.Select(x => x.Copy(true)) : m_items);

		public override void JsonSerialize(CrystalJsonWriter writer)
		{
			writer.BeginArray();
			foreach (var item in m_items)
			{
				writer.WriteItemSeparator();
				item.JsonSerialize(writer);
			}
			writer.EndArray();
		}

		public override bool Equals(JsonValue other) => other is JsonArray array && array.m_items.SequenceEqual(m_items);

		public override int GetHashCode() => m_items.Count;
	}
}
