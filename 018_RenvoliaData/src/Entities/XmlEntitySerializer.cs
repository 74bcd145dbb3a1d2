#nullable enable

namespace Renvolia.Data.Entities
{
	using System;
	using System.Globalization;
	using System.Xml;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Tools.Crystal;

	/// <summary>Helper type that can serialize and/or deserialize an Entity to an XML blob</summary>
	public static class XmlEntitySerializer
	{

		/// <summary>
		/// One writer instance is shared by every Serialize overload. SerializeTo takes any writer
		/// for callers that need their own.
		/// </summary>
		private static readonly CrystalXmlWriter s_writer = new CrystalXmlWriter();

		/// <summary>Serialize an entity into a XML string</summary>
		/// <param name="entity">Entity to serialize</param>
		/// <returns>String containing the XML</returns>
		public static string Serialize(IEntityInfo? entity)
		{
			// A null entity gives a null string even though the declared return type is
			// non-nullable.
			if (entity == null) return null!;

			// This is only the starting capacity; the builder grows as needed.
			var output = new System.Text.StringBuilder(128);
			SerializeTo(entity, s_writer, output);
			return output.ToString();
		}

		/// <summary>Serialize an entire list of entity into a XML string</summary>
		/// <param name="entities">List of entities to serialize</param>
		/// <param name="options">Optional formatting options</param>
		/// <returns>String containing the XML</returns>
		public static string Serialize(System.Collections.Generic.IEnumerable<IEntityInfo> entities, XmlEntitySerializationOptions options = XmlEntitySerializationOptions.Default)
		{
			Contract.NotNull(entities);

			var output = new System.Text.StringBuilder(1024);
			foreach (var entity in entities)
			{
				// Each entity becomes one self-closing element. Identation puts a tab before it,
				// and NewLine ends it with Environment.NewLine.
				if ((options & XmlEntitySerializationOptions.Identation) != 0)
				{
					output.Append('\t');
				}
				// A null item writes nothing here, but the tab and newline around it are still
				// appended.
				SerializeTo(entity, s_writer, output);
				if ((options & XmlEntitySerializationOptions.NewLine) != 0)
				{
					output.AppendLine();
				}
			}
			return output.ToString();
		}

		/// <summary>Serialize an entity into a <see cref="string"/>.</summary>
		/// <param name="entity">Entity to serialize</param>
		/// <param name="writer">CrystalXmlWriter to use</param>
		/// <param name="sb">StringBuilder to use</param>
		public static void SerializeTo(IEntityInfo? entity, CrystalXmlWriter writer, System.Text.StringBuilder sb)
		{
			// Writes one empty element named after the entity, with one attribute per field in
			// field-index order, e.g. <Name Id="3" Title="x" />.
			if (entity == null) return;

			// name
			writer.Write(sb, "<" + entity.GetEntityName(), 0);

			// attributes
			int fieldsCount = entity.GetFieldsCount();
			for (int i = 0; i < fieldsCount; i++)
			{
				string? value = entity.GetFieldAsString(i);
				// A null field is left out rather than written as an empty attribute. On reading,
				// a missing attribute leaves the field untouched, while an empty one is still
				// passed to SetFieldFromString.
				if (value != null)
				{
					writer.WriteAttribute(sb, entity.GetFieldName(i), value);
				}
			}

			writer.Write(sb, " />", 0);
		}

		/// <summary>Deserializes an entity from a string in XML format</summary>
		/// <typeparam name="TEntityInfo">Type of the <see cref="IEntityInfo"/> that will be deserialized</typeparam>
		/// <param name="xml">String in XML format</param>
		/// <returns>Deserialized entity</returns>
		public static TEntityInfo Deserialize<TEntityInfo>(string xml) where TEntityInfo : IEntityInfo, new()
		{
			var doc = new XmlDocument();
			// With no resolver, LoadXml does not fetch external DTDs or entities that the text
			// refers to.
			doc.XmlResolver = null;
			// Throws XmlException on malformed or empty input, so no partial entity is returned.
			doc.LoadXml(xml);
			var element = doc.DocumentElement;

			// Fields with no matching attribute keep whatever the parameterless constructor set.
			var entity = new TEntityInfo();
			// The root element name is never compared with the entity name; only its attributes
			// are read.
			DeserializeTo(element, entity);

			return entity;
		}

		/// <summary>Deserialize the MetaData of an Entity</summary>
		/// <param name="element">Node of the XML document to deserialize</param>
		/// <param name="entity">Instance of the IEntityInfo object that will be updated</param>
		public static void DeserializeTo(XmlElement element, IEntityInfo entity)
		{
			// Driven by the entity's field list, not by the attributes. Unknown attributes are
			// ignored, and lookup uses the exact, case-sensitive field name.
			var fieldsCount = entity.GetFieldsCount();
			for (int i = 0; i < fieldsCount; i++)
			{
				string? name = entity.GetFieldName(i);
				var attribute = element.GetAttributeNode(name);
				if (attribute != null)
				{ // found the node
					entity.SetFieldFromString(i, attribute.Value);
				}
			}
		}

		#region ToString(...)

		/// <summary>Convert an optional DateTime into a string that can be converted with XmlEntitySerializer.ToDateTime</summary>
		public static string? ToString(DateTime value)
		{
			// MinValue and MaxValue both mean "no date" and give null. ToDateTime turns an absent
			// value into MinValue, so MaxValue does not survive a round trip.
			if (value == DateTime.MinValue || value == DateTime.MaxValue) return null;

			// Unspecified mode writes the clock value without a time zone offset, so Kind is not
			// carried.
			return XmlConvert.ToString(value, XmlDateTimeSerializationMode.Unspecified);
		}

		/// <summary>Convert an optional DateTime into a string that can be converted with XmlEntitySerializer.ToDateTimeNullable</summary>
		public static string? ToString(DateTime? value)
		{
			if (!value.HasValue || value == DateTime.MinValue || value == DateTime.MaxValue) return null;

			return XmlConvert.ToString(value.Value, XmlDateTimeSerializationMode.Unspecified);
		}

		/// <summary>Convert a TimeSpan into a string that can be converted with XmlEntitySerializer.ToTimeSpan</summary>
		public static string? ToString(TimeSpan value)
		{
			// Same convention as dates: MinValue and MaxValue mean "no value". Stored as total
			// seconds in invariant culture, e.g. 90 minutes gives "5400" and 1.5 seconds gives
			// "1.5".
			if (value == TimeSpan.MinValue || value == TimeSpan.MaxValue) return null;

			return value.TotalSeconds.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Convert an optional TimeSpan into a string that can be converted with XmlEntitySerializer.ToTimeSpanNullable</summary>
		public static string? ToString(TimeSpan? value)
		{
			if (!value.HasValue || value == TimeSpan.MinValue || value == TimeSpan.MaxValue) return null;

			return value.Value.TotalSeconds.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Convert a Guid into a string that can be converted with XmlEntitySerializer.ToGuid</summary>
		public static string? ToString(Guid value)
		{
			// Guid.Empty is written as absent, and ToGuid maps absent back to Guid.Empty, so it
			// round-trips. Uses the default hyphenated 8-4-4-4-12 hex form.
			return value == Guid.Empty ? null : value.ToString();
		}

		/// <summary>Convert an optional Guid into a string that can be converted with XmlEntitySerializer.ToGuidNullable</summary>
		public static string? ToString(Guid? value)
		{
			return value == null || value == Guid.Empty ? null : value.Value.ToString();
		}

		/// <summary>Convert a 32-bit signed integer to its string representation</summary>
		public static string ToString(int value)
		{
			return StringConverters.ToString(value);
		}

		/// <summary>Convert an optional 32-bit signed integer to its string representation</summary>
		public static string ToString(int? value)
		{
			// Returns null for a missing value even though the declared return type is
			// non-nullable.
			return value == null ? null! : StringConverters.ToString(value.Value);
		}

		/// <summary>Convert a 64-bit signed integer to its string representation</summary>
		public static string ToString(long value)
		{
			return StringConverters.ToString(value);
		}

		/// <summary>Convert an optional 64-bit signed integer to its string representation</summary>
		public static string? ToString(long? value)
		{
			return value == null ? null : StringConverters.ToString(value.Value);
		}

		/// <summary>Convert a boolean into its lowercase string representation</summary>
		/// <example>true => "true", false => "false"</example>
		public static string ToString(bool value)
		{
			// Uses fixed lowercase literals, since bool.ToString() would give "True" and "False".
			return value ? "true" : "false";
		}

		/// <summary>Convert an optional boolean into its lowercase string representation</summary>
		/// <example>true => "true", false => "false", null => null</example>
		public static string? ToString(bool? value)
		{
			return value == null ? null : (value.Value ? "true" : "false");
		}

		/// <summary>Convert a 32-bit floating point number to its string representation</summary>
		public static string ToString(float value)
		{
			// Invariant culture keeps '.' as the decimal separator whatever the thread culture is.
			return value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Convert an optional 32-bit floating point number to its string representation</summary>
		public static string? ToString(float? value)
		{
			return value == null ? null : value.Value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Convert a 64-bit floating point number to its string representation</summary>
		public static string ToString(double value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Convert an optional 64-bit floating point number to its string representation</summary>
		public static string? ToString(double? value)
		{
			return value == null ? null : value.Value.ToString(CultureInfo.InvariantCulture);
		}

		#endregion

		#region ToXXX(string)...

		/// <summary>Convert a string encoded in the XML date format into a DateTime</summary>
		public static DateTime ToDateTime(string value)
		{
			// Null or empty gives MinValue, the same sentinel that ToString(DateTime) maps to
			// null.
			return string.IsNullOrEmpty(value) ? DateTime.MinValue : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Unspecified);
		}

		/// <summary>Convert a string encoded in the XML date format into an optional DateTime</summary>
		public static DateTime? ToDateTimeNullable(string value)
		{
			return string.IsNullOrEmpty(value) ? null : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Unspecified);
		}

		/// <summary>Convert a string into a Guid (same as new Guid(string))</summary>
		/// <returns>If the string is null or empty, return an empty Guid, otherwite return a new Guid whose value is the contents of the string.</returns>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static Guid ToGuid(string value)
		{
			// new Guid(string) throws FormatException on text that is not a Guid.
			return string.IsNullOrEmpty(value) ? Guid.Empty : new Guid(value);
		}

		/// <summary>Convert a string into an optional Guid</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static Guid? ToGuidNullable(string value)
		{
			return string.IsNullOrEmpty(value) ? null : new Guid(value);
		}

		/// <summary>Convert a string into a 32-bit signed integer</summary>
		/// <returns>If the string is null or empty, returns 0, otherwise return conversion of the string into a 32-bit signed integer.</returns>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static int ToInt(string value)
		{
			return StringConverters.ToInt32(value, 0);
		}

		/// <summary>Convert a string into an optional 32-bit signed integer</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static int? ToIntNullable(string value)
		{
			// The empty check happens here, so ToInt's own handling of empty text only matters on
			// the non-nullable path.
			return string.IsNullOrEmpty(value) ? null : XmlEntitySerializer.ToInt(value);
		}

		/// <summary>Convert a string into a 64-bit signed integer</summary>
		/// <returns>If the string is null or empty, returns 0, otherwise return conversion of the string into a 64-bit signed integer.</returns>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static long ToLong(string value)
		{
			return StringConverters.ToInt64(value);
		}

		/// <summary>Convert a string into an optional 64-bit signed integer</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static long? ToLongNullable(string value)
		{
			return string.IsNullOrEmpty(value) ? null : XmlEntitySerializer.ToLong(value);
		}

		/// <summary>Convert a string into a boolean</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static bool ToBool(string value)
		{
			return StringConverters.ToBoolean(value);
		}

		/// <summary>Convert a string into an optional boolean</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static bool? ToBoolNullable(string value)
		{
			return string.IsNullOrEmpty(value) ? null : XmlEntitySerializer.ToBool(value);
		}

		/// <summary>Convert a string into a 32-bit floating point number</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static float ToFloat(string value)
		{
			return StringConverters.ToSingle(value);
		}

		/// <summary>Convert a string into an optional 32-bit floating point number</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static float? ToFloatNullable(string value)
		{
			return string.IsNullOrEmpty(value) ? null : StringConverters.ToSingle(value);
		}

		/// <summary>Convert a string into a 64-bit floating point number</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static double ToDouble(string value)
		{
			return StringConverters.ToDouble(value);
		}

		/// <summary>Convert a string into an optional 64-bit floating point number</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static double? ToDoubleNullable(string value)
		{
			return string.IsNullOrEmpty(value) ? null : StringConverters.ToDouble(value);
		}

		/// <summary>Convert a string into a TimeSpan</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static TimeSpan ToTimeSpan(string value)
		{
			// The text is read as seconds, the inverse of ToString(TimeSpan).
			return TimeSpan.FromSeconds(StringConverters.ToDouble(value));
		}

		/// <summary>Convert a string into an optional TimeSpan</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static TimeSpan? ToTimeSpanNullable(string value)
		{
			return string.IsNullOrEmpty(value) ? null : TimeSpan.FromSeconds(StringConverters.ToDouble(value));
		}

		#endregion

	}
}
