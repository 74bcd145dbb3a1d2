using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Text;

namespace Renvolia.Tools.Crystal
{
	using System;
	using Serialization = Renvolia.Serialization;
	using System.Globalization;
	using System.Runtime.CompilerServices;

	/// <summary>XML Writer qui permet de sérialiser des données en XML</summary>
	[DebuggerDisplay("Ident={m_keepIndentation}, Root={m_root}, Namespace={m_nsPrefix}:{m_nsUri}, Attributes={m_attributes}, PI={m_processingInstruction}")]
	public sealed class CrystalXmlWriter
	{
		/// <summary>
		/// Shared literals, so the writers append constants instead of building small strings.
		/// </summary>
		private static class XmlTokens
		{
			/// <summary>
			/// CR+LF is fixed here, independent of Environment.NewLine, so output is the same on
			/// every host.
			/// </summary>
			public const string EndLine = "\r\n";
			public const string EqualDoubleQuote = "=\"";
			public const string False = "false";
			public const string EqualFalse = "=\"false\"";
			public const string True = "true";
			public const string EqualTrue = "=\"true\"";
			public const string BeginClosingTag = "</";
			public const string QuoteEndTag = "\">";
			public const string QuoteEndAtomicTag = "\"/>";

			/// <summary>
			/// The entry at index n holds exactly n spaces. So the indent value is a count of
			/// spaces, not of tabs.
			/// </summary>
			public static readonly string[] SmallIndents = [
				"",
				" ",
				"  ",
				"   ",
				"    ",
				"     ",
				"      ",
				"       ",
				"        "
			];
		}

		/// <summary>Default instance (indentation enabled)</summary>
		public static readonly CrystalXmlWriter Default = new();

		/// <summary>Default instance (indentation disabled)</summary>
		public static readonly CrystalXmlWriter DefaultNotIndented = new(null, null, null, null, null, false);

		private readonly string m_root;
		private readonly string m_nsPrefix;
		private readonly string m_nsUri;
		private readonly string m_processingInstruction;
		private readonly string m_attributes;
		/// <summary>
		/// Holds the full prefix written by OpenResponse: the optional header, then the opening
		/// root tag, each followed by CR+LF when indenting. It is null when neither is configured.
		/// </summary>
		private readonly string m_rootStart;
		private readonly string m_rootEnd;
		private readonly bool m_keepIndentation;

		/// <summary>Header XML pour un document XML en Ascii, sans indication d'encodage</summary>
		public const string Xml10NoEncoding = "<?xml version=\"1.0\"?>";

		/// <summary>Header XML pour un document XML en Utf8</summary>
		public const string Xml10Utf8 = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

		/// <summary>Create a new XML response writer</summary>
		/// <param name="root">XML root tag name</param>
		/// <param name="ns">XML root tag namespace prefix</param>
		/// <param name="url">XML root namespace URL</param>
		/// <param name="attributes">XML root tag attributes (inline string)</param>
		/// <param name="processingInstruction">XML processing instruction used in placed of the default XML 1.0 header (Xml10Utf8, Xml10NoEncoding) or the empty string if no header is required</param>
		/// <param name="keepIndentation">True if the generate XML should be indented using CR+LF and spaces (for easier debugging), or false if everything should be on one long single line</param>
		public CrystalXmlWriter(string root, string ns, string url, string attributes, string processingInstruction, bool keepIndentation)
		{
			m_nsPrefix = ns;
			m_nsUri = url;
			m_attributes = attributes;
			m_keepIndentation = keepIndentation;
			m_processingInstruction = processingInstruction;

			if (!string.IsNullOrEmpty(root))
			{ // we need a root tag
				// The leading space separates the raw attribute string from the tag name or xmlns
				// declaration. A null attribute string adds nothing.
				attributes = attributes == null ? string.Empty : " " + attributes;

				// The namespace depends only on url. A prefix given without a url is ignored for
				// the tags, though NamespacePrefix still returns it.
				if (string.IsNullOrEmpty(url))
				{ // no namespace
					m_rootStart = "<" + root + attributes + ">";
				}
				else if (!string.IsNullOrEmpty(ns))
				{ // custom prefix
					// The root name is replaced by its qualified form, so the closing tag and
					// RootName both carry the prefix. Example: root "resp", ns "x", url "urn:a"
					// gives <x:resp xmlns:x="urn:a"> and </x:resp>.
					root = ns + ":" + root;
					m_rootStart = "<" + root + " xmlns:" + ns + "=\"" + url + "\"" + attributes + ">";
				}
				else
				{ // default namespace
					m_rootStart = "<" + root + " xmlns=\"" + url + "\"" + attributes + ">";
				}

				// Only the opening root gets a line break. The closing root is appended with no
				// trailing CR+LF.
				if (keepIndentation) m_rootStart += "\r\n";
				m_rootEnd = "</" + root + ">";
			}
			// m_root stays null or empty when no root is wanted. m_rootStart and m_rootEnd then
			// remain null, unless a header was given.
			m_root = root;

			// The header is prepended even when there is no root, in which case m_rootStart holds
			// only the header. The chained constructors pass null here, so they write no header at
			// all.
			if (!string.IsNullOrEmpty(processingInstruction))
			{
				m_rootStart = (keepIndentation ? (processingInstruction + "\r\n") : processingInstruction) + (m_rootStart ?? string.Empty);
			}

		}

		/// <summary>Create a XML response writer with the specified parameters, without any attributes or processing instruction (<seealso cref="Xml10Utf8">"&lt;?xml version="1.0" encoding="utf-8"?&gt;</seealso>)</summary>
		/// <param name="root">XML root tag name</param>
		/// <param name="ns">XML root tag namespace prefix</param>
		/// <param name="url">XML root namespace URL</param>
		/// <param name="keepIndentation">True if the generate XML should be indented using CR+LF and spaces (for easier debugging), or false if everything should be on one long single line</param>
		public CrystalXmlWriter(string root, string ns, string url, bool keepIndentation)
			: this(root, ns, url, null, null, keepIndentation)
		{ }

		/// <summary>Create a XML response writer with the specified parameters</summary>
		/// <param name="root">XML root tag name</param>
		/// <param name="ns">XML root tag namespace prefix</param>
		/// <param name="url">XML root namespace URL</param>
		public CrystalXmlWriter(string root, string ns, string url)
			: this(root, ns, url, null, null, true)
		{ }

		/// <summary>Create a XML response writer with the specified root tag (without namespace)</summary>
		/// <param name="root">XML root tag name</param>
		public CrystalXmlWriter(string root)
			: this(root, null, null, null, null, true)
		{ }

		/// <summary>Cret a default XML response writer, without any attribute</summary>
		public CrystalXmlWriter()
		{
			// No root and no header, so OpenResponse and CloseResponse add nothing. Only
			// indentation is switched on. This is how Default is built.
			m_keepIndentation = true;
		}

		#region Properties...

		/// <summary>Root element (default is empty)</summary>
		public string RootName { get { return m_root; } }

		/// <summary>Root element namespace prefix</summary>
		public string NamespacePrefix { get { return m_nsPrefix; } }

		/// <summary>XML Namesapce of the root element</summary>
		public string NamespaceUri { get { return m_nsUri; } }

		/// <summary>Attributes inside the root element</summary>
		public string RootAttributes { get { return m_attributes; } }

		/// <summary>If True, add a \r\n at the end of each line, and indent by 1 tab every sub level</summary>
		public bool KeepIndentation { get { return m_keepIndentation; } }

		/// <summary>Processing Instruction</summary>
		public string ProcessingInstruction { get { return m_processingInstruction; } }

		#endregion

		#region Indentation...

		private static StringBuilder Indent(StringBuilder sb, int indent)
		{
			// -1 means "no indentation". Any other negative value becomes a huge number in the
			// unsigned check below, reaches IndentSlow, and there the string constructor throws
			// ArgumentOutOfRangeException.
			if (indent == -1) return sb;

			var tokens = XmlTokens.SmallIndents;
			// The unsigned cast folds the "not negative" test into the bounds test. Levels 0 to 8
			// come from the shared table with no allocation.
			if ((uint) indent < tokens.Length)
			{
				return sb.Append(tokens[indent]);
			}

			return IndentSlow(sb, indent);
		}

		private static StringBuilder IndentSlow(StringBuilder sb, int indent)
		{
			return sb.Append(new string(' ', indent));
		}

		#endregion

		#region Helpers...

		/// <summary>Pre-Initialise a XML Response with the defined parameters of this object</summary>
		/// <param name="buffer">An existing buffer or null if a new one must be allocated</param>
		/// <returns>Returns a new StringBuilder injected with the opening of the XML document</returns>
		public StringBuilder OpenResponse(StringBuilder buffer = null)
		{
			// A caller-supplied buffer is appended to, not cleared. A new buffer starts at 65536
			// characters of capacity to limit regrowth on large responses.
			var sb = buffer ?? new StringBuilder(65536);
			if (m_rootStart != null) sb.Append(m_rootStart);
			return sb;
		}

		/// <summary>Finish an XML response by closing the root element</summary>
		/// <param name="sb">Buffer containing the XML response</param>
		/// <returns>Returns the content of the StringBuilder as a string</returns>
		public string CloseResponse(StringBuilder sb)
		{
			// Must be paired with OpenResponse on the same writer, since m_rootEnd matches the
			// m_rootStart built in the constructor.
			if (m_rootEnd != null) sb.Append(m_rootEnd);
			return sb.ToString();
		}

		/// <summary>Start a XML response with this XmlWriter's root element and return the XML builder that can be used to append content</summary>
		public Serialization.Xml.CrystalXmlBuilder OpenBuilder()
		{
			return new(this, null, 0);
		}

		/// <summary>Ecrit une ligne dans le buffer</summary>
		/// <param name="sb">Buffer</param>
		/// <param name="line">Ligne à écrire</param>
		/// <param name="indent">Indentation</param>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteLine(StringBuilder sb, string line, int indent = 0)
		{
			// With indentation off, neither spaces nor the line break are written. The line is
			// appended raw, without escaping.
			if (m_keepIndentation)
				Indent(sb, indent).Append(line).Append(XmlTokens.EndLine);
			else
				sb.Append(line);
			return this;
		}

		/// <summary>Ecrit une ligne dans le buffer</summary>
		/// <param name="sb">Buffer</param>
		/// <param name="line">Ligne à écrire</param>
		/// <param name="indent">Indentation</param>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter Write(StringBuilder sb, string line, int indent = 0)
		{
			// Never adds a line break, even when indenting, so the caller controls where the line
			// ends.
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append(line);
			return this;
		}

		/// <summary>Ecrit du texte simple dans le buffer</summary>
		/// <param name="sb">Buffer</param>
		/// <param name="text">Texte à écrire</param>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteText(StringBuilder sb, string text)
		{
			// Escapes the text and never indents, so it can sit inline between an opening and
			// closing tag.
			Serialization.Xml.XmlEncoder.AppendTo(sb, text);
			return this;
		}

		#endregion

		#region Entree dans des nodes propriétés (string, int, double, etc...)...

		/// <summary>Ecrit une chaine de caractère</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, string value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>');
			// A null string still produces <name></name>, not a self-closing tag. Element names
			// are never escaped, only the text.
			if (value != null)
				Serialization.Xml.XmlEncoder.AppendTo(sb, value);
			sb.Append(XmlTokens.BeginClosingTag).Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		/// <summary>Ecrit un nombre entier</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, int value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>')
				.Append(Serialization.StringConverters.ToString(value))
				.Append(XmlTokens.BeginClosingTag).Append(name).Append('>')
				;
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		/// <summary>Ecrit un nombre entier, si il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, int? value, int indent = 0)
		{
			// Nullable overloads write nothing at all for null. The string overload instead writes
			// an empty element.
			if (value == null) return this;
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>')
				.Append(Serialization.StringConverters.ToString(value.Value))
				.Append(XmlTokens.BeginClosingTag).Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		/// <summary>Ecrit un nombre entier 64-bit</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, long value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>')
				.Append(Serialization.StringConverters.ToString(value))
				.Append(XmlTokens.BeginClosingTag).Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		/// <summary>Ecrit un nombre entier 64-bit, si il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, long? value, int indent = 0)
		{
			if (value == null) return this;
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>')
				.Append(Serialization.StringConverters.ToString(value.Value))
				.Append(XmlTokens.BeginClosingTag).Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		/// <summary>Ecrit un nombre réel de précision double</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, double value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>')
				.Append(value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo))
				.Append("</").Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		/// <summary>Ecrit un nombre réel de précision double, si il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, double? value, int indent = 0)
		{
			if (value == null) return this;
			return WriteTextNode(sb, name, value.Value, indent);
		}

		/// <summary>Ecrit un nombre réel de précision single</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, float value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>')
				.Append(value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo))
				.Append("</").Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		/// <summary>Ecrit un nombre réel de précision single, si il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, float? value, int indent = 0)
		{
			if (value == null) return this;
			return WriteTextNode(sb, name, value.Value, indent);
		}

		/// <summary>Ecrit un booléen</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, bool value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>')
				.Append(value ? XmlTokens.True : XmlTokens.False)
				.Append(XmlTokens.BeginClosingTag).Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}


		/// <summary>Ecrit un intervale de temps</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, TimeSpan value, int indent = 0)
		{
			// A TimeSpan is written as total seconds through the double overload. Example: 1
			// minute 30.5 seconds gives 90.5.
			return WriteTextNode(sb, name, value.TotalSeconds, indent);
		}

		/// <summary>Ecrit un intervale de temps, si il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, TimeSpan? value, int indent = 0)
		{
			// A null TimeSpan becomes a null double, which writes nothing.
			return WriteTextNode(sb, name, value?.TotalSeconds, indent);
		}

		/// <summary>Ecrit une date et un temps</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, DateTime value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>')
				.Append(Serialization.StringConverters.ToDateTimeString(value))
				.Append("</").Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}
		/// <summary>Ecrit une date et un temps, si il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, DateTime? value, int indent = 0)
		{
			if (value == null) return this;
			return WriteTextNode(sb, name, value.Value, indent);
		}

		/// <summary>Ecrit une date et un temps</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, DateTimeOffset value, int indent = 0)
		{
			// The offset is discarded: the value is converted to the machine's local time first.
			// Example: 12:00+00:00 on a server at UTC+02:00 is written as 14:00.
			return WriteTextNode(sb, name, value.LocalDateTime, indent);
		}

		/// <summary>Ecrit un GUID</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, Guid value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>')
				.Append(value)
				.Append("</").Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		/// <summary>Ecrit un GUID</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, Guid? value, int indent = 0)
		{
			if (value == null) return this;
			return WriteTextNode(sb, name, value.Value, indent);
		}

		/// <summary>Ecrit une version</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextNode(StringBuilder sb, string name, Version value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>')
				.Append(value)
				.Append("</").Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		#endregion

		#region Attributs...

		/// <summary>Ecrit une node avec un attribut et ferme la balise</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteNodeAttribute(StringBuilder sb, string name, string attr, string value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			// The attribute name is appended raw; only the value goes through the encoder.
			sb.Append('<').Append(name).Append(' ').Append(attr).Append(XmlTokens.EqualDoubleQuote);
			// Produces a complete self-closing element: <name attr="value"/>.
			Serialization.Xml.XmlEncoder.AppendTo(sb, value).Append(XmlTokens.QuoteEndAtomicTag);
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		/// <summary>Ecrit une node avec un attribut et ouvre la balise</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter OpenNodeAttribute(StringBuilder sb, string name, string attr, string value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append(' ').Append(attr).Append("=\"");
			// The tag is left open for content. The caller must later write </name> itself, for
			// example with WriteLine.
			Serialization.Xml.XmlEncoder.AppendTo(sb, value).Append(XmlTokens.QuoteEndTag);
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		/// <summary>Ecrit une node avec un attribut et ouvre la balise...</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		/// <remarks>ATTENTION: Ne pas oublier de fermer la balise avec <see cref="CloseTag"/></remarks>
		public CrystalXmlWriter BeginNodeAttribute(StringBuilder sb, string name, string attr, string value, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append(' ').Append(attr).Append(XmlTokens.EqualDoubleQuote);
			// The start tag is left unterminated and no line break is written, so more
			// WriteAttribute calls can follow before CloseTag.
			Serialization.Xml.XmlEncoder.AppendTo(sb, value).Append('\"');
			return this;
		}

		/// <summary>Ecrit une node avec un attribut et un corps de texte</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteTextAttributeNode(StringBuilder sb, string name, string attributeName, string attributeValue, string text, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append(' ').Append(attributeName).Append(XmlTokens.EqualDoubleQuote);
			Serialization.Xml.XmlEncoder.AppendTo(sb, attributeValue).Append(XmlTokens.QuoteEndTag);
			// Attribute value and text are both escaped, and the whole element stays on one line.
			Serialization.Xml.XmlEncoder.AppendTo(sb, text).Append(XmlTokens.BeginClosingTag).Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		/// <summary>Ajoute un Attribut XML à un élément. Attention, il ne faut pas oublier de fermer le tag d'ouverture.</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, string value)
		{
			// The leading space separates this attribute from the tag name or the previous
			// attribute. It is only valid while a start tag is still unterminated.
			sb.Append(' ').Append(name).Append(XmlTokens.EqualDoubleQuote);
			Serialization.Xml.XmlEncoder.AppendTo(sb, value).Append('"');
			return this;
		}

		/// <summary>Ecrit un attribut de node XML à partir d'une chaine, si elle est différente de null ou empty</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlWriter WriteAttributeOptional(StringBuilder sb, string name, string value)
		{
			if (string.IsNullOrEmpty(value)) return this;
			return WriteAttribute(sb, name, value);
		}

		/// <summary>Ecrit un attribut de node XML à partir d'un entier</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, int value)
		{
			sb.Append(' ').Append(name).Append(XmlTokens.EqualDoubleQuote)
				.Append(Serialization.StringConverters.ToString(value)).Append('"');
			return this;
		}

		/// <summary>Ecrit un attribut de node XML à partir d'un entier, il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, int? value)
		{
			if (value == null) return this;
			return WriteAttribute(sb, name, value.Value);
		}

		/// <summary>Ecrit un attribut de node XML à partir d'un entier 64-bit</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, long value)
		{
			sb.Append(' ').Append(name).Append(XmlTokens.EqualDoubleQuote)
				.Append(Serialization.StringConverters.ToString(value)).Append('"');
			return this;
		}

		/// <summary>Ecrit un attribut de node XML à partir d'un entier 64-bit, il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, long? value)
		{
			if (value == null) return this;
			return WriteAttribute(sb, name, value.Value);
		}

		/// <summary>Ecrit un attribut de node XML à partir d'un flottant double précision</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, double value)
		{
			sb.Append(' ').Append(name).Append(XmlTokens.EqualDoubleQuote)
				.Append(value.ToString(CultureInfo.InvariantCulture)).Append('"');
			return this;
		}

		/// <summary>Ecrit un attribut de node XML à partir d'un flottant double précision, il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, double? value)
		{
			if (value == null) return this;
			return WriteAttribute(sb, name, value.Value);
		}

		/// <summary>Ecrit un attribut de node XML à partir d'un flottant double simple</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, float value)
		{
			sb.Append(' ').Append(name).Append(XmlTokens.EqualDoubleQuote)
				.Append(value.ToString(CultureInfo.InvariantCulture)).Append('"');
			return this;
		}

		/// <summary>Ecrit un attribut de node XML à partir d'un flottant double simple, il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, float? value)
		{
			if (value == null) return this;
			return WriteAttribute(sb, name, value.Value);
		}

		/// <summary>Ecrit un attribut de node XML à partir d'un booléen</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, bool value)
		{
			sb.Append(' ').Append(name).Append(value ? XmlTokens.EqualTrue : XmlTokens.EqualFalse);
			return this;
		}

		/// <summary>Ecrit un attribut de node XML à partir d'un booléen, si il est vrai</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteAttributeIfTrue(StringBuilder sb, string name, bool value)
		{
			// A false value writes nothing, so a reader must treat an absent attribute as false.
			if (value) sb.Append(' ').Append(name).Append(XmlTokens.EqualTrue);
			return this;
		}

		/// <summary>Ecrit un attribut de node XML a partir d'un booléen, si il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, bool? value)
		{
			if (value == null) return this;
			return WriteAttribute(sb, name, value.Value);
		}

		/// <summary>Ecrit un attribut de node XML pour un intervale de temps</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, TimeSpan value)
		{
			// Like the element form, a TimeSpan attribute holds total seconds as an
			// invariant-formatted double.
			return WriteAttribute(sb, name, value.TotalSeconds);
		}

		/// <summary>Ecrit un attribut de node XML pour un intervale de temps, si il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, TimeSpan? value)
		{
			if (value == null) return this;
			return WriteAttribute(sb, name, value.Value);
		}

		/// <summary>Ecrit un attribut de node XML à partir d'une date et d'un temps</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, DateTime value)
		{
			sb.Append(' ').Append(name).Append(XmlTokens.EqualDoubleQuote)
				.Append(Serialization.StringConverters.ToDateTimeString(value)).Append('"');
			return this;
		}

		/// <summary>Ecrit un attribut de node XML à partir d'une date et d'un temps, si différent de DateTime.MinValue</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlWriter WriteAttributeOptional(StringBuilder sb, string name, DateTime value)
		{
			// DateTime.MinValue is treated as "unset" and omits the attribute.
			if (value == DateTime.MinValue) return this;
			return WriteAttribute(sb, name, value);
		}

		/// <summary>Ecrit un attribut de node XML à partir d'une date et d'un temps, si il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, DateTime? value)
		{
			if (value == null) return this;
			return WriteAttribute(sb, name, value.Value);
		}
		/// <summary>Ecrit un attribut de node XML à partir d'un GUID</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, Guid value)
		{
			sb.Append(' ').Append(name).Append(XmlTokens.EqualDoubleQuote)
				.Append(value).Append('"');
			return this;
		}

		/// <summary>Ecrit un attribut de node XML à partir d'un GUID, si il est différent de null</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, Guid? value)
		{
			if (value == null) return this;
			return WriteAttribute(sb, name, value.Value);
		}

		/// <summary>Ecrit un attribut de node XML à partir d'une version</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteAttribute(StringBuilder sb, string name, Version value)
		{
			sb.Append(' ').Append(name).Append(XmlTokens.EqualDoubleQuote)
				.Append(value).Append('"');
			return this;
		}

		/// <summary>Ferme une balise XML</summary>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter CloseTag(StringBuilder sb)
		{
			// CloseTag always self-closes the element. It cannot end a start tag that needs
			// content.
			sb.Append("/>");
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);
			return this;
		}

		#endregion

		#region Dictionaries...

		/// <summary>Build an XML element node that can contain the specified dictionary</summary>
		/// <param name="sb">Buffer</param>
		/// <param name="name">Root name of the Dictionary</param>
		/// <param name="map">Map to write</param>
		/// <param name="indent">Indentation level</param>
		/// <returns>Returns itself so that calls can be chained</returns>
		public CrystalXmlWriter WriteDictionary(StringBuilder sb, string name, IDictionary map, int indent = 0)
		{
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append('<').Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);

			// Entries are nested one level deeper than the dictionary element.
			var entryIndent = indent + 1;

			// A null or empty map still writes the opening and closing tags, giving an element
			// with no children.
			if (map != null && map.Count > 0)
			{
				// Keys must be strings: the foreach casts each key to string, so a non-string key
				// throws InvalidCastException. Each key becomes an element name as is, without
				// escaping, so it must already be a valid XML name.
				foreach (string key in map.Keys)
				{
					object value = map[key];
					if (value == null)
					{ // pas de texte -> node auto-fermante
						// A null value is written as an empty element <key></key> with no t
						// attribute, so readers see it as a node with no type marker.
						WriteTextNode(sb, key, (string)null, entryIndent);
					}
					else
					{
						// The order sets the type marker in attribute t: "s" for string, "d" for
						// DateTime, "b" for bool, and "i" for everything else. Like the typed
						// overloads, the fallback formats with the invariant culture, so a double
						// 1.5 comes out as "1.5".
						if (value is string)
						{ // string
							WriteTextAttributeNode(sb, key, "t", "s", (string)value, entryIndent);
						}
						else if (value is DateTime)
						{ // DateTime
							DateTime t = (DateTime)value;
							WriteTextAttributeNode(sb, key, "t", "d", Serialization.StringConverters.ToDateTimeString(t), entryIndent);
						}
						else if (value is bool)
						{ // bool
							bool b = (bool)value;
							WriteTextAttributeNode(sb, key, "t", "b", b ? "true" : "false", entryIndent);
						}
						else
						{ // "par défaut"
							WriteTextAttributeNode(sb, key, "t", "i", Convert.ToString(value, CultureInfo.InvariantCulture), entryIndent);
						}
					}
				}
			}

			// The closing tag is aligned with the opening tag at the caller's indent.
			if (m_keepIndentation) Indent(sb, indent);
			sb.Append("</").Append(name).Append('>');
			if (m_keepIndentation) sb.Append(XmlTokens.EndLine);

			return this;

		}

		#endregion

	}

}
