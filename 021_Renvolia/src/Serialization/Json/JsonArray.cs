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

		/// <summary>Copies the items of another array</summary>
		public static JsonArray CopyFrom(IEnumerable<JsonValue> values) => new JsonArray(values);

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

		public void Insert(int index, JsonValue value) => m_items.Insert(index, value ?? JsonNull.Null);

		public int IndexOf(JsonValue value) => m_items.IndexOf(value);

		public bool Contains(JsonValue value) => m_items.Contains(value);

		public bool Remove(JsonValue value) => m_items.Remove(value);

		public void RemoveAt(int index) => m_items.RemoveAt(index);

		public void Clear() => m_items.Clear();

		public void CopyTo(JsonValue[] array, int arrayIndex) => m_items.CopyTo(array, arrayIndex);

		public IEnumerator<JsonValue> GetEnumerator() => m_items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		#endregion

		#region Typed getters...

		/// <summary>Item at <paramref name="index"/> converted into <typeparamref name="T"/></summary>
		public T Get<T>(int index) => this[index].As<T>();

		/// <summary>Converts every item into <typeparamref name="T"/></summary>
		public T[] ToArray<T>(ICrystalJsonTypeResolver resolver = null) => m_items.Select(x => x.As<T>(resolver)).ToArray();

		/// <summary>Converts every item into <typeparamref name="T"/></summary>
		public List<T> ToList<T>(ICrystalJsonTypeResolver resolver = null) => m_items.Select(x => x.As<T>(resolver)).ToList();

		#endregion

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
