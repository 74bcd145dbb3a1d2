using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Renvolia.Serialization.Json
{
	/// <summary>Writes JSON text to a <see cref="TextWriter"/>, with the layout of its settings. Separators between items and fields are written by the writer itself</summary>
	public sealed class CrystalJsonWriter
	{
		/// <summary>Token returned by BeginObject and BeginArray, and given back to the matching End</summary>
		public readonly struct State
		{
			internal State(int depth)
			{
				this.Depth = depth;
			}

			internal readonly int Depth;
		}

		private readonly TextWriter m_output;
		// number of items written at each open level; the level is an object if its flag is true
		private readonly Stack<(int Count, bool IsObject)> m_levels = new Stack<(int, bool)>();
		private bool m_separatorDone;

		public CrystalJsonWriter(TextWriter output, CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			m_output = output ?? throw new ArgumentNullException(nameof(output));
			this.Settings = settings ?? CrystalJsonSettings.Json;
			this.Resolver = resolver ?? CrystalJson.DefaultResolver;
		}

		public CrystalJsonWriter(StringBuilder buffer, CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
			: this(new StringWriter(buffer, CultureInfo.InvariantCulture), settings, resolver)
		{ }

		public CrystalJsonSettings Settings { get; }

		public ICrystalJsonTypeResolver Resolver { get; }

		#region Layout...

		private void NewLine(int depth)
		{
			m_output.Write(this.Settings.Indented ? m_output.NewLine : this.Settings.Compact ? "" : " ");
			if (this.Settings.Indented) m_output.Write(new string('\t', depth));
		}

		/// <summary>Writes the separator before the next item of an array (nothing before the first one)</summary>
		public void WriteHeadSeparator()
		{
			if (m_levels.Count == 0 || m_separatorDone) return;
			var level = m_levels.Pop();
			if (level.Count > 0) m_output.Write(',');
			NewLine(m_levels.Count + 1);
			m_levels.Push((level.Count + 1, level.IsObject));
			m_separatorDone = true;
		}

		/// <summary>Writes the separator before the next item of an array</summary>
		public void WriteTailSeparator() => WriteHeadSeparator();

		/// <summary>Writes the separator before the next item of an array</summary>
		public void WriteFieldSeparator() => WriteHeadSeparator();

		internal void WriteItemSeparator() => WriteHeadSeparator();

		// called before each value: in an array, writes the separator if the caller did not
		private void BeforeValue()
		{
			if (m_levels.Count > 0 && !m_levels.Peek().IsObject) WriteHeadSeparator();
			m_separatorDone = false;
		}

		private State Begin(char token, bool isObject)
		{
			BeforeValue();
			m_output.Write(token);
			m_levels.Push((0, isObject));
			return new State(m_levels.Count);
		}

		private void End(char token)
		{
			var level = m_levels.Pop();
			if (level.Count > 0) NewLine(m_levels.Count);
			m_output.Write(token);
			m_separatorDone = false;
		}

		public State BeginObject() => Begin('{', true);

		public void EndObject(State state = default(State)) => End('}');

		public State BeginArray() => Begin('[', false);

		public void EndArray(State state = default(State)) => End(']');

		public void WriteEmptyObject()
		{
			BeforeValue();
			m_output.Write("{}");
		}

		/// <summary>Writes the name of the next field of the current object</summary>
		public void WriteName(string name)
		{
			WriteHeadSeparator();
			if (this.Settings.CamelCasedNames && name.Length > 0 && char.IsUpper(name[0])) name = char.ToLowerInvariant(name[0]) + name.Substring(1);
			if (this.Settings.JavaScript && IsIdentifier(name)) m_output.Write(name);
			else WriteString(name);
			m_output.Write(this.Settings.Compact ? ":" : ": ");
			m_separatorDone = true;
		}

		private static bool IsIdentifier(string name)
		{
			if (name.Length == 0 || char.IsDigit(name[0])) return false;
			foreach (var c in name)
			{
				if (!char.IsLetterOrDigit(c) && c != '_' && c != '$') return false;
			}
			return true;
		}

		/// <summary>Writes a comment, that the parser skips</summary>
		public void WriteComment(string comment) => m_output.Write("/* " + comment.Replace("*/", "* /") + " */ ");

		#endregion

		#region Values...

		/// <summary>Writes text as is</summary>
		public void WriteRaw(string json)
		{
			BeforeValue();
			m_output.Write(json);
		}

		public void WriteNull() => WriteRaw("null");

		public void WriteValue(bool value) => WriteRaw(value ? "true" : "false");

		public void WriteValue(int value) => WriteRaw(value.ToString(CultureInfo.InvariantCulture));

		public void WriteValue(long value) => WriteRaw(value.ToString(CultureInfo.InvariantCulture));

		public void WriteValue(double value) => JsonNumber.Return(value).JsonSerialize(this);

		public void WriteValue(string value)
		{
			if (value == null)
			{
				WriteNull();
				return;
			}
			BeforeValue();
			WriteString(value);
		}

		public void WriteValue(DateTime value) => WriteValue(value.ToString("o", CultureInfo.InvariantCulture));

		public void WriteValue(Guid value) => WriteValue(value.ToString());

		/// <summary>Writes any value, through the rules of the resolver</summary>
		public void WriteValue(object value) => CrystalJsonVisitor.VisitValue(value, typeof(object), this);

		/// <summary>Writes a field of the current object; a null value is left out if the settings hide null members</summary>
		public void WriteField<T>(string name, T value)
		{
			if ((value == null || value is JsonValue json && json.IsNull) && this.Settings.HideNullMembers) return;
			WriteName(name);
			CrystalJsonVisitor.VisitValue(value, typeof(T), this);
		}

		/// <summary>Writes the "_class" field that tells the type of the object when it is read back</summary>
		public void WriteClassId(Type type) => WriteField(CrystalJsonTypeResolver.ClassIdField, this.Resolver.GetClassId(type));

		/// <summary>Writes a dictionary as an array of [key, value] pairs</summary>
		public void WriteArray<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> items)
		{
			var state = BeginArray();
			foreach (var kv in items)
			{
				var pair = BeginArray();
				CrystalJsonVisitor.VisitValue(kv.Key, typeof(TKey), this);
				CrystalJsonVisitor.VisitValue(kv.Value, typeof(TValue), this);
				EndArray(pair);
			}
			EndArray(state);
		}

		private void WriteString(string value)
		{
			char quote = this.Settings.JavaScript ? '\'' : '"';
			m_output.Write(quote);
			foreach (var c in value)
			{
				switch (c)
				{
					case '"': m_output.Write(quote == '"' ? "\\\"" : "\""); break;
					case '\'': m_output.Write(quote == '\'' ? "\\'" : "'"); break;
					case '\\': m_output.Write("\\\\"); break;
					case '\n': m_output.Write("\\n"); break;
					case '\r': m_output.Write("\\r"); break;
					case '\t': m_output.Write("\\t"); break;
					case '\b': m_output.Write("\\b"); break;
					case '\f': m_output.Write("\\f"); break;
					default:
						if (c < ' ' || c == '\u2028' || c == '\u2029') m_output.Write("\\u" + ((int) c).ToString("x4"));
						else m_output.Write(c);
						break;
				}
			}
			m_output.Write(quote);
		}

		#endregion

	}
}
