using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Renvolia.Serialization;

namespace Renvolia.Tools
{
	/// <summary>Toolkit shared by every part: XML config nodes, text, numbers, dates and files</summary>
	public static class KTL
	{

		#region XML Nodes...

		public static XmlNode SelectSingleNode(XmlNode node, string xpath)
		{
			return node?.SelectSingleNode(xpath);
		}

		public static XmlNode SelectSingleNode(XmlNode node, XmlNamespaceManager ns, string xpath)
		{
			return ns == null ? node?.SelectSingleNode(xpath) : node?.SelectSingleNode(xpath, ns);
		}

		public static bool NodeExists(this XmlNode node, string xpath)
		{
			return SelectSingleNode(node, xpath) != null;
		}

		public static IEnumerable<XmlNode> AsNodes(this XmlNodeList list)
		{
			return list == null ? Enumerable.Empty<XmlNode>() : list.Cast<XmlNode>();
		}

		public static IEnumerable<XmlElement> AsElements(this XmlNodeList list)
		{
			return AsNodes(list).OfType<XmlElement>();
		}

		/// <summary>Values of the nodes of the list (text of the elements, value of the attributes)</summary>
		public static IEnumerable<string> AsText(this XmlNodeList list)
		{
			return AsNodes(list).Select(x => x.Value ?? x.InnerText);
		}

		/// <summary>Values of the nodes (elements or attributes) that the xpath selects</summary>
		public static IEnumerable<string> SelectText(this XmlNode node, string xpath)
		{
			return AsNodes(node?.SelectNodes(xpath)).Select(x => x.Value ?? x.InnerText);
		}

		/// <summary>Text of each node of the list; a node with no text gives emptyValue when one is given</summary>
		public static string[] XmlNodeListToArray(this XmlNodeList list, string emptyValue = null)
		{
			return AsNodes(list).Select(x => x.Value ?? x.InnerText).Select(s => s.Length == 0 && emptyValue != null ? emptyValue : s).ToArray();
		}

		/// <summary>Returns true if the path names a single child element, that needs no XPath evaluation</summary>
		public static bool IsImmediateChild(string path)
		{
			if (string.IsNullOrEmpty(path) || !(char.IsLetter(path[0]) || path[0] == '_')) return false;
			foreach (char c in path)
			{
				if (!char.IsLetterOrDigit(c) && c != '-' && c != '_') return false;
			}
			return true;
		}

		/// <summary>Throws if the id can't be spliced into an XPath expression between quotes, else returns it ('/' passes: geo-site ids are paths such as "emea/belgium" under the root "/")</summary>
		public static string CheckIsValidXmlId(this string id, string paramName = "id")
		{
			if (string.IsNullOrEmpty(id)) throw new ArgumentException("The id cannot be empty", paramName ?? "id");
			foreach (char c in id)
			{
				if (char.IsControl(c) || "'\"<>&[]\\|*=()".IndexOf(c) >= 0)
				{
					throw new ArgumentException($"The id '{id}' contains the forbidden character '{c}'", paramName ?? "id");
				}
			}
			return id;
		}

		/// <summary>Creates, under node, every element of a path such as "a/b/c" (or attribute, "a/@b") that is missing, and returns the last one</summary>
		public static XmlNode CreateNodePath(this XmlNode node, string path)
		{
			var doc = node as XmlDocument ?? node.OwnerDocument;
			foreach (var name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var child = node.SelectSingleNode(name);
				if (child == null && name[0] == '@')
				{
					child = node.Attributes.Append(doc.CreateAttribute(name.Substring(1)));
				}
				else if (child == null)
				{
					child = doc.CreateElement(name);
					node.AppendChild(child);
				}
				node = child;
			}
			return node;
		}

		/// <summary>Returns the element at path, created if it does not exist yet, with the given text if one is given</summary>
		public static XmlNode CreateNodeIfMissing(this XmlNode node, string path, string value = null)
		{
			var child = node.SelectSingleNode(path) ?? CreateNodePath(node, path);
			if (value != null) child.InnerText = value;
			return child;
		}

		/// <summary>Appends a new child element, even if one with the same name exists</summary>
		public static XmlNode AddNode(this XmlNode node, string name, string value = null)
		{
			var doc = node as XmlDocument ?? node.OwnerDocument;
			var child = doc.CreateElement(name);
			if (value != null) child.InnerText = value;
			node.AppendChild(child);
			return child;
		}

		/// <summary>Appends a new empty child element, and returns it</summary>
		public static XmlNode CreateNode(this XmlNode node, string name)
		{
			return AddNode(node, name);
		}

		/// <summary>Removes every node that the xpath selects, and returns true if one was found</summary>
		public static bool RemoveNodeIfFound(this XmlNode node, string xpath)
		{
			bool found = false;
			foreach (var child in AsNodes(node?.SelectNodes(xpath)).ToList())
			{
				if (child is XmlAttribute attr) attr.OwnerElement?.Attributes.Remove(attr);
				else child.ParentNode?.RemoveChild(child);
				found = true;
			}
			return found;
		}

		/// <summary>Compares two elements by name, attributes, text and children; whitespace is ignored, and so is the order of the attributes if asked</summary>
		public static bool DeepEquals(XmlNode a, XmlNode b, bool ignoreAttributeOrder)
		{
			if (a == null || b == null) return a == b;
			if (a.NodeType != b.NodeType || a.Name != b.Name) return false;
			if (!(a is XmlElement)) return a.Value == b.Value;

			var attrA = a.Attributes.Cast<XmlAttribute>().ToList();
			var attrB = b.Attributes.Cast<XmlAttribute>().ToList();
			if (attrA.Count != attrB.Count) return false;
			for (int i = 0; i < attrA.Count; i++)
			{
				var other = ignoreAttributeOrder ? b.Attributes[attrA[i].Name] : attrB[i];
				if (other == null || other.Name != attrA[i].Name || other.Value != attrA[i].Value) return false;
			}

			var childA = a.ChildNodes.Cast<XmlNode>().Where(IsSignificant).ToList();
			var childB = b.ChildNodes.Cast<XmlNode>().Where(IsSignificant).ToList();
			if (childA.Count != childB.Count) return false;
			for (int i = 0; i < childA.Count; i++)
			{
				if (!DeepEquals(childA[i], childB[i], ignoreAttributeOrder)) return false;
			}
			return true;
		}

		private static bool IsSignificant(XmlNode node)
		{
			return node.NodeType != XmlNodeType.Whitespace && node.NodeType != XmlNodeType.SignificantWhitespace && node.NodeType != XmlNodeType.Comment;
		}

		#endregion

		#region XML Values...

		public static string GetTag(this XmlNode node, string xpath, string defaultValue = null)
		{
			var child = SelectSingleNode(node, xpath);
			return child == null ? defaultValue : child.InnerText;
		}

		public static string GetTag(this XmlNode node, XmlNamespaceManager ns, string xpath, string defaultValue = null)
		{
			var child = SelectSingleNode(node, ns, xpath);
			return child == null ? defaultValue : child.InnerText;
		}

		/// <summary>Text of the node that the xpath selects, converted to T with the invariant culture; defaultValue if missing or unreadable</summary>
		public static T GetTag<T>(this XmlNode node, string xpath, T defaultValue = default)
		{
			return ConvertText(GetTag(node, xpath), defaultValue);
		}

		public static bool GetTagBool(this XmlNode node, string xpath, bool defaultValue = false)
		{
			return ParseBool(GetTag(node, xpath)) ?? defaultValue;
		}

		public static bool GetTagBool(this XmlNode node, XmlNamespaceManager ns, string xpath, bool defaultValue = false)
		{
			return ParseBool(GetTag(node, ns, xpath, null)) ?? defaultValue;
		}

		public static int GetTagInt(this XmlNode node, string xpath, int defaultValue = 0)
		{
			return int.TryParse(GetTag(node, xpath)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
		}

		public static int GetTagInt(this XmlNode node, XmlNamespaceManager ns, string xpath, int defaultValue = 0)
		{
			return int.TryParse(GetTag(node, ns, xpath, null)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
		}

		public static long GetTagLong(this XmlNode node, string xpath, long defaultValue = 0)
		{
			return long.TryParse(GetTag(node, xpath)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
		}

		public static long GetTagLong(this XmlNode node, XmlNamespaceManager ns, string xpath, long defaultValue = 0)
		{
			return long.TryParse(GetTag(node, ns, xpath, null)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
		}

		public static double GetTagDouble(this XmlNode node, string xpath, double defaultValue = 0)
		{
			return GetTagDouble(node, null, xpath, defaultValue);
		}

		public static float GetTagFloat(this XmlNode node, string xpath, float defaultValue = 0)
		{
			return GetTagFloat(node, null, xpath, defaultValue);
		}

		public static float GetTagFloat(this XmlNode node, XmlNamespaceManager ns, string xpath, float defaultValue = 0)
		{
			return float.TryParse(GetTag(node, ns, xpath, null)?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
		}

		/// <summary>Reads a date as StringConverters.ParseDateTime does (the compact form of the configuration, or ISO 8601)</summary>
		public static DateTime GetTagDate(this XmlNode node, string xpath, DateTime defaultValue = default)
		{
			return StringConverters.ParseDateTime(GetTag(node, xpath), defaultValue);
		}

		public static double GetTagDouble(this XmlNode node, XmlNamespaceManager ns, string xpath, double defaultValue = 0)
		{
			return double.TryParse(GetTag(node, ns, xpath, null)?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
		}

		public static Guid GetTagGuid(this XmlNode node, XmlNamespaceManager ns, string xpath, Guid defaultValue)
		{
			return Guid.TryParse(GetTag(node, ns, xpath, null)?.Trim(), out var value) ? value : defaultValue;
		}

		public static TEnum GetTagEnum<TEnum>(this XmlNode node, string xpath, TEnum defaultValue = default) where TEnum : struct
		{
			return Enum.TryParse(GetTag(node, xpath)?.Trim(), true, out TEnum value) ? value : defaultValue;
		}

		public static TEnum GetTagEnum<TEnum>(this XmlNode node, XmlNamespaceManager ns, string xpath, TEnum defaultValue) where TEnum : struct
		{
			return Enum.TryParse(GetTag(node, ns, xpath, null)?.Trim(), true, out TEnum value) ? value : defaultValue;
		}

		public static string GetAttribute(this XmlNode node, string name, string defaultValue = null)
		{
			return node?.Attributes?[name]?.Value ?? defaultValue;
		}

		public static T GetAttribute<T>(this XmlNode node, string name, T defaultValue = default)
		{
			return ConvertText(GetAttribute(node, name), defaultValue);
		}

		private static T ConvertText<T>(string text, T defaultValue)
		{
			if (text == null) return defaultValue;
			try
			{
				var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
				if (type == typeof(bool)) return ParseBool(text) is bool b ? (T) (object) b : defaultValue;
				if (type.IsEnum) return (T) Enum.Parse(type, text.Trim(), true);
				return (T) Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
			}
			catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
			{
				return defaultValue;
			}
		}

		public static TEnum GetAttributeEnum<TEnum>(this XmlNode node, string name, TEnum defaultValue = default) where TEnum : struct
		{
			return Enum.TryParse(GetAttribute(node, name)?.Trim(), true, out TEnum value) ? value : defaultValue;
		}

		public static bool GetAttributeBool(this XmlNode node, string name, bool defaultValue = false)
		{
			return ParseBool(GetAttribute(node, name)) ?? defaultValue;
		}

		public static int GetAttributeInt(this XmlNode node, string name, int defaultValue = 0)
		{
			return int.TryParse(GetAttribute(node, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
		}

		public static long GetAttributeLong(this XmlNode node, string name, long defaultValue = 0)
		{
			return long.TryParse(GetAttribute(node, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
		}

		public static Guid GetAttributeGuid(this XmlNode node, string name, Guid defaultValue)
		{
			return Guid.TryParse(GetAttribute(node, name), out var value) ? value : defaultValue;
		}

		/// <summary>Reads a date written by SetAttribute, or by Config in the same form (see StringConverters.ParseDateTime)</summary>
		public static DateTime GetAttributeDate(this XmlNode node, string name, DateTime defaultValue = default)
		{
			return StringConverters.ParseDateTime(GetAttribute(node, name), defaultValue);
		}

		/// <summary>Sets an attribute of an element; a null value removes it</summary>
		public static void SetAttribute(this XmlNode node, string name, string value)
		{
			var element = (XmlElement) node;
			if (value == null) element.RemoveAttribute(name);
			else element.SetAttribute(name, value);
		}

		public static void SetAttribute(this XmlNode node, string name, bool value)
		{
			SetAttribute(node, name, value ? "true" : "false");
		}

		public static void SetAttribute(this XmlNode node, string name, long value)
		{
			SetAttribute(node, name, value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>Writes a date as Config does ("yyyyMMddHHmmss"), so that both read the same attributes</summary>
		public static void SetAttribute(this XmlNode node, string name, DateTime value)
		{
			SetAttribute(node, name, value.ToDateTimeString());
		}

		/// <summary>Writes the name of an enum value</summary>
		public static void SetAttribute<TEnum>(this XmlNode node, string name, TEnum value) where TEnum : struct, Enum
		{
			SetAttribute(node, name, value.ToString());
		}

		public static void SetAttribute(this XmlNode node, string name, Guid value)
		{
			SetAttribute(node, name, value.ToString());
		}

		private static bool? ParseBool(string text)
		{
			switch (text?.Trim().ToLowerInvariant())
			{
				case "true": case "1": case "yes": case "on": return true;
				case "false": case "0": case "no": case "off": return false;
				default: return null;
			}
		}

		/// <summary>Inserts attributes into the first start tag of the root element of an XML text</summary>
		public static void HackXMLText(StringBuilder sb, string root, string attributes)
		{
			var text = sb.ToString();
			var tag = "<" + root;
			int p = text.IndexOf(tag, StringComparison.Ordinal);
			while (p >= 0 && p + tag.Length < text.Length && !(char.IsWhiteSpace(text[p + tag.Length]) || text[p + tag.Length] == '>' || text[p + tag.Length] == '/'))
			{
				p = text.IndexOf(tag, p + 1, StringComparison.Ordinal);
			}
			if (p >= 0) sb.Insert(p + tag.Length, attributes);
		}

		private static readonly Regex s_hexaEntity = new Regex("&#x([0-9A-Fa-f]{1,6});", RegexOptions.Compiled);

		/// <summary>Removes the hexadecimal character references of characters that XML 1.0 does not allow</summary>
		public static string RemoveXMLHexaEntities(string xml)
		{
			return s_hexaEntity.Replace(xml, m =>
			{
				int c = int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				bool valid = c == 0x9 || c == 0xA || c == 0xD || (c >= 0x20 && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD) || (c >= 0x10000 && c <= 0x10FFFF);
				return valid ? m.Value : string.Empty;
			});
		}

		#endregion

		#region Text...

		public static string Format(string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		/// <summary>Matches a text against a pattern where '*' (or '%', as in SQL) stands for any run of characters and '?' for one</summary>
		public static bool Like(string value, string pattern, bool ignoreCase = false)
		{
			if (value == null || pattern == null) return false;
			var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("%", ".*").Replace("\\?", ".") + "$";
			return Regex.IsMatch(value, regex, RegexOptions.Singleline | (ignoreCase ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : RegexOptions.None));
		}

		public static bool LikeAny(IEnumerable<string> values, string pattern, bool ignoreCase = false)
		{
			return values != null && values.Any(v => Like(v, pattern, ignoreCase));
		}

		public static bool WildcardMatch(this string value, string pattern, bool ignoreCase)
		{
			return Like(value, pattern, ignoreCase);
		}

		public static string Pad(this long value, int width, char c = '0')
		{
			return value.ToString(CultureInfo.InvariantCulture).PadLeft(width, c);
		}

		public static string Pad(this string value, int width, char c = '0')
		{
			return (value ?? string.Empty).PadLeft(width, c);
		}

		public static StringBuilder AppendRightAligned(StringBuilder sb, string value, int width)
		{
			value = value ?? string.Empty;
			if (value.Length < width) sb.Append(' ', width - value.Length);
			return sb.Append(value);
		}

		public static StringBuilder AppendNumber(StringBuilder sb, long value, int width = 0)
		{
			return AppendRightAligned(sb, value.ToString(CultureInfo.InvariantCulture), width);
		}

		public static StringBuilder AppendNumber(StringBuilder sb, double value, int decimals, int width)
		{
			return AppendRightAligned(sb, value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture), width);
		}

		/// <summary>Replaces every control character by the given one</summary>
		public static string Sanitize(this string value, char replacement = ' ')
		{
			if (value == null) return null;
			var chars = value.ToCharArray();
			for (int i = 0; i < chars.Length; i++)
			{
				if (char.IsControl(chars[i]) || chars[i] == '\uFFFD') chars[i] = replacement;
			}
			return new string(chars);
		}

		public static string SanitizeFileName(string name)
		{
			var invalid = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToArray();
			var chars = name.ToCharArray();
			for (int i = 0; i < chars.Length; i++)
			{
				if (chars[i] < ' ' || Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
			}
			return new string(chars);
		}

		/// <summary>Cuts a text to at most maxLength characters, the last three being "..." if includeHint is set</summary>
		public static string Truncate(this string value, int maxLength, bool includeHint = true)
		{
			if (value == null || value.Length <= maxLength) return value;
			return includeHint && maxLength > 3 ? value.Substring(0, maxLength - 3) + "..." : value.Substring(0, maxLength);
		}

		/// <summary>Keeps only the characters of the text found in allowed</summary>
		public static string FilterChars(string value, string allowed)
		{
			return new string(value.Where(c => allowed.IndexOf(c) >= 0).ToArray());
		}

		public static string RemoveAccents(string value)
		{
			var sb = new StringBuilder(value.Length);
			foreach (char c in value.Normalize(NormalizationForm.FormD))
			{
				if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
			}
			return sb.ToString().Normalize(NormalizationForm.FormC);
		}

		/// <summary>Makes a display name of a login: "DOMAIN\jean.dupond" or "jean.dupond@acme.com" gives "Jean Dupond"</summary>
		public static string FullNamize(this string login)
		{
			if (string.IsNullOrEmpty(login)) return login;
			int p = login.LastIndexOf('\\');
			if (p >= 0) login = login.Substring(p + 1);
			p = login.IndexOf('@');
			if (p > 0) login = login.Substring(0, p);
			var words = login.Split(new[] { '.', '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			return string.Join(" ", words.Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant()));
		}

		/// <summary>Reversible scrambling that keeps a secret out of plain sight in the configuration (not a cipher). Printable ASCII stays printable, other characters are kept.</summary>
		public static string BakaEncrypt(string value)
		{
			var chars = value.ToCharArray();
			Array.Reverse(chars);
			for (int i = 0; i < chars.Length; i++) chars[i] = BakaShift(chars[i], i, 1);
			return new string(chars);
		}

		public static string BakaDecrypt(string value)
		{
			var chars = value.ToCharArray();
			for (int i = 0; i < chars.Length; i++) chars[i] = BakaShift(chars[i], i, -1);
			Array.Reverse(chars);
			return new string(chars);
		}

		private static char BakaShift(char c, int index, int direction)
		{
			// rotates within '!'..'~' (94 characters), by an amount that depends on the position
			if (c < '!' || c > '~') return c;
			int shift = (index * 7 + 13) % 94;
			return (char) ('!' + ((c - '!' + direction * shift + 94) % 94));
		}

		#endregion

		#region Hexadecimal...

		public static string Hex(long value, int digits = 0)
		{
			return value.ToString("X" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
		}

		/// <summary>Parses an hexadecimal number, with or without a "0x" prefix</summary>
		public static long HexDecode(this string value)
		{
			value = value.Trim();
			if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) value = value.Substring(2);
			return long.Parse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
		}

		public static byte[] HexDecodeArray(this string value)
		{
			if (value.Length % 2 != 0) throw new FormatException("An hexadecimal byte array must have an even number of digits");
			var bytes = new byte[value.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = byte.Parse(value.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
			}
			return bytes;
		}

		/// <summary>Writes all the bytes in hexadecimal, with no separator</summary>
		public static string HexEncode(this byte[] data)
		{
			return data == null ? null : HexEncode(data, 0, data.Length);
		}

		/// <summary>Writes bytes in hexadecimal, separated by separator, starting a new line (lineSeparator) every bytesPerLine bytes if it is positive</summary>
		public static string HexEncode(this byte[] data, int offset, int count, int bytesPerLine = 0, string separator = null, string lineSeparator = null)
		{
			var sb = new StringBuilder(count * 3);
			for (int i = 0; i < count; i++)
			{
				if (i > 0)
				{
					if (bytesPerLine > 0 && i % bytesPerLine == 0) sb.Append(lineSeparator ?? Environment.NewLine);
					else sb.Append(separator);
				}
				sb.Append(data[offset + i].ToString("X2", CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		/// <summary>Turns a text of hexadecimal character codes ("41424300") back into its characters ("ABC"); other texts are returned as is</summary>
		public static string HexUnescape(string value)
		{
			if (string.IsNullOrEmpty(value) || value.Length % 2 != 0 || !value.All(Uri.IsHexDigit)) return value;
			var sb = new StringBuilder(value.Length / 2);
			for (int i = 0; i < value.Length; i += 2)
			{
				char c = (char) int.Parse(value.Substring(i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
				if (c != '\0') sb.Append(c);
			}
			return sb.ToString();
		}

		#endregion

		#region Numbers...

		public static int Clip(int value, int min, int max)
		{
			return value < min ? min : value > max ? max : value;
		}

		public static long Clip(long value, long min, long max)
		{
			return value < min ? min : value > max ? max : value;
		}

		/// <summary>Smallest of two values that is neither null nor zero, or null if there is none</summary>
		public static int? LowestNotZero(int? a, int? b)
		{
			if (a == 0) a = null;
			if (b == 0) b = null;
			return a == null ? b : b == null ? a : Math.Min(a.Value, b.Value);
		}

		public static double Round2Dec(double value, int decimals = 2)
		{
			return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
		}

		/// <summary>Multiplies in decimal, so that a price keeps its exact cents</summary>
		public static decimal Multiply(this double value, double factor)
		{
			return (decimal) value * (decimal) factor;
		}

		public static string FormatPriceEx(this decimal value, int precision, string suffix, CultureInfo info)
		{
			var text = Math.Round(value, precision, MidpointRounding.AwayFromZero).ToString("N" + precision.ToString(CultureInfo.InvariantCulture), info ?? CultureInfo.InvariantCulture);
			return string.IsNullOrEmpty(suffix) ? text : text + " " + suffix;
		}

		private static readonly string[] s_sizeUnits = { "B", "KB", "MB", "GB", "TB", "PB" };

		/// <summary>Formats a number of bytes, e.g. "512 B", "1.5 KB", "2.0 GB"</summary>
		public static string FormatSize(long size)
		{
			if (Math.Abs(size) < 1024) return size.ToString(CultureInfo.InvariantCulture) + " B";
			double value = size;
			int unit = 0;
			while (Math.Abs(value) >= 1024 && unit < s_sizeUnits.Length - 1)
			{
				value /= 1024;
				unit++;
			}
			return value.ToString("F1", CultureInfo.InvariantCulture) + " " + s_sizeUnits[unit];
		}

		/// <summary>Parses a size such as "500", "64K", "10 MB" or "1G" into bytes</summary>
		public static long ToSize(string value, long defaultValue)
		{
			if (string.IsNullOrWhiteSpace(value)) return defaultValue;
			var m = Regex.Match(value.Trim(), @"^(\d+(?:\.\d+)?)\s*([KMGT]?)B?$", RegexOptions.IgnoreCase);
			if (!m.Success) return defaultValue;
			double number = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
			int power = "KMGT".IndexOf(char.ToUpperInvariant(m.Groups[2].Value.FirstOrDefault())) + 1;
			return (long) (number * Math.Pow(1024, m.Groups[2].Length == 0 ? 0 : power));
		}

		public static ushort Swap16(ushort value)
		{
			return (ushort) ((value >> 8) | (value << 8));
		}

		public static uint Swap32(uint value)
		{
			return (value >> 24) | ((value >> 8) & 0xFF00) | ((value << 8) & 0xFF0000) | (value << 24);
		}

		public static ulong Swap64(ulong value)
		{
			return ((ulong) Swap32((uint) value) << 32) | Swap32((uint) (value >> 32));
		}

		public static void FillArray2<T>(T[,] array, T value)
		{
			for (int i = 0; i < array.GetLength(0); i++)
			{
				for (int j = 0; j < array.GetLength(1); j++) array[i, j] = value;
			}
		}

		public static bool CompareArray<T>(T[] a, T[] b)
		{
			if (a == null || b == null) return a == b;
			return a.Length == b.Length && a.SequenceEqual(b);
		}

		public static bool ColorIsGray(this int red, int green, int blue)
		{
			return red == green && green == blue;
		}

		/// <summary>Same as the numeric form, for the components of a color written as text (a text that is not a number counts as 0)</summary>
		public static bool ColorIsGray(this string red, string green, string blue)
		{
			return ColorIsGray(red.ToDouble(), green.ToDouble(), blue.ToDouble());
		}

		public static bool ColorIsGray(double red, double green, double blue)
		{
			return red == green && green == blue;
		}

		public static bool ColorIsGray(Color color)
		{
			return ColorIsGray(color.R, color.G, color.B);
		}

		/// <summary>Turns a page list such as "1,3,5-7" into one flag per page: set for the listed pages, or for the others if invert</summary>
		public static bool[] DecodeWordPages(string pages, int pageCount, bool invert)
		{
			var flags = new bool[pageCount];
			foreach (var part in (pages ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var bounds = part.Split('-');
				if (!int.TryParse(bounds[0].Trim(), out int first)) continue;
				int last = first;
				if (bounds.Length > 1 && !int.TryParse(bounds[1].Trim(), out last)) last = pageCount;
				for (int p = Math.Max(first, 1); p <= Math.Min(last, pageCount); p++) flags[p - 1] = true;
			}
			if (invert)
			{
				for (int i = 0; i < flags.Length; i++) flags[i] = !flags[i];
			}
			return flags;
		}

		private static long s_lastSequentialTicks;

		/// <summary>Guid whose last six bytes grow with time, the bytes that SQL Server sorts on first</summary>
		public static Guid NewSequentialGuid()
		{
			long ticks, last;
			do
			{
				last = Interlocked.Read(ref s_lastSequentialTicks);
				ticks = Math.Max(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond, last + 1);
			}
			while (Interlocked.CompareExchange(ref s_lastSequentialTicks, ticks, last) != last);

			var bytes = Guid.NewGuid().ToByteArray();
			for (int i = 0; i < 6; i++) bytes[15 - i] = (byte) (ticks >> (8 * i));
			return new Guid(bytes);
		}

		#endregion

		#region Dates...

		public static DateTime Time0000(this DateTime date)
		{
			return date.Date;
		}

		public static DateTime Time2359(this DateTime date)
		{
			return new DateTime(date.Year, date.Month, date.Day, 23, 59, 59, date.Kind);
		}

		/// <summary>Start of the period of length step (counted from midnight, January 1st of year 1) that holds the date</summary>
		public static DateTime RoundTime(this DateTime date, TimeSpan step)
		{
			return new DateTime(date.Ticks - date.Ticks % step.Ticks, date.Kind);
		}

		/// <summary>End of the period of length step that holds the date (the date itself if it starts a period)</summary>
		public static DateTime CeilTime(this DateTime date, TimeSpan step)
		{
			long rest = date.Ticks % step.Ticks;
			return rest == 0 ? date : new DateTime(date.Ticks - rest + step.Ticks, date.Kind);
		}

		public static DateTime LastDayInMonth(DateTime date)
		{
			return new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month), 0, 0, 0, date.Kind);
		}

		/// <summary>Index of the slot of length quanta that holds date, counted from origin</summary>
		public static int Date2Timeslot(DateTime date, DateTime origin, TimeSpan quanta)
		{
			return (int) ((date - origin).Ticks / quanta.Ticks);
		}

		public static DateTime Timeslot2Date(int slot, DateTime origin, TimeSpan quanta)
		{
			return origin.AddTicks(slot * quanta.Ticks);
		}

		/// <summary>Tests a time of day against ranges such as "8-22", "8h-20h" or "8h30-12h,14h-18h"</summary>
		public static bool TimeIsInRange(DateTime date, string ranges)
		{
			var time = date.TimeOfDay;
			foreach (var range in (ranges ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var bounds = range.Split('-');
				if (bounds.Length != 2) throw new FormatException("Invalid time range '" + range + "'");
				var from = ParseTimeOfDay(bounds[0]);
				var to = ParseTimeOfDay(bounds[1]);
				if (from <= to ? time >= from && time < to : time >= from || time < to) return true;
			}
			return false;
		}

		private static TimeSpan ParseTimeOfDay(string text)
		{
			var m = Regex.Match(text.Trim(), @"^(\d{1,2})(?:[h:](\d{2})?)?$", RegexOptions.IgnoreCase);
			if (!m.Success) throw new FormatException("Invalid time '" + text + "'");
			return new TimeSpan(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0, 0);
		}

		/// <summary>Tests a day against "from-to" or "from;to" (both days included), where each date is read as DateTime.Parse reads it</summary>
		public static bool DateIsInRange(DateTime date, string range)
		{
			var bounds = range.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
			if (bounds.Length != 2) bounds = Regex.Split(range, @"\s+-\s+|\s*/\s*(?=\d{4}-)");
			if (bounds.Length != 2) throw new FormatException("Invalid date range '" + range + "'");
			return date.Date >= DateTime.Parse(bounds[0].Trim()).Date && date.Date <= DateTime.Parse(bounds[1].Trim()).Date;
		}

		/// <summary>Tests a day against a list of week days, by number (0 = Sunday) or English name ("mon,tue" or "1,2")</summary>
		public static bool WeekDayIsAny(DateTime date, string days)
		{
			foreach (var day in (days ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (int.TryParse(day, out int n) ? n % 7 == (int) date.DayOfWeek : date.DayOfWeek.ToString().StartsWith(day, StringComparison.OrdinalIgnoreCase)) return true;
			}
			return false;
		}

		/// <summary>Bounds of a named period relative to now: realtime, today, yesterday, thisweek, lastweek, week, thismonth, lastmonth, month, thisyear, lastyear, year</summary>
		public static bool DatePeriod2FromTo(string period, DateTime now, bool weekStartsOnMonday, out DateTime from, out DateTime to)
		{
			var today = now.Date;
			int sinceWeekStart = ((int) today.DayOfWeek - (weekStartsOnMonday ? 1 : 0) + 7) % 7;
			var weekStart = today.AddDays(-sinceWeekStart);
			var monthStart = new DateTime(today.Year, today.Month, 1);
			var yearStart = new DateTime(today.Year, 1, 1);
			to = now;
			switch ((period ?? string.Empty).Trim().ToLowerInvariant())
			{
				case "realtime": from = now.AddHours(-1); return true;
				case "today": case "day": from = today; return true;
				case "yesterday": from = today.AddDays(-1); to = today.AddTicks(-1); return true;
				case "thisweek": case "week": from = weekStart; return true;
				case "lastweek": from = weekStart.AddDays(-7); to = weekStart.AddTicks(-1); return true;
				case "thismonth": case "month": from = monthStart; return true;
				case "lastmonth": from = monthStart.AddMonths(-1); to = monthStart.AddTicks(-1); return true;
				case "thisyear": case "year": from = yearStart; return true;
				case "lastyear": from = yearStart.AddYears(-1); to = yearStart.AddTicks(-1); return true;
				default: from = now; return false;
			}
		}

		/// <summary>
		/// Resolves the bounds of a date filter. dateFrom and dateTo are dates (read by StringConverters.ParseDateTime), or dateFrom is
		/// a period of DatePeriod2FromTo, or "last" with dateTo a length ("7d", "2w", "1M", "1y", "12h") or a period unit ("week", "month").
		/// An empty bound gives DateTime.MinValue or DateTime.MaxValue when replaceEvenEmpty is set, now otherwise. An unreadable date throws.
		/// </summary>
		public static void Date2FromTo(this string dateFrom, string dateTo, DateTime now, bool replaceEvenEmpty, out DateTime from, out DateTime to)
		{
			if (string.Equals(dateFrom, "last", StringComparison.OrdinalIgnoreCase))
			{
				if (DatePeriod2FromTo("last" + dateTo, now, true, out from, out to)) return;
				var m = Regex.Match(dateTo ?? string.Empty, @"^\s*(\d+)\s*([hdwMy])\s*$");
				if (!m.Success) throw new FormatException("Invalid date period 'last " + dateTo + "'");
				int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
				switch (m.Groups[2].Value)
				{
					case "h": from = now.AddHours(-n); break;
					case "d": from = now.AddDays(-n); break;
					case "w": from = now.AddDays(-7 * n); break;
					case "M": from = now.AddMonths(-n); break;
					default: from = now.AddYears(-n); break;
				}
				to = now;
				return;
			}
			if (string.IsNullOrWhiteSpace(dateTo) && DatePeriod2FromTo(dateFrom, now, true, out from, out to)) return;

			from = string.IsNullOrWhiteSpace(dateFrom) ? (replaceEvenEmpty ? DateTime.MinValue : now) : StringConverters.ParseDateTime(dateFrom);
			to = string.IsNullOrWhiteSpace(dateTo) ? (replaceEvenEmpty ? DateTime.MaxValue : now) : StringConverters.ParseDateTime(dateTo);
		}

		#endregion

		#region Files and URLs...

		/// <summary>Folder part of a path (the parent folder of a folder)</summary>
		public static string ExtractPath(string path)
		{
			return Path.GetDirectoryName(path.TrimEnd('/', '\\'));
		}

		public static string ExtractParentFolder(string path)
		{
			return ExtractPath(path);
		}

		public static string RemoveExtension(string fileName)
		{
			return Path.GetFileNameWithoutExtension(fileName);
		}

		/// <summary>Creates a folder; without recursive, only if its parent exists. Returns false if it could not be made.</summary>
		public static bool MkDir(string path, bool recursive)
		{
			if (Directory.Exists(path)) return true;
			if (!recursive && !Directory.Exists(ExtractPath(path))) return false;
			Directory.CreateDirectory(path);
			return true;
		}

		/// <summary>"scheme://host[:port]/path", with no port when it is the scheme's default one</summary>
		public static string FormatUri(string scheme, string host, int port, string path = null)
		{
			if (host.IndexOf(':') >= 0 && !host.StartsWith("[", StringComparison.Ordinal)) host = "[" + host + "]";
			bool defaultPort = port <= 0 || (port == 80 && scheme == Uri.UriSchemeHttp) || (port == 443 && scheme == Uri.UriSchemeHttps);
			var url = scheme + "://" + host + (defaultPort ? string.Empty : ":" + port.ToString(CultureInfo.InvariantCulture));
			return url + (path != null && path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path);
		}

		/// <summary>"http(s)://host[:port]/path"; a host that is already an URL is returned as is</summary>
		public static string FormatHttpUrl(this string host, bool ssl = false, int port = 0, string path = null)
		{
			if (host.StartsWith(Uri.UriSchemeHttp + "://", StringComparison.OrdinalIgnoreCase) || host.StartsWith(Uri.UriSchemeHttps + "://", StringComparison.OrdinalIgnoreCase)) return host;
			return FormatUri(ssl ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, host, port, path);
		}

		public static ImageFormat ParseImageFormat(string codec)
		{
			switch (codec.Trim().TrimStart('.').ToLowerInvariant())
			{
				case "jpg": case "jpeg": case "image/jpeg": return ImageFormat.Jpeg;
				case "gif": case "image/gif": return ImageFormat.Gif;
				case "bmp": case "image/bmp": return ImageFormat.Bmp;
				case "tif": case "tiff": case "image/tiff": return ImageFormat.Tiff;
				case "png": case "image/png": return ImageFormat.Png;
				default: throw new ArgumentException("Unknown image format '" + codec + "'", nameof(codec));
			}
		}

		public static Version GetAssemblyVersion(Type type)
		{
			return type.Assembly.GetName().Version;
		}

		/// <summary>File version of the assembly, or its version when it has none</summary>
		public static Version GetAssemblyFileVersion(Assembly assembly)
		{
			var attr = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
			return attr != null && Version.TryParse(attr.Version, out var version) ? version : assembly.GetName().Version;
		}

		public static Version GetAssemblyFileVersion(Type type)
		{
			return GetAssemblyFileVersion(type.Assembly);
		}

		#endregion

	}
}
