using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvolia.Serialization.Json
{
	/// <summary>A JSON object: fields in the order they were added</summary>
	public sealed class JsonObject : JsonValue, IDictionary<string, JsonValue>
	{
		private readonly Dictionary<string, JsonValue> m_items;

		public JsonObject()
			: this(StringComparer.Ordinal)
		{ }

		public JsonObject(IEqualityComparer<string> comparer)
		{
			m_items = new Dictionary<string, JsonValue>(comparer ?? StringComparer.Ordinal);
		}

		public JsonObject(int capacity, IEqualityComparer<string> comparer = null)
		{
			m_items = new Dictionary<string, JsonValue>(capacity, comparer ?? StringComparer.Ordinal);
		}

		/// <summary>Copies fields; a repeated key keeps its last value</summary>
		public JsonObject(IEnumerable<KeyValuePair<string, JsonValue>> items)
			: this(items is JsonObject obj ? obj.m_items.Comparer : StringComparer.Ordinal)
		{
			foreach (var kv in items) this[kv.Key] = kv.Value;
		}

		/// <summary>Returns a new empty object</summary>
		public static JsonObject Empty => new JsonObject();

		public override JsonType Type => JsonType.Object;

		#region Factories...

		public static JsonObject Create(string key, JsonValue value) => new JsonObject { [key] = value };

		public static JsonObject Create(string key1, JsonValue value1, string key2, JsonValue value2) => new JsonObject { [key1] = value1, [key2] = value2 };

		public static JsonObject Create(string key1, JsonValue value1, string key2, JsonValue value2, string key3, JsonValue value3) => new JsonObject { [key1] = value1, [key2] = value2, [key3] = value3 };

		public static JsonObject Create(string key1, JsonValue value1, string key2, JsonValue value2, string key3, JsonValue value3, string key4, JsonValue value4) => new JsonObject { [key1] = value1, [key2] = value2, [key3] = value3, [key4] = value4 };

		/// <summary>Converts the public fields and properties of an object (or the entries of a dictionary) into a JSON object</summary>
		public static JsonObject FromObject<T>(T value, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null)
		{
			return FromValue(value, value?.GetType() ?? typeof(T), settings, resolver).AsObject();
		}

		/// <summary>Converts the entries of a dictionary into a JSON object</summary>
		public static JsonObject FromDictionary<TValue>(IDictionary<string, TValue> items)
		{
			var obj = new JsonObject();
			foreach (var kv in items) obj[kv.Key] = FromValue(kv.Value);
			return obj;
		}

		/// <summary>Converts the entries of a dictionary into a JSON object, each value by <paramref name="selector"/></summary>
		public static JsonObject FromDictionary<TValue>(IDictionary<string, TValue> items, Func<TValue, JsonValue> selector)
		{
			var obj = new JsonObject();
			foreach (var kv in items) obj[kv.Key] = selector(kv.Value);
			return obj;
		}

		#endregion

		#region Dictionary...

		/// <summary>Value of a field; <see cref="JsonNull.Missing"/> if there is no such field</summary>
		public override JsonValue this[string key]
		{
			get => m_items.TryGetValue(key, out var value) ? value : JsonNull.Missing;
			set => m_items[key] = value ?? JsonNull.Null;
		}

		public int Count => m_items.Count;

		public ICollection<string> Keys => m_items.Keys;

		public ICollection<JsonValue> Values => m_items.Values;

		bool ICollection<KeyValuePair<string, JsonValue>>.IsReadOnly => false;

		public void Add(string key, JsonValue value) => m_items.Add(key, value ?? JsonNull.Null);

		public void Add(KeyValuePair<string, JsonValue> item) => Add(item.Key, item.Value);

		public bool ContainsKey(string key) => m_items.ContainsKey(key);

		/// <summary>True if the object has this field, even null</summary>
		public bool Has(string key) => m_items.ContainsKey(key);

		/// <summary>True if the object has at least one field</summary>
		public bool HasValues => m_items.Count > 0;

		/// <summary>Value of a field; <see cref="JsonNull.Missing"/> if there is no such field</summary>
		public JsonValue GetValue(string key) => this[key];

		bool ICollection<KeyValuePair<string, JsonValue>>.Contains(KeyValuePair<string, JsonValue> item) => ((ICollection<KeyValuePair<string, JsonValue>>) m_items).Contains(item);

		public bool Remove(string key) => m_items.Remove(key);

		bool ICollection<KeyValuePair<string, JsonValue>>.Remove(KeyValuePair<string, JsonValue> item) => ((ICollection<KeyValuePair<string, JsonValue>>) m_items).Remove(item);

		public bool TryGetValue(string key, out JsonValue value) => m_items.TryGetValue(key, out value);

		public void Clear() => m_items.Clear();

		void ICollection<KeyValuePair<string, JsonValue>>.CopyTo(KeyValuePair<string, JsonValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, JsonValue>>) m_items).CopyTo(array, arrayIndex);

		public IEnumerator<KeyValuePair<string, JsonValue>> GetEnumerator() => m_items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>Sets a field, and returns this object so that calls can be chained</summary>
		public JsonObject Set<T>(string key, T value)
		{
			this[key] = FromValue(value);
			return this;
		}

		/// <summary>Sets a field, and returns this object so that calls can be chained</summary>
		public JsonObject Set(string key, JsonValue value)
		{
			this[key] = value;
			return this;
		}

		/// <summary>Sets the "_class" field that tells the type of the object when it is bound</summary>
		public JsonObject SetClassId<T>(ICrystalJsonTypeResolver resolver = null) => Set(CrystalJsonTypeResolver.ClassIdField, (resolver ?? CrystalJson.DefaultResolver).GetClassId(typeof(T)));

		#endregion

		#region Typed getters...

		/// <summary>Value of a field converted into <typeparamref name="T"/></summary>
		/// <param name="required">If true, a missing or null field raises a <see cref="JsonBindingException"/></param>
		public T Get<T>(string key, bool required)
		{
			var value = this[key];
			if (required && value.IsNull) throw new JsonBindingException($"Required field '{key}' was null or missing");
			return value.As<T>();
		}

		/// <summary>Value of a field converted into <typeparamref name="T"/>, or <paramref name="defaultValue"/> if the field is missing or null</summary>
		public T Get<T>(string key, T defaultValue)
		{
			var value = this[key];
			return value.IsNull ? defaultValue : value.As<T>();
		}

		/// <summary>Value of a field converted into <typeparamref name="T"/> through <paramref name="resolver"/></summary>
		public T Get<T>(string key, ICrystalJsonTypeResolver resolver) => this[key].As<T>(resolver);

		/// <summary>Reads a field that holds an object, if it is there and not null</summary>
		public bool TryGetObject(string key, out JsonObject value) => TryGet(key, out value);

		/// <summary>Reads a field that holds an array, if it is there and not null</summary>
		public bool TryGetArray(string key, out JsonArray value) => TryGet(key, out value);

		/// <summary>A field that holds an object, added empty if it is missing or null</summary>
		public JsonObject GetOrCreateObject(string key)
		{
			if (!TryGetObject(key, out var value)) this[key] = value = new JsonObject();
			return value;
		}

		/// <summary>A field that holds an array, added empty if it is missing or null</summary>
		public JsonArray GetOrCreateArray(string key)
		{
			if (!TryGetArray(key, out var value)) this[key] = value = new JsonArray();
			return value;
		}

		/// <summary>Value at a path of field names separated by dots ("a.b.c"), converted into <typeparamref name="T"/></summary>
		/// <param name="required">If true, a missing or null value raises a <see cref="JsonBindingException"/></param>
		public T GetPath<T>(string path, bool required = false)
		{
			JsonValue current = this;
			foreach (var name in path.Split('.')) current = current[name];
			if (required && current.IsNull) throw new JsonBindingException($"Required path '{path}' was null or missing");
			return current.As<T>();
		}

		/// <summary>Sets the value at a path of field names separated by dots ("a.b.c"), adding the objects on the way</summary>
		public JsonObject SetPath<T>(string path, T value)
		{
			var names = path.Split('.');
			var current = this;
			for (int i = 0; i < names.Length - 1; i++) current = current.GetOrCreateObject(names[i]);
			current.Set(names[names.Length - 1], value);
			return this;
		}

		/// <summary>A field that holds an object, or null if it is missing or null</summary>
		public JsonObject GetObject(string key, bool required = false) => Get<JsonValue>(key, required).AsObject() ?? (required ? throw new JsonBindingException($"Required field '{key}' was null or missing") : null);

		/// <summary>A field that holds an array, or null if it is missing or null</summary>
		public JsonArray GetArray(string key, bool required = false) => Get<JsonValue>(key, required).AsArray() ?? (required ? throw new JsonBindingException($"Required field '{key}' was null or missing") : null);

		#endregion

		/// <summary>A new object with only the given fields</summary>
		/// <param name="keepMissing">If true, a field that this object lacks is added as null</param>
		public JsonObject Pick(IEnumerable<string> fields, bool keepMissing = false)
		{
			var result = new JsonObject(m_items.Comparer);
			foreach (var field in fields)
			{
				if (m_items.TryGetValue(field, out var value)) result[field] = value;
				else if (keepMissing) result[field] = JsonNull.Null;
			}
			return result;
		}

		/// <summary>A new object with the same fields</summary>
		/// <param name="deep">If true, the objects and arrays inside are copied too</param>
		public new JsonObject Copy(bool deep = false)
		{
			var copy = new JsonObject(m_items.Count, m_items.Comparer);
			foreach (var kv in m_items) copy.m_items[kv.Key] = deep ? kv.Value.Copy(true) : kv.Value;
			return copy;
		}

		public override void JsonSerialize(CrystalJsonWriter writer)
		{
			writer.BeginObject();
			foreach (var kv in m_items)
			{
				if (kv.Value.IsNull && writer.Settings.HideNullMembers) continue;
				writer.WriteName(kv.Key);
				kv.Value.JsonSerialize(writer);
			}
			writer.EndObject();
		}

		public override bool Equals(JsonValue other)
		{
			if (!(other is JsonObject obj) || obj.Count != this.Count) return false;
			foreach (var kv in m_items)
			{
				if (!obj.m_items.TryGetValue(kv.Key, out var value) || !kv.Value.Equals(value)) return false;
			}
			return true;
		}

		public override int GetHashCode() => m_items.Count;
	}
}
