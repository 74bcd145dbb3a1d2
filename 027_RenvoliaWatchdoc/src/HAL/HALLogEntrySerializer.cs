/*
 * Converts HALLogEntry objects, single or as arrays, to XML text and back, and also reads arrays
 * from BinaryFormatter bytes. The XmlSerializer for one entry and the one for an array are each
 * created lazily on first use. Each is then shared between the serialize and deserialize methods
 * for that shape. XML reading goes through an XmlTextReader with no resolver. The binary path
 * restricts the types it will bind through LogEntryBinder.
 */
using Renvolia.Diagnostics.Contracts;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Renvolia.Watchdoc.HAL
{

	public static class HALLogEntrySerializer
	{
		/// <summary>
		/// These fields are filled by a plain null check with no lock, on whichever call first
		/// needs them.
		/// </summary>
		private static XmlSerializer s_one;
		private static XmlSerializer s_several;

		public static string Serialize(HALLogEntry entry)
		{
			var sb = new StringBuilder();
			if (s_one == null) s_one = new XmlSerializer(typeof(HALLogEntry));
			using (var sw = new StringWriter(sb))
			{
				s_one.Serialize(sw, entry);
				return sb.ToString();
			}
		}

		public static string SerializeArray(HALLogEntry[] entry)
		{
			Contract.NotNull(entry, "entry");
			var sb = new StringBuilder();
			if (s_several == null) s_several = new XmlSerializer(typeof(HALLogEntry[]));
			using (var sw = new StringWriter(sb))
			{
				s_several.Serialize(sw, entry);
				return sb.ToString();
			}
		}

		public static HALLogEntry Deserialize(string xml)
		{
			Contract.NotNull(xml, "xml");
			if (s_one == null) s_one = new XmlSerializer(typeof(HALLogEntry));
			// With XmlResolver set to null, the reader does not fetch external DTDs or entities
			// referenced by the input text.
			using (var sr = new StringReader(xml))
			using (var xr = new XmlTextReader(sr) { XmlResolver = null })
			{
				return s_one.Deserialize(xr) as HALLogEntry;
			}
		}

		public static HALLogEntry[] DeserializeArray(string xml)
		{
			Contract.NotNull(xml, "xml");
			if (s_several == null) s_several = new XmlSerializer(typeof(HALLogEntry[]));
			using (var sr = new StringReader(xml))
			using (var xr = new XmlTextReader(sr) { XmlResolver = null })
			{
				return s_several.Deserialize(xr) as HALLogEntry[];
			}
		}

		/// <summary>Deserialize a sequence of log entries from a binary array containing a list of strings terminated by the current line return (\n in fact!)</summary>
		[Obsolete("This method is not supported anymore")]
		public static HALLogEntry[] DeserializeFromByteArray(byte[] bytes)
		{
			// The binder is set before Deserialize, so every type named in the stream passes
			// through LogEntryBinder. A type outside the allowed set aborts the read with
			// SerializationException.
			using (var stream = new MemoryStream(bytes))
			{
				var f = new BinaryFormatter();
				f.Binder = new LogEntryBinder();
				stream.Position = 0;
				return f.Deserialize(stream) as HALLogEntry[];
			}
		}

		/// <summary>Only lets log entries and their simple member types through the binary formatter</summary>
		private sealed class LogEntryBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// The false argument makes GetType return null for an unresolvable name, which
				// then falls through to the same SerializationException as a disallowed type.
				var type = Type.GetType(typeName + ", " + assemblyName, false);
				if (type != null && IsAllowed(type)) return type;
				throw new SerializationException("Type not allowed: " + typeName);
			}

			private static bool IsAllowed(Type type)
			{
				// Only single-dimension arrays pass, and only when their element type does.
				// HALLogEntry[] is accepted, while int[,] is refused by its rank.
				if (type.IsArray) return type.GetArrayRank() == 1 && IsAllowed(type.GetElementType());
				// A nullable type is judged by its underlying type, so int? passes as int and
				// DateTime? as DateTime.
				var underlying = Nullable.GetUnderlyingType(type);
				if (underlying != null) type = underlying;
				return type == typeof(HALLogEntry)
					|| type.IsPrimitive
					|| type.IsEnum
					|| type == typeof(string)
					|| type == typeof(DateTime)
					|| type == typeof(decimal);
			}
		}

	}

}
