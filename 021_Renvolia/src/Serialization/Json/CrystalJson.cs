using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text;
using Renvolia.Monads;
using Renvolia.Monads.Wrappers;

namespace Renvolia.Serialization.Json
{
	/// <summary>Entry points to write CLR values as JSON text and to read JSON text into <see cref="JsonValue"/>s or CLR values</summary>
	public static class CrystalJson
	{
		/// <summary>Resolver used when a caller gives none</summary>
		public static readonly CrystalJsonTypeResolver DefaultResolver = new CrystalJsonTypeResolver();

		#region Serialization...

		/// <summary>Writes a value as JSON text</summary>
		public static string Serialize<T>(T value, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null)
		{
			return Serialize(value, typeof(T), settings, resolver);
		}

		/// <summary>Writes a value, declared as <paramref name="declaredType"/>, as JSON text</summary>
		public static string Serialize(object value, Type declaredType, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null)
		{
			var sw = new StringWriter(CultureInfo.InvariantCulture);
			SerializeTo(sw, value, declaredType, settings, resolver);
			return sw.ToString();
		}

		/// <summary>Writes a value as JSON text to a text writer</summary>
		public static void SerializeTo<T>(TextWriter output, T value, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null)
		{
			SerializeTo(output, value, typeof(T), settings, resolver);
		}

		private static void SerializeTo(TextWriter output, object value, Type declaredType, CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			CrystalJsonVisitor.VisitValue(value, declaredType, new CrystalJsonWriter(output, settings, resolver));
		}

		/// <summary>Writes a value as UTF-8 JSON text to a stream, which is left open</summary>
		public static void SerializeTo<T>(Stream output, T value, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null)
		{
			using (var sw = new StreamWriter(output, new UTF8Encoding(false), 4096, leaveOpen: true))
			{
				SerializeTo(sw, value, typeof(T), settings, resolver);
			}
		}

		/// <summary>Writes a value as UTF-8 JSON text to a file, replacing it</summary>
		public static void SaveTo<T>(string path, T value, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null)
		{
			using (var file = File.Create(path))
			{
				SerializeTo(file, value, settings, resolver);
			}
		}

		/// <summary>Writes a value as UTF-8 JSON text to a file, through optional stream filters (compression, ...)</summary>
		/// <param name="options">With <see cref="SaveOptions.TempFile"/>, the text is written to a temporary file that then replaces the file, so that a crash leaves the previous file whole</param>
		public static void SaveTo<T>(string path, T value, CrystalJsonSettings settings, IWrapper<Stream, Stream> filters, SaveOptions options = SaveOptions.None)
		{
			var target = (options & SaveOptions.TempFile) != 0 ? path + ".tmp" : path;
			using (var file = File.Create(target))
			using (var output = filters != null ? Wrapper.Use(filters, file) : file)
			{
				SerializeTo(output, value, settings);
			}
			if (target == path) return;
			if (File.Exists(path)) File.Replace(target, path, null); else File.Move(target, path);
		}

		/// <summary>How <see cref="SaveTo{T}(string,T,CrystalJsonSettings,IWrapper{Stream,Stream},SaveOptions)"/> writes its file</summary>
		[Flags]
		public enum SaveOptions
		{
			None = 0,
			/// <summary>Write to a temporary file, then replace the file with it</summary>
			TempFile = 1,
		}

		/// <summary>How a file is read</summary>
		[Flags]
		public enum LoadOptions
		{
			None = 0,
		}

		/// <summary>Writes a value as UTF-8 JSON text</summary>
		/// <param name="pool">If given, the bytes are in an array rented from it, that the caller gives back</param>
		public static Slice ToBuffer<T>(T value, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null, ArrayPool<byte> pool = null)
		{
			return ToBuffer(value, typeof(T), settings, resolver, pool);
		}

		/// <summary>Writes a value, declared as <paramref name="declaredType"/>, as UTF-8 JSON text</summary>
		/// <param name="pool">If given, the bytes are in an array rented from it, that the caller gives back</param>
		public static Slice ToBuffer(object value, Type declaredType, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null, ArrayPool<byte> pool = null)
		{
			var text = Serialize(value, declaredType, settings, resolver);
			if (pool == null) return Slice.FromStringUtf8(text);
			var buffer = pool.Rent(Encoding.UTF8.GetMaxByteCount(text.Length));
			return Slice.CreateUnsafe(buffer, 0, Encoding.UTF8.GetBytes(text, 0, text.Length, buffer, 0));
		}

		/// <summary>Writes a value as indented JSON, to be read by a human</summary>
		public static string Dump(object value) => Serialize(value, CrystalJsonSettings.JsonIndented);

		#endregion

		#region Parsing...

		/// <summary>Reads JSON text; an empty text gives <see cref="JsonNull.Missing"/></summary>
		/// <exception cref="JsonSyntaxException">If the text is not well-formed JSON</exception>
		public static JsonValue Parse(string jsonText, CrystalJsonSettings settings = null) => CrystalJsonParser.Parse(jsonText, settings);

		/// <summary>Reads UTF-8 JSON text</summary>
		public static JsonValue Parse(byte[] jsonBytes, CrystalJsonSettings settings = null) => Parse(jsonBytes == null ? null : Encoding.UTF8.GetString(jsonBytes), settings);

		/// <summary>Reads UTF-8 JSON text</summary>
		public static JsonValue Parse(Slice jsonBytes, CrystalJsonSettings settings = null) => Parse(jsonBytes.ToStringUtf8(), settings);

		/// <summary>Reads a UTF-8 JSON object; null if the text is empty or null</summary>
		public static JsonObject ParseObject(Slice jsonBytes, CrystalJsonSettings settings = null) => Parse(jsonBytes, settings).AsObject();

		/// <summary>Reads a JSON object; null if the text is empty or null</summary>
		public static JsonObject ParseObject(string jsonText, CrystalJsonSettings settings = null) => Parse(jsonText, settings).AsObject();

		/// <summary>Reads a UTF-8 JSON object; null if the text is empty or null</summary>
		public static JsonObject ParseObject(byte[] jsonBytes, CrystalJsonSettings settings = null) => Parse(jsonBytes, settings).AsObject();

		/// <summary>Reads a JSON array; null if the text is empty or null</summary>
		public static JsonArray ParseArray(string jsonText, CrystalJsonSettings settings = null) => Parse(jsonText, settings).AsArray();

		/// <summary>Reads a UTF-8 JSON array; null if the text is empty or null</summary>
		public static JsonArray ParseArray(byte[] jsonBytes, CrystalJsonSettings settings = null) => Parse(jsonBytes, settings).AsArray();

		/// <summary>Reads a JSON file</summary>
		public static JsonValue ParseFrom(string path, CrystalJsonSettings settings = null) => Parse(File.ReadAllText(path, Encoding.UTF8), settings);

		/// <summary>Reads a JSON object from a file</summary>
		/// <param name="required">If true, an empty file or a null raises a <see cref="JsonBindingException"/></param>
		public static JsonObject ParseObjectFrom(string path, CrystalJsonSettings settings = null, bool required = false) => ParseFrom(path, settings).AsObject(required);

		/// <summary>Reads a JSON object from a file, through optional stream filters (decompression, ...)</summary>
		public static JsonObject ParseObjectFrom(string path, CrystalJsonSettings settings, IWrapper<Stream, Stream> filters, LoadOptions options = LoadOptions.None, bool required = false)
		{
			if (filters == null) return ParseObjectFrom(path, settings, required);
			using (var file = File.OpenRead(path))
			using (var input = Wrapper.Use(filters, file))
			{
				return ParseObjectFrom(input, settings, required);
			}
		}

		/// <summary>Reads a JSON object from a stream, which is left open</summary>
		/// <param name="required">If true, an empty stream or a null raises a <see cref="JsonBindingException"/></param>
		public static JsonObject ParseObjectFrom(Stream input, CrystalJsonSettings settings = null, bool required = false)
		{
			using (var reader = new StreamReader(input, Encoding.UTF8, true, 4096, leaveOpen: true))
			{
				return Parse(reader.ReadToEnd(), settings).AsObject(required);
			}
		}

		/// <summary>Reads JSON text into a dynamic value (see <see cref="JsonValue.ToDynamic"/>)</summary>
		public static object ParseDynamic(string jsonText, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null) => Parse(jsonText, settings).ToDynamic(resolver);

		/// <summary>True if the bytes look like the start of a JSON object or array, or are the null that a JSON result of nothing sends (after blanks and a UTF-8 byte order mark)</summary>
		public static bool MaybeJsonDocument(Slice bytes)
		{
			var span = bytes.Span;
			if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF) span = span.Slice(3);
			int pos = 0;
			while (pos < span.Length && (span[pos] == ' ' || span[pos] == '\t' || span[pos] == '\r' || span[pos] == '\n')) pos++;
			return pos < span.Length && (span[pos] == '{' || span[pos] == '[' || span.Slice(pos).SequenceEqual("null"u8));
		}

		#endregion

		#region Deserialization...

		/// <summary>Reads JSON text into an instance of <typeparamref name="T"/></summary>
		/// <param name="autoBind">If false, the class id of the document is not used to choose the type: it is bound as <typeparamref name="T"/></param>
		public static T Deserialize<T>(string jsonText, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null, bool autoBind = true)
		{
			return Bind<T>(Parse(jsonText, settings), resolver, autoBind);
		}

		/// <summary>Reads UTF-8 JSON bytes into an instance of <typeparamref name="T"/> (null bytes read as a missing document)</summary>
		public static T Deserialize<T>(byte[] jsonBytes, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null, bool autoBind = true)
		{
			return Bind<T>(Parse(jsonBytes, settings), resolver, autoBind);
		}

		/// <summary>Reads a JSON file into an instance of <typeparamref name="T"/></summary>
		/// <param name="autoBind">If false, the class id of the document is not used to choose the type: it is bound as <typeparamref name="T"/></param>
		public static T LoadFrom<T>(string path, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null, bool autoBind = true)
		{
			using (var reader = new StreamReader(path, Encoding.UTF8))
			{
				return LoadFrom<T>(reader, settings, resolver, autoBind);
			}
		}

		/// <summary>Reads JSON text from a reader into an instance of <typeparamref name="T"/></summary>
		/// <param name="autoBind">If false, the class id of the document is not used to choose the type: it is bound as <typeparamref name="T"/></param>
		public static T LoadFrom<T>(TextReader source, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver resolver = null, bool autoBind = true)
		{
			return Bind<T>(Parse(source.ReadToEnd(), settings), resolver, autoBind);
		}

		private static T Bind<T>(JsonValue value, ICrystalJsonTypeResolver resolver, bool autoBind)
		{
			if (!autoBind && value is JsonObject obj) obj.Remove(CrystalJsonTypeResolver.ClassIdField);
			return value.As<T>(resolver);
		}

		#endregion

	}
}
