using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml;
using NodaTime;
using NodaTime.Text;

namespace Renvolia.Serialization.Json
{
	/// <summary>Writes CLR values to a <see cref="CrystalJsonWriter"/>, through the definitions of its resolver</summary>
	public static class CrystalJsonVisitor
	{

		/// <summary>Visitor that writes a member of type <paramref name="type"/></summary>
		public static CrystalJsonTypeVisitor GetVisitorForType(Type type)
		{
			return (value, declaredType, runtimeType, writer) => VisitValue(value, declaredType, writer);
		}

		/// <summary>Writes any value, declared as <paramref name="declaredType"/></summary>
		public static void VisitValue(object value, Type declaredType, CrystalJsonWriter writer)
		{
			switch (value)
			{
				case null: writer.WriteNull(); return;
				case JsonValue json: json.JsonSerialize(writer); return;
				case IJsonSerializable serializable: serializable.JsonSerialize(writer); return;
				case IJsonPackable packable: (packable.JsonPack(writer.Settings, writer.Resolver) ?? JsonNull.Null).JsonSerialize(writer); return;
				case string s: writer.WriteValue(s); return;
				case bool b: writer.WriteValue(b); return;
				case char c: writer.WriteValue(c.ToString()); return;
				case Enum e:
					if (writer.Settings.EnumsAsString) writer.WriteValue(e.ToString());
					else writer.WriteRaw(Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
					return;
				case DateTime d: writer.WriteValue(d); return;
				case DateTimeOffset d: writer.WriteValue(d.ToString("o", CultureInfo.InvariantCulture)); return;
				case TimeSpan t: writer.WriteValue(t.TotalSeconds); return;
				case Guid g: writer.WriteValue(g); return;
				case IPAddress ip: writer.WriteValue(ip.ToString()); return;
				case byte[] bytes: writer.WriteValue(Convert.ToBase64String(bytes)); return;
				case Instant i: writer.WriteValue(InstantPattern.ExtendedIso.Format(i)); return;
				case OffsetDateTime o: writer.WriteValue(OffsetDateTimePattern.ExtendedIso.Format(o)); return;
				case Duration d: writer.WriteValue(DurationPattern.Roundtrip.Format(d)); return;
				case DateTimeZone z: writer.WriteValue(z.Id); return;
				case IDictionary dictionary: VisitDictionary(dictionary, GetItemType(declaredType, typeof(IDictionary<,>), 1), writer); return;
				case IEnumerable enumerable: VisitEnumerable(enumerable, GetItemType(declaredType, typeof(IEnumerable<>), 0), writer); return;
			}
			if (JsonNumber.IsNumber(value)) JsonNumber.Return(value).JsonSerialize(writer);
			else VisitCustomClassOrStruct(value, declaredType, value.GetType(), writer);
		}

		// declared type of the items of a collection (the generic argument at 'index' of 'collectionType'), or null
		private static Type GetItemType(Type declaredType, Type collectionType, int index)
		{
			if (declaredType == null) return null;
			var collection = declaredType.IsGenericType && declaredType.GetGenericTypeDefinition() == collectionType ? declaredType
				: declaredType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == collectionType);
			return collection?.GetGenericArguments()[index];
		}

		private static void VisitDictionary(IDictionary dictionary, Type valueType, CrystalJsonWriter writer)
		{
			var state = writer.BeginObject();
			foreach (DictionaryEntry entry in dictionary)
			{
				if (entry.Value == null && writer.Settings.HideNullMembers) continue;
				writer.WriteName(entry.Key as string ?? Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
				VisitValue(entry.Value, valueType ?? typeof(object), writer);
			}
			writer.EndObject(state);
		}

		/// <summary>Writes the items of a sequence as an array</summary>
		public static void VisitEnumerable(IEnumerable enumerable, Type itemType, CrystalJsonWriter writer)
		{
			if (enumerable == null)
			{
				writer.WriteNull();
				return;
			}
			var state = writer.BeginArray();
			foreach (var item in enumerable) VisitValue(item, itemType ?? typeof(object), writer);
			writer.EndArray(state);
		}

		/// <summary>Writes the members of an object. Its class id is written too when it is not an instance of its declared type itself</summary>
		public static void VisitCustomClassOrStruct(object value, Type declaredType, Type runtimeType, CrystalJsonWriter writer)
		{
			if (value == null)
			{
				writer.WriteNull();
				return;
			}
			runtimeType = runtimeType ?? value.GetType();
			var definition = writer.Resolver.ResolveJsonType(runtimeType);
			if (definition.CustomVisitor != null)
			{
				definition.CustomVisitor(value, declaredType, runtimeType, writer);
				return;
			}
			var state = writer.BeginObject();
			if (declaredType != null && declaredType != runtimeType && declaredType != typeof(object) && !runtimeType.IsValueType)
			{
				writer.WriteField(CrystalJsonTypeResolver.ClassIdField, definition.ClassId);
			}
			foreach (var member in definition.Members)
			{
				var item = member.Getter(value);
				if (item == null || item is JsonValue json && json.IsNull ? writer.Settings.HideNullMembers : writer.Settings.HideDefaultValues && item.Equals(member.DefaultValue)) continue;
				writer.WriteName(member.Name);
				(member.Visitor ?? GetVisitorForType(member.Type))(item, member.Type, item?.GetType(), writer);
			}
			writer.EndObject(state);
		}

		/// <summary>Adds the entries of a dictionary to an object, each key split on <paramref name="separator"/> into nested objects ("a.b" gives {"a": {"b": ...}})</summary>
		public static void ConvertDictionaryToJson(JsonObject target, IDictionary<string, string> items, char separator)
		{
			foreach (var kv in items)
			{
				var path = kv.Key.Split(separator);
				var current = target;
				for (int i = 0; i < path.Length - 1; i++)
				{
					if (!(current[path[i]] is JsonObject child))
					{
						child = new JsonObject();
						current[path[i]] = child;
					}
					current = child;
				}
				current[path[path.Length - 1]] = JsonString.Return(kv.Value);
			}
		}

		/// <summary>Converts an XML node: attributes become "@name" fields, child elements become fields (an array when a name repeats), and text alone becomes a string ("#text" beside attributes)</summary>
		/// <param name="includeRoot">If true, the result is an object whose only field is the node itself</param>
		public static JsonValue ConvertXmlNodeToJson(XmlNode node, bool includeRoot)
		{
			var obj = new JsonObject();
			if (node.Attributes != null)
			{
				foreach (XmlAttribute attribute in node.Attributes) obj["@" + attribute.Name] = attribute.Value;
			}
			foreach (var group in node.ChildNodes.OfType<XmlElement>().GroupBy(e => e.Name))
			{
				var items = group.Select(e => ConvertXmlNodeToJson(e, false)).ToList();
				obj[group.Key] = items.Count == 1 ? items[0] : new JsonArray(items);
			}
			JsonValue result = obj;
			var text = string.Concat(node.ChildNodes.OfType<XmlCharacterData>().Where(t => !(t is XmlComment)).Select(t => t.Value));
			if (text.Trim().Length > 0)
			{
				if (obj.Count == 0) result = text;
				else obj["#text"] = text;
			}
			return includeRoot ? JsonObject.Create(node.Name, result) : result;
		}

	}
}
