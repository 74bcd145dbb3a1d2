/*
 * Writes Java properties text either from flat key/value pairs or from XML node trees. Both
 * compile methods build a Context that holds the writer, one reusable StringBuilder and the key
 * and value writer delegates. Each writes the headers as comment lines, then emits every item,
 * putting settings.NewLine before every item except a first one with no header ahead of it. For
 * XML, the names of the nodes from each top node down to a text node are joined with PathSeparator
 * to form the key. GenerateProperties runs either path through a Latin-1 StreamWriter over a
 * MemoryStream and returns the bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.WES.Java
{


	public static class JavaPropertiesFileCompiler
	{

		/// <summary>
		/// Code page 28591 is ISO-8859-1, the encoding Java uses for properties files by default.
		/// </summary>
		public static readonly Encoding EncodingLatin1 = Encoding.GetEncoding(28591);

		public sealed class JavaPropertiesFileCompilerSettings
		{
			public string NewLine { get; set; } = "\r\n";
			public string CommentPrefix { get; set; } = "# ";
			public string PathSeparator { get; set; } = ".";
			public string KeyValueSeparator { get; set; } = "=";
			public string UnicodePrefix { get; set; } = @"\u";
			public string Hex4 { get; set; } = "x4";
			/// <summary>
			/// A backslash before the line break tells a Java properties reader that the value
			/// continues on the next line, and the reader drops the tab that starts that line.
			/// </summary>
			public string ValueLineBreak { get; set; } = "\\\r\n\t";
			/// <summary>Default passes values read by JavaPropertiesParser, which keeps their escapes, back as they are.</summary>
			public bool EscapeBackslash { get; set; } = true;

			/// <summary>
			/// The compile and Generate methods use a fresh instance, not this one, when given
			/// null, so callers must pass Default explicitly to get a space separator, line breaks
			/// without a backslash and undoubled backslashes.
			/// </summary>
			public static readonly JavaPropertiesFileCompilerSettings Default = new JavaPropertiesFileCompilerSettings
			{
				KeyValueSeparator = " ",
				ValueLineBreak = "\r\n\t",
				EscapeBackslash = false
			};
		}

		public static void CompileKeyValueSequence(TextWriter output, IEnumerable<string> headers, IEnumerable<KeyValuePair<string, string>> list, JavaPropertiesFileCompilerSettings settings)
		{
			Contract.NotNull(output, nameof(output));
			Contract.NotNull(list, nameof(list));

			if (settings == null) settings = new JavaPropertiesFileCompilerSettings();

			var context = new Context
			{
				Output = output,
				Buffer = new StringBuilder(80),
				KeyWriter = WriteKey,
				ValueWriter = WriteValueLatin1
			};

			// Each entry already ends in NewLine, so the extra NewLine leaves a blank line between
			// entries. For example, header "a" with pairs (k1,v1) and (k2,v2) gives "# a", blank,
			// "k1=v1", blank, "k2=v2". A skipped empty value still adds its blank line.
			bool needNewLine = VisitHeaders(context, headers, settings);
			foreach (var pair in list)
			{
				if (needNewLine)
				{
					context.Output.Write(settings.NewLine);
				}
				else
				{
					needNewLine = true;
				}
				VisitKeyValuePair(context, pair, settings);
			}
		}

		public static void CompileXmlDocument(TextWriter output, IEnumerable<string> headers, IEnumerable<XmlNode> nodes, JavaPropertiesFileCompilerSettings settings = default(JavaPropertiesFileCompilerSettings))
		{
			Contract.NotNull(output, nameof(output));
			Contract.NotNull(nodes, nameof(nodes));

			if (settings == null) settings = new JavaPropertiesFileCompilerSettings();

			var context = new Context
			{
				Output = output,
				Path = new List<string>(),
				Buffer = new StringBuilder(80),
				KeyWriter = WriteKey,
				ValueWriter = WriteValueLatin1
			};

			bool needNewLine = VisitHeaders(context, headers, settings);
			foreach (var node in nodes)
			{
				if (needNewLine)
				{
					context.Output.Write(settings.NewLine);
				}
				else
				{
					needNewLine = true;
				}
				// Each top node gets a comment line with its name. VisitNode then enters that
				// node, so its name also begins every key, as in
				// <cfg><db><host>x</host></db></cfg> giving "cfg.db.host=x".
				context.Output.Write(settings.CommentPrefix + node.Name + settings.NewLine);
				VisitNode(context, node, settings);
			}
		}

		public static byte[] GenerateProperties(IEnumerable<string> headers, IEnumerable<XmlNode> nodes, JavaPropertiesFileCompilerSettings settings = default(JavaPropertiesFileCompilerSettings))
		{

			using (var ms = new MemoryStream(1024))
			{
				// The writer is disposed before ToArray so that its buffered text is flushed into
				// the stream. ToArray still works on a closed MemoryStream.
				using (var writer = new StreamWriter(ms, EncodingLatin1))
				{
					CompileXmlDocument(writer, headers, nodes, settings ?? new JavaPropertiesFileCompilerSettings());
				}
				return ms.ToArray();
			}
		}

		public static byte[] GenerateProperties(IEnumerable<string> headers, IEnumerable<KeyValuePair<string, string>> input, JavaPropertiesFileCompilerSettings settings = default(JavaPropertiesFileCompilerSettings))
		{
			Contract.NotNull(input, nameof(input));

			using (var ms = new MemoryStream(1024))
			{
				using (var writer = new StreamWriter(ms, EncodingLatin1))
				{
					CompileKeyValueSequence(writer, headers, input, settings ?? new JavaPropertiesFileCompilerSettings());
				}
				return ms.ToArray();
			}
		}

		#region Context...

		/// <summary>
		/// Holds state shared across one compile call. Path is set only for XML input; the
		/// key/value path leaves it null and never calls Enter or Leave.
		/// </summary>
		private class Context
		{
			public TextWriter Output { get; set; }
			public List<string> Path { get; set; }
			public StringBuilder Buffer { get; set; }
			public Func<StringBuilder, string, JavaPropertiesFileCompilerSettings, StringBuilder> KeyWriter{ get; set; }
			public Func<StringBuilder, string, JavaPropertiesFileCompilerSettings, StringBuilder> ValueWriter { get; set; }

			public void Enter(string name)
			{
				this.Path.Add(name);
			}

			public void Leave()
			{
				this.Path.RemoveAt(this.Path.Count - 1);
			}

			public string ComputePath(JavaPropertiesFileCompilerSettings settings)
			{
				return string.Join(settings.PathSeparator, this.Path);
			}

		}
		#endregion

		#region Key/Value pair helpers...

		/// <summary>
		/// Replaces each '/' with the first character of PathSeparator and escapes spaces, so "a/b
		/// c" becomes "a.b\ c".
		/// </summary>
		private static StringBuilder WriteKey(StringBuilder sb, string key, JavaPropertiesFileCompilerSettings settings)
		{
			if (key.IndexOf('/') >= 0)
			{
				char xs = settings.PathSeparator[0];
				var chars = key.ToCharArray();
				for (int i = 0; i < chars.Length; i++)
				{
					if (chars[i] == '/') chars[i] = xs;
				}
				key = new string(chars);
			}
			if (key.IndexOf(' ') < 0)
			{
				sb.Append(key);
			}
			else
			{ // escape space
				sb.Append(key.Replace(" ", @"\ "));
			}
			return sb;
		}

		private static StringBuilder WriteValueLatin1(StringBuilder sb, string text, JavaPropertiesFileCompilerSettings settings)
		{
			if (!string.IsNullOrEmpty(text))
			{
				foreach (char c in text)
				{
					if (c < 128)
					{
						//ignore \r, and replace \n with the value line break
						if (c != '\r')
						{
							if (c == '\n')
							{
								sb.Append(settings.ValueLineBreak);
							}
							else
							{
								sb.Append(c == '\\' && settings.EscapeBackslash ? @"\\" : c.ToString());
							}
						}
					}
					else
					{ // encode unicode char
						sb.Append(settings.UnicodePrefix).Append(((int)c).ToString(settings.Hex4));
					}
				}
			}
			return sb;
		}

		/// <summary>
		/// Returns true only if at least one header was written, so the first entry is separated
		/// from the headers by a blank line.
		/// </summary>
		private static bool VisitHeaders(Context context, IEnumerable<string> headers, JavaPropertiesFileCompilerSettings settings)
		{
			bool needNewLine = false;
			if (headers != null)
			{
				foreach (var header in headers)
				{
					context.Output.Write(settings.CommentPrefix + header + settings.NewLine);
					needNewLine = true;
				}
			}
			return needNewLine;
		}

		/// <summary>
		/// Pushes the name of any node with children before recursing and pops it afterwards, so
		/// the path always matches the current depth. Leaf nodes other than Text nodes, such as
		/// empty elements, produce nothing.
		/// </summary>
		private static void VisitNode(Context context, XmlNode node, JavaPropertiesFileCompilerSettings settings)
		{
			if (node.HasChildNodes)
			{ // contains contents
				context.Enter(node.Name);
				foreach (XmlNode child in node.ChildNodes)
				{
					VisitNode(context, child, settings);
				}
				context.Leave();
			}
			else if (node.NodeType == XmlNodeType.Text)
			{
				VisitTextNode(context, node, settings);
			}
		}

		private static void VisitTextNode(Context context, XmlNode node, JavaPropertiesFileCompilerSettings settings)
		{
			string value = node.Value;
			if (string.IsNullOrEmpty(value))
			{ // skip empty values
				return;
			}

			// A text node's key is the path of its enclosing nodes. The text node's own name is
			// never added.
			var key = context.ComputePath(settings);

			// Reuse a StringBuilder to reduce memory allocations:
			var buffer = context.Buffer;
			buffer.Clear();

			buffer = context.KeyWriter(buffer, key, settings).Append(settings.KeyValueSeparator);
			buffer = context.ValueWriter(buffer, value, settings).Append(settings.NewLine);

			// Each line is built whole in the shared buffer and written in one call.
			context.Output.Write(buffer.ToString());
		}

		private static void VisitKeyValuePair(Context context, KeyValuePair<string, string> pair, JavaPropertiesFileCompilerSettings settings)
		{
			string value = pair.Value;
			if (string.IsNullOrEmpty(value))
			{ // skip empty values
				return;
			}

			var key = pair.Key;

			// Reuse a StringBuilder to reduce memory allocations:
			var buffer = context.Buffer;
			buffer.Clear();

			buffer = context.KeyWriter(buffer, key, settings).Append(settings.KeyValueSeparator);
			buffer = context.ValueWriter(buffer, value, settings).Append(settings.NewLine);

			context.Output.Write(buffer.ToString());
		}


		#endregion

	}
}
