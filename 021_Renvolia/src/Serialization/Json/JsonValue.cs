using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using NodaTime;
using NodaTime.Text;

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
		public static JsonValue FromValue<T>(T value, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null) => FromValue(value, typeof(T), settings, resolver);

		/// <summary>Converts a CLR value into a JSON value</summary>
		public static JsonValue FromValue(object value, Type declaredType, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null)
		{
			switch (value)
			{
				case null: return JsonNull.Null;
				case JsonValue json: return json;
				case string s: return JsonString.Return(s);
				case bool b: return JsonBoolean.Return(b);
				case DateTime d: return new JsonDateTime(d);
				case DateTimeOffset d: return new JsonDateTime(d);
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

		/// <summary>Converts this value into an instance of <typeparamref name="T"/>, or returns <paramref name="defaultValue"/> for null</summary>
		public T As<T>(T defaultValue, ICrystalJsonTypeResolver resolver = null) => this.IsNull ? defaultValue : As<T>(resolver);

		/// <summary>Converts this value into an instance of <typeparamref name="T"/></summary>
		/// <param name="required">If true, a null value raises a <see cref="JsonBindingException"/></param>
		public T As<T>(bool required, ICrystalJsonTypeResolver resolver = null)
		{
			if (required && this.IsNull) throw new JsonBindingException($"Required JSON value of type {typeof(T).Name} was null or missing");
			return As<T>(resolver);
		}

		/// <summary>Field of an object converted into <typeparamref name="T"/>, or the default of <typeparamref name="T"/> if the field is missing or null</summary>
		public T Get<T>(string key) => this[key].As<T>();

		/// <summary>Reads a field of an object if it is there and not null</summary>
		public bool TryGet<T>(string key, out T value)
		{
			var json = this[key];
			value = json.IsNull ? default(T) : json.As<T>();
			return !json.IsNull;
		}

		/// <summary>Returns this value as a JSON number, or raises a <see cref="JsonBindingException"/></summary>
		public JsonNumber AsNumber() => this as JsonNumber ?? throw new JsonBindingException($"Expected JSON Number but got {this.Type}");

		/// <summary>Returns this value as a JSON number, or null if it is not a number</summary>
		public JsonNumber AsNumberOrDefault() => this as JsonNumber;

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

		public uint ToUInt32() => As<uint>();

		public Instant ToInstant() => As<Instant>();

		/// <summary>Returns this value, or a copy of it if it can be changed (an object or an array)</summary>
		/// <param name="deep">If true, the objects and arrays inside are copied too</param>
		public JsonValue Copy(bool deep = false) => this is JsonObject obj ? obj.Copy(deep) : this is JsonArray array ? array.Copy(deep) : this;

		/// <summary>Converts into a dynamic value: objects become <see cref="ExpandoObject"/>s, arrays lists, and other values their CLR value</summary>
		public object ToDynamicObject() => ToDynamic();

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

		/// <summary>Writes this value as UTF-8 JSON text</summary>
		public Slice ToJsonBuffer(CrystalJsonSettings settings = null) => Slice.FromStringUtf8(ToJson(settings));

		/// <summary>Reads a UTF-8 JSON object; null if the text is empty</summary>
		public static JsonObject ParseObject(Slice jsonBytes) => CrystalJson.ParseObject(jsonBytes);

		/// <summary>Writes this value as indented JSON text</summary>
		public string ToJsonIndented() => ToJson(CrystalJsonSettings.JsonIndented);

		/// <summary>Returns the JSON text of this value</summary>
		public override string ToString() => ToJson();

		/// <summary>"Q" (quoted) returns the JSON text of this value, a string in quotes; any other format returns ToString()</summary>
		public string ToString(string format) => format == "Q" ? ToJson() : ToString();

		#endregion

		#region Equality and order...

		/// <summary>Orders null first, then booleans, numbers (by value), and strings and dates (by ordinal text)</summary>
		public int CompareTo(JsonValue other)
		{
			if (other is null || other.IsNull) return this.IsNull ? 0 : 1;
			if (this.IsNull) return -1;
			if (this is JsonNumber && other is JsonNumber) return ToDecimal().CompareTo(other.ToDecimal());
			if (this is JsonBoolean && other is JsonBoolean) return ToBoolean().CompareTo(other.ToBoolean());
			if (this.Type != other.Type && !(this is JsonString || other is JsonString)) return this.Type.CompareTo(other.Type);
			return string.CompareOrdinal(ToStringOrDefault(), other.ToStringOrDefault());
		}

		public static bool operator <(JsonValue left, JsonValue right) => (left ?? JsonNull.Null).CompareTo(right) < 0;

		public static bool operator >(JsonValue left, JsonValue right) => (left ?? JsonNull.Null).CompareTo(right) > 0;

		public static bool operator <=(JsonValue left, JsonValue right) => (left ?? JsonNull.Null).CompareTo(right) <= 0;

		public static bool operator >=(JsonValue left, JsonValue right) => (left ?? JsonNull.Null).CompareTo(right) >= 0;

		public static bool operator true(JsonValue value) => !(value is null) && value.ToBoolean();

		public static bool operator false(JsonValue value) => value is null || !value.ToBoolean();

		public static JsonValue operator &(JsonValue left, JsonValue right) => JsonBoolean.Return(left.ToBoolean() && right.ToBoolean());

		public static JsonValue operator |(JsonValue left, JsonValue right) => JsonBoolean.Return(left.ToBoolean() || right.ToBoolean());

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

		public static implicit operator JsonValue(DateTime value) => new JsonDateTime(value);

		public static implicit operator JsonValue(DateTimeOffset value) => new JsonDateTime(value);

		public static implicit operator JsonValue(TimeSpan value) => FromValue(value);

		public static implicit operator JsonValue(Guid value) => JsonString.Return(value.ToString());

		public static implicit operator JsonValue(Instant value) => JsonString.Return(InstantPattern.ExtendedIso.Format(value));

		public static implicit operator JsonValue(string[] values) => values == null ? JsonNull.Null : JsonArray.FromValues(values);

		public static explicit operator bool(JsonValue value) => value.ToBoolean();

		public static explicit operator int(JsonValue value) => value.ToInt32();

		public static explicit operator long(JsonValue value) => value.ToInt64();

		public static explicit operator double(JsonValue value) => value.ToDouble();

		public static explicit operator string(JsonValue value) => value?.ToStringOrDefault();

		public static explicit operator Guid(JsonValue value) => value.ToGuid();

		public static explicit operator DateTime(JsonValue value) => value.ToDateTime();

		#endregion

	}
}
