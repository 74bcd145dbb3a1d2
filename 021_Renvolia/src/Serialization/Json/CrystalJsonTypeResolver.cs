using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using NodaTime;
using NodaTime.Text;

namespace Renvolia.Serialization.Json
{
	/// <summary>Writes and binds types through their public fields and properties (named by <see cref="JsonPropertyAttribute"/> if they have one), or through their own JSON hooks</summary>
	public class CrystalJsonTypeResolver : ICrystalJsonTypeResolver
	{
		/// <summary>Field that holds the class id of an object written under a base type or an interface</summary>
		public const string ClassIdField = "_class";

		private readonly ConcurrentDictionary<Type, CrystalJsonTypeDefinition> m_definitions = new ConcurrentDictionary<Type, CrystalJsonTypeDefinition>();

		public CrystalJsonTypeResolver()
		{ }

		#region Type definitions...

		public CrystalJsonTypeDefinition ResolveJsonType(Type type) => m_definitions.GetOrAdd(type, GetTypeDefinition);

		public string GetClassId(Type type) => ResolveJsonType(type).ClassId;

		public Type ResolveClassId(string classId) => string.IsNullOrEmpty(classId) ? null : GetTypeByClassId(classId);

		/// <summary>Builds the definition of a type from its members, its [JsonType] attribute and its static JsonSerialize and JsonDeserialize methods</summary>
		protected virtual CrystalJsonTypeDefinition GetTypeDefinition(Type type)
		{
			var attribute = type.GetCustomAttribute<JsonTypeAttribute>(false);
			Func<object> ctor = null;
			if (!type.IsAbstract && !type.IsInterface)
			{
				ctor = type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
					? () => Activator.CreateInstance(type, nonPublic: true)
					: (() => FormatterServices.GetUninitializedObject(type));
			}
			return new CrystalJsonTypeDefinition(type, attribute?.BaseType, attribute?.ClassId, GetStaticBinder(type), ctor, GetMembersFromReflection(type), GetStaticVisitor(type));
		}

		/// <summary>Visitor that calls the static JsonSerialize(T, CrystalJsonWriter) method of the type, if it has one</summary>
		private static CrystalJsonTypeVisitor GetStaticVisitor(Type type)
		{
			var method = type.GetMethod("JsonSerialize", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { type, typeof(CrystalJsonWriter) }, null);
			if (method == null) return null;
			return (value, _, __, writer) =>
			{
				try
				{
					method.Invoke(null, new[] { value, writer });
				}
				catch (TargetInvocationException e)
				{
					throw e.InnerException ?? e;
				}
			};
		}

		/// <summary>Binder that calls the static JsonDeserialize(JsonValue, ICrystalJsonTypeResolver) method of the type (the one whose first parameter takes the value), if it has one</summary>
		private static CrystalJsonTypeBinder GetStaticBinder(Type type)
		{
			var methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m =>
				m.Name == "JsonDeserialize" && type.IsAssignableFrom(m.ReturnType) && m.GetParameters().Length == 2
				&& typeof(JsonValue).IsAssignableFrom(m.GetParameters()[0].ParameterType) && m.GetParameters()[1].ParameterType == typeof(ICrystalJsonTypeResolver)).ToArray();
			if (methods.Length == 0) return null;
			return (value, _, resolver) =>
			{
				var method = methods.FirstOrDefault(m => m.GetParameters()[0].ParameterType.IsInstanceOfType(value))
					?? throw new JsonBindingException($"Expected JSON {methods[0].GetParameters()[0].ParameterType.Name} but got {value.Type} while deserializing {type.Name}");
				try
				{
					return method.Invoke(null, new object[] { value, resolver });
				}
				catch (TargetInvocationException e)
				{
					throw e.InnerException ?? e;
				}
			};
		}

		/// <summary>Type whose class id is <paramref name="classId"/>: a [JsonType] class id, or a type's full name</summary>
		protected virtual Type GetTypeByClassId(string classId)
		{
			var known = m_definitions.Values.FirstOrDefault(d => d.ClassId == classId);
			if (known != null) return known.Type;
			var type = Type.GetType(classId);
			if (type != null) return type;
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				type = assembly.GetType(classId);
				if (type != null) return type;
			}
			Type[] types;
			try
			{
				types = typeof(CrystalJsonTypeResolver).Assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{ // types that need an assembly that is not there are left out
				types = e.Types.Where(t => t != null).ToArray();
			}
			return types.FirstOrDefault(t => t.GetCustomAttribute<JsonTypeAttribute>(false)?.ClassId == classId);
		}

		/// <summary>Public instance fields and readable properties of a type, named by <see cref="JsonPropertyAttribute"/> if they have one</summary>
		protected static CrystalJsonMemberDefinition[] GetMembersFromReflection(Type type)
		{
			var members = new List<CrystalJsonMemberDefinition>();
			foreach (var member in type.GetMembers(BindingFlags.Instance | BindingFlags.Public))
			{
				Type memberType;
				Func<object, object> getter;
				Action<object, object> setter;
				switch (member)
				{
					case FieldInfo field:
						memberType = field.FieldType;
						getter = field.GetValue;
						setter = field.IsInitOnly ? null : field.SetValue;
						break;
					case PropertyInfo property when property.GetGetMethod() != null && property.GetIndexParameters().Length == 0:
						memberType = property.PropertyType;
						getter = property.GetValue;
						setter = property.GetSetMethod(true) != null ? property.SetValue : null;
						break;
					default:
						continue;
				}
				members.Add(new CrystalJsonMemberDefinition
				{
					Name = member.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName ?? member.Name,
					Type = memberType,
					DefaultValue = memberType.IsValueType ? Activator.CreateInstance(memberType) : null,
					ReadOnly = setter == null,
					Getter = getter,
					Setter = setter,
					Visitor = CrystalJsonVisitor.GetVisitorForType(memberType),
					Binder = (value, bindingType, resolver) => value.Bind(bindingType, resolver),
				});
			}
			return members.ToArray();
		}

		#endregion

		#region Binding...

		public object BindJsonValue(Type type, JsonValue value)
		{
			value = value ?? JsonNull.Null;
			if (typeof(JsonValue).IsAssignableFrom(type))
			{
				if (type.IsInstanceOfType(value)) return value;
				if (value.IsNull) return null;
				throw new JsonBindingException($"Expected JSON {type.Name} but got {value.Type}");
			}
			var underlying = Nullable.GetUnderlyingType(type);
			if (value.IsNull) return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
			if (underlying != null) type = underlying;

			try
			{
				switch (value)
				{
					case JsonObject obj when !IsScalar(type): return BindObject(type, obj);
					case JsonArray array when !IsScalar(type): return BindArray(type, array);
				}
				return BindScalar(type, value);
			}
			catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException || e is ArgumentException || e is UnparsableValueException || e is NodaTime.TimeZones.DateTimeZoneNotFoundException)
			{
				throw new JsonBindingException($"Cannot convert JSON {value.Type} into {type.Name}: {e.Message}", e);
			}
		}

		// types that an object or an array cannot be bound to (but a string can, from their text)
		private static bool IsScalar(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(object) || type == typeof(decimal);

		private object BindScalar(Type type, JsonValue value)
		{
			if (type == typeof(object))
			{
				switch (value)
				{
					case JsonString s: return s.Value;
					case JsonBoolean b: return b.Value;
					case JsonNumber n: return n.IsInteger ? (object) n.ToInt64() : n.ToDouble();
					default: return value;
				}
			}
			var definition = ResolveJsonType(type);
			if (definition.CustomBinder != null) return definition.CustomBinder(value, type, this);
			if (typeof(IJsonBindable).IsAssignableFrom(type)) return Unpack(definition, value);

			var text = value.Type == JsonType.String || value.Type == JsonType.DateTime ? value.ToStringOrDefault() : null;
			if (type == typeof(string)) return text ?? value.ToJson();
			if (type.IsEnum) return text != null ? Enum.Parse(type, text, ignoreCase: true) : Enum.ToObject(type, value.ToInt64());
			if (text != null)
			{
				if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
				if (type == typeof(Guid)) return Guid.Parse(text);
				if (type == typeof(IPAddress)) return IPAddress.Parse(text);
				if (type == typeof(byte[])) return Convert.FromBase64String(text);
				if (type == typeof(Instant)) return InstantPattern.ExtendedIso.Parse(text).GetValueOrThrow();
				if (type == typeof(OffsetDateTime)) return OffsetDateTimePattern.ExtendedIso.Parse(text).GetValueOrThrow();
				if (type == typeof(Duration)) return DurationPattern.Roundtrip.Parse(text).GetValueOrThrow();
				if (type == typeof(DateTimeZone)) return DateTimeZoneProviders.Tzdb[text];
				if (type == typeof(bool)) return bool.Parse(text);
				if (type == typeof(char)) return text.Length == 1 ? text[0] : throw new FormatException("Expected a string of one character");
				if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
			}
			// numbers (and booleans, as 1 or 0) are left; anything else cannot be converted
			var number = value as JsonNumber ?? (value is JsonBoolean flag ? (flag.Value ? JsonNumber.One : JsonNumber.Zero) : null);
			if (number != null)
			{
				switch (Type.GetTypeCode(type))
				{
					case TypeCode.Boolean: return number.ToBoolean();
					case TypeCode.Double: return number.ToDouble();
					case TypeCode.Single: return (float) number.ToDouble();
					case TypeCode.Decimal: return number.ToDecimal();
					case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
					case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64:
						return Convert.ChangeType(number.ToInt64(), type, CultureInfo.InvariantCulture);
					case TypeCode.UInt64: return Convert.ToUInt64(number.ToDecimal());
				}
				if (type == typeof(TimeSpan)) return TimeSpan.FromSeconds(number.ToDouble());
			}
			throw new JsonBindingException($"Cannot convert JSON {value.Type} into {type.Name}");
		}

		private object Unpack(CrystalJsonTypeDefinition definition, JsonValue value)
		{
			var instance = definition.Generator?.Invoke() ?? throw new JsonBindingException($"Cannot create an instance of {definition.Type.Name}");
			((IJsonBindable) instance).JsonUnpack(value, this);
			return instance;
		}

		private object BindObject(Type type, JsonObject obj)
		{
			var classId = obj[ClassIdField].ToStringOrDefault();
			if (classId != null)
			{
				var actual = ResolveClassId(classId) ?? throw new JsonBindingException($"Unknown class id '{classId}'");
				if (!type.IsAssignableFrom(actual)) throw new JsonBindingException($"Class id '{classId}' is not a {type.Name}");
				type = actual;
			}

			if (type.IsGenericType && !type.IsArray)
			{
				var dictionary = type.GetInterfaces().Concat(new[] { type }).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
				if (dictionary != null || type.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>))
				{
					var args = type.GetGenericArguments();
					var target = type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(args) : type;
					var result = (IDictionary) Activator.CreateInstance(target);
					foreach (var kv in obj) result[BindJsonValue(args[0], JsonString.Return(kv.Key))] = BindJsonValue(args[1], kv.Value);
					return result;
				}
			}

			var definition = ResolveJsonType(type);
			if (definition.CustomBinder != null) return definition.CustomBinder(obj, type, this);
			if (typeof(IJsonBindable).IsAssignableFrom(type)) return Unpack(definition, obj);
			var instance = definition.Generator?.Invoke() ?? throw new JsonBindingException($"Cannot create an instance of {type.Name}: the JSON object has no class id");
			if (instance is IJsonSerializable serializable)
			{
				serializable.JsonDeserialize(obj, type, this);
				return instance;
			}
			foreach (var member in definition.Members)
			{
				if (member.ReadOnly || !obj.TryGetValue(member.Name, out var field)) continue;
				member.Setter(instance, member.Binder(field, member.Type, this));
			}
			return instance;
		}

		private object BindArray(Type type, JsonArray array)
		{
			var definition = ResolveJsonType(type);
			if (definition.CustomBinder != null) return definition.CustomBinder(array, type, this);
			if (typeof(IJsonBindable).IsAssignableFrom(type)) return Unpack(definition, array);

			Type itemType;
			if (type.IsArray) itemType = type.GetElementType();
			else itemType = type.GetInterfaces().Concat(new[] { type }).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0]
				?? throw new JsonBindingException($"Cannot convert JSON Array into {type.Name}");

			var items = Array.CreateInstance(itemType, array.Count);
			for (int i = 0; i < items.Length; i++) items.SetValue(BindJsonValue(itemType, array[i]), i);
			if (type.IsAssignableFrom(items.GetType())) return items;

			var list = type.IsInterface ? typeof(List<>).MakeGenericType(itemType) : type;
			if (list.IsGenericType && list.GetGenericTypeDefinition() == typeof(HashSet<>)) return Activator.CreateInstance(list, items);
			var result = (IList) Activator.CreateInstance(list);
			foreach (var item in items) result.Add(item);
			return result;
		}

		#endregion

	}
}
