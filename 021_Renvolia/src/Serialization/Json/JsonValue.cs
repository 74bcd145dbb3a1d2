using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Renvolia.Serialization.Json
{
	/// <summary>A value of a JSON document: null, boolean, number, string, array or object</summary>
	public abstract class JsonValue : IEquatable<JsonValue>
	{

		/// <summary>Kind of this value</summary>
		public abstract JsonType Type { get; }

		/// <summary>True for null and for a missing value</summary>
		public virtual bool IsNull => false;

		/// <summary>True if this is a JSON object</summary>
		public bool IsMap => this.Type == JsonType.Object;

		/// <summary>True if this is a JSON array</summary>
		public bool IsArray => this.Type == JsonType.Array;

		/// <summary>Field of an object; <see cref="JsonNull.Missing"/> for other values</summary>
		public virtual JsonValue this[string key]
		{
			get => JsonNull.Missing;
			set => throw new NotSupportedException($"Cannot set a field of a JSON {this.Type}");
		}

		/// <summary>Item of an array; <see cref="JsonNull.Missing"/> for other values</summary>
		public virtual JsonValue this[int index]
		{
			get => JsonNull.Missing;
			set => throw new NotSupportedException($"Cannot set an item of a JSON {this.Type}");
		}

		#region Conversions...

		/// <summary>Converts a CLR value into a JSON value</summary>
		public static JsonValue FromValue<T>(T value) => FromValue(value, typeof(T), null, null);

		/// <summary>Converts a CLR value into a JSON value</summary>
		public static JsonValue FromValue(object value) => FromValue(value, value?.GetType() ?? typeof(object), null, null);

		/// <summary>Converts a CLR value into a JSON value</summary>
		public static JsonValue FromValue(object value, Type declaredType, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null)
		{
			switch (value)
			{
				case null: return JsonNull.Null;
				case JsonValue json: return json;
				case string s: return JsonString.Return(s);
				case bool b: return JsonBoolean.Return(b);
				case IJsonPackable packable: return packable.JsonPack(settings ?? CrystalJsonSettings.Json, resolver ?? CrystalJson.DefaultResolver) ?? JsonNull.Null;
			}
			if (JsonNumber.IsNumber(value)) return JsonNumber.Return(value);
			// anything else goes through the writer, so that the same rules apply to both
			return CrystalJson.Parse(CrystalJson.Serialize(value, declaredType, settings, resolver));
		}

		/// <summary>Converts this value into an instance of <paramref name="type"/></summary>
		public virtual object Bind(Type type, ICrystalJsonTypeResolver resolver = null)
		{
			return (resolver ?? CrystalJson.DefaultResolver).BindJsonValue(type, this);
		}

		/// <summary>Converts this value into an instance of <typeparamref name="T"/>, or returns the default of <typeparamref name="T"/> for null</summary>
		public T As<T>(ICrystalJsonTypeResolver resolver = null)
		{
			var result = Bind(typeof(T), resolver);
			return result == null ? default(T) : (T) result;
		}

		/// <summary>Converts this value into an instance of <typeparamref name="T"/></summary>
		/// <param name="required">If true, a null value raises a <see cref="JsonBindingException"/></param>
		public T As<T>(bool required, ICrystalJsonTypeResolver resolver = null)
		{
			if (required && this.IsNull) throw new JsonBindingException($"Required JSON value of type {typeof(T).Name} was null or missing");
			return As<T>(resolver);
		}

		/// <summary>Returns this value as a JSON object, or null if it is null</summary>
		/// <param name="required">If true, a null value raises a <see cref="JsonBindingException"/></param>
		public JsonObject AsObject(bool required = false)
		{
			if (this.IsNull)
			{
				if (required) throw new JsonBindingException("Required JSON object was null or missing");
				return null;
			}
			return this as JsonObject ?? throw new JsonBindingException($"Expected JSON Object but got {this.Type}");
		}

		/// <summary>Returns this value as a JSON array, or null if it is null</summary>
		/// <param name="required">If true, a null value raises a <see cref="JsonBindingException"/></param>
		public JsonArray AsArray(bool required = false)
		{
			if (this.IsNull)
			{
				if (required) throw new JsonBindingException("Required JSON array was null or missing");
				return null;
			}
			return this as JsonArray ?? throw new JsonBindingException($"Expected JSON Array but got {this.Type}");
		}

		public virtual bool ToBoolean() => As<bool>();

		public virtual int ToInt32() => As<int>();

		public virtual long ToInt64() => As<long>();

		public virtual double ToDouble() => As<double>();

		public virtual decimal ToDecimal() => As<decimal>();

		public virtual DateTime ToDateTime() => As<DateTime>();

		public virtual Guid ToGuid() => As<Guid>();

		/// <summary>Converts into a dynamic value: objects become <see cref="ExpandoObject"/>s, arrays lists, and other values their CLR value</summary>
		public object ToDynamic(ICrystalJsonTypeResolver resolver = null)
		{
			switch (this)
			{
				case JsonObject obj:
				{
					IDictionary<string, object> expando = new ExpandoObject();
					foreach (var kv in obj) expando[kv.Key] = kv.Value.ToDynamic(resolver);
					return expando;
				}
				case JsonArray array: return array.Select(x => x.ToDynamic(resolver)).ToList();
				default: return Bind(typeof(object), resolver);
			}
		}

		/// <summary>Returns the text of a string, the JSON text of other values, and null for null</summary>
		public virtual string ToStringOrDefault() => this.IsNull ? null : ToJson();

		#endregion

		#region Serialization...

		/// <summary>Writes this value as JSON text</summary>
		public string ToJson(CrystalJsonSettings settings = null)
		{
			var sw = new StringWriter(CultureInfo.InvariantCulture);
			JsonSerialize(new CrystalJsonWriter(sw, settings ?? CrystalJsonSettings.Json, null));
			return sw.ToString();
		}

		/// <summary>Writes this value to a JSON writer</summary>
		public abstract void JsonSerialize(CrystalJsonWriter writer);

		/// <summary>Returns the JSON text of this value</summary>
		public override string ToString() => ToJson();

		#endregion

		#region Equality...

		public abstract bool Equals(JsonValue other);

		public override bool Equals(object obj) => obj is JsonValue value && Equals(value);

		public abstract override int GetHashCode();

		public static bool operator ==(JsonValue left, JsonValue right) => left is null ? right is null : left.Equals(right);

		public static bool operator !=(JsonValue left, JsonValue right) => !(left == right);

		#endregion

		#region Implicit operators...

		public static implicit operator JsonValue(string value) => JsonString.Return(value);

		public static implicit operator JsonValue(bool value) => JsonBoolean.Return(value);

		public static implicit operator JsonValue(int value) => JsonNumber.Return(value);

		public static implicit operator JsonValue(long value) => JsonNumber.Return(value);

		public static implicit operator JsonValue(double value) => JsonNumber.Return(value);

		#endregion

	}
}
