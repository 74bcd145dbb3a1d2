/*
 * Builds XML text in a StringBuilder obtained from a CrystalXmlWriter, handing all formatting to
 * that writer, while tracking an indentation level that the Begin/Open element calls raise and the
 * EndElement calls lower. Each writing method returns the builder so that calls can be chained. An
 * explicit indent argument overrides the tracked level for that one call only. Object-based
 * helpers switch on the runtime type to pick a typed writer overload, and PropertiesIndexer walks
 * an object's properties so that each one becomes a child field or an attribute. Close hands the
 * buffer back to the writer once and then freezes the result.
 */
using System.Collections.Generic;
using System.Text;

namespace Renvolia.Serialization.Xml
{
	using System;
	using System.Diagnostics;
	using System.Globalization;
	using System.Runtime.CompilerServices;
	using System.Xml;
	using Renvolia.Tools.Crystal;

	/// <summary>Helper class for generating XML</summary>
	[DebuggerDisplay("Length={Response.Length}, Indent={IndentLevel}, Closed={Closed}")]
	public sealed class CrystalXmlBuilder
	{
		/// <summary>
		/// Uses the default writer, a buffer chosen by the writer and an indent level of zero.
		/// </summary>
		public CrystalXmlBuilder()
			: this(null, null, 0)
		{
		}

		/// <summary>
		/// The writer may be null and falls back to CrystalXmlWriter.Default; the buffer, which may
		/// be null, is passed to the writer, which supplies the StringBuilder the builder then
		/// writes to.
		/// </summary>
		public CrystalXmlBuilder(
			CrystalXmlWriter writer = null,
			StringBuilder buffer = null,
			int indent = 0)
		{
			writer ??= CrystalXmlWriter.Default;

			this.Writer = writer;
			// Every later write goes to this Response, so the builder and the writer must agree on
			// which buffer is in use.
			this.Response = writer.OpenResponse(buffer);
			this.IndentLevel = indent;
			this.Closed = false;
		}

		public StringBuilder Response { get; }

		public CrystalXmlWriter Writer { get; }

		/// <summary>
		/// Raised by BeginElement, OpenElement and the BeginElementWith* calls and lowered by both
		/// EndElement overloads, so each Begin/Open call must be matched by one End call or later
		/// lines inherit the wrong depth.
		/// </summary>
		public int IndentLevel { get; set; }

		public bool Closed { get; private set; }

		/// <summary>
		/// A non-null indent wins over IndentLevel and does not change it, so a single call can be
		/// placed at another depth without disturbing the nesting count.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private int Indent(int? indent) => indent ?? this.IndentLevel;

		/// <summary>
		/// Only the first call sets Closed and returns whatever the writer's CloseResponse
		/// produces; later calls skip the writer and return the buffer's current text.
		/// </summary>
		public string Close()
		{
			if (!this.Closed)
			{
				this.Closed = true;
				return this.Writer.CloseResponse(this.Response);
			}
			return this.Response.ToString();
		}

		/// <summary>
		/// Returns the buffer text without closing, so the writer's CloseResponse step is not run
		/// here.
		/// </summary>
		public override string ToString()
		{
			return this.Response.ToString();
		}

		/// <summary>
		/// The whenTrue callback gets this builder and writes into the same buffer, and the chain
		/// continues whichever branch ran.
		/// </summary>
		public CrystalXmlBuilder If(bool condition, Action<CrystalXmlBuilder> whenTrue)
		{
			if (condition) whenTrue(this);
			return this;
		}

		public CrystalXmlBuilder If(bool condition, Action<CrystalXmlBuilder> whenTrue, Action<CrystalXmlBuilder> whenFalse)
		{
			if (condition) whenTrue(this);
			else whenFalse(this);
			return this;
		}

		/// <summary>
		/// The state is handed to the callback together with the builder, so the callback does not
		/// need to capture it.
		/// </summary>
		public CrystalXmlBuilder If<T>(bool condition, T state, Action<CrystalXmlBuilder, T> whenTrue)
		{
			if (condition) whenTrue(this, state);
			return this;
		}

		public CrystalXmlBuilder If<T>(bool condition, T state, Action<CrystalXmlBuilder, T> whenTrue, Action<CrystalXmlBuilder, T> whenFalse)
		{
			if (condition) whenTrue(this, state);
			else whenFalse(this, state);
			return this;
		}

		public CrystalXmlBuilder WriteLine(string line, int? indent = default)
		{
			this.Writer.WriteLine(this.Response, line, this.Indent(indent));
			return this;
		}

		public CrystalXmlBuilder Write(string line, int? indent = default)
		{
			this.Writer.Write(this.Response, line, this.Indent(indent));
			return this;
		}

		/// <summary>
		/// A null node writes nothing; otherwise the node's OuterXml is written with Write, not
		/// WriteLine.
		/// </summary>
		public CrystalXmlBuilder WriteXml(XmlNode node, int? indent = default)
		{
			if (node != null)
			{
				this.Writer.Write(this.Response, node.OuterXml, this.Indent(indent));
			}
			return this;
		}

		/// <summary>
		/// Each node in the list is written on its own line at the same indent; a null list writes
		/// nothing.
		/// </summary>
		public CrystalXmlBuilder WriteXml(XmlNodeList nodes, int? indent = default)
		{
			if (nodes != null)
			{
				foreach(XmlNode node in nodes)
				{
					this.Writer.WriteLine(this.Response, node.OuterXml, this.Indent(indent));
				}
			}
			return this;
		}

		public CrystalXmlBuilder WriteLineWhen(bool condition, string line, int? indent = default)
		{
			if (condition)
			{
				this.Writer.WriteLine(this.Response, line, this.Indent(indent));
			}
			return this;
		}

		public CrystalXmlBuilder WriteWhen(bool condition, string line, int? indent = default)
		{
			if (condition)
			{
				this.Writer.Write(this.Response, line, this.Indent(indent));
			}
			return this;
		}

		/// <summary>
		/// Writes the whole start tag, then raises IndentLevel so that children default to one
		/// level deeper.
		/// </summary>
		public CrystalXmlBuilder BeginElement(string name, int? indent = default)
		{
			this.Writer.WriteLine(this.Response, '<' + name + '>', this.Indent(indent));
			++this.IndentLevel;
			return this;
		}

		/// <summary>
		/// Writes only "&lt;name" and leaves the tag open for WriteAttribute calls; finish it with
		/// EndAttributes, when children will follow, or with the parameterless EndElement to
		/// self-close it.
		/// </summary>
		public CrystalXmlBuilder OpenElement(string name, int? indent = default)
		{
			this.Writer.Write(this.Response, '<' + name, this.Indent(indent));
			++this.IndentLevel;
			return this;
		}

		/// <summary>
		/// Closes the open start tag with "&gt;" and passes -1 rather than the current level;
		/// IndentLevel stays raised from OpenElement, so the element still needs EndElement(name).
		/// </summary>
		public CrystalXmlBuilder EndAttributes()
		{
			this.Writer.WriteLine(this.Response, ">", -1);
			return this;
		}

		/// <summary>
		/// Writes a self-closing element and leaves IndentLevel as it was, because no children
		/// follow.
		/// </summary>
		public CrystalXmlBuilder WriteElement(string name, int? indent = default)
		{
			this.Writer.WriteLine(this.Response, '<' + name + ' ' + '/' + '>', this.Indent(indent));
			return this;
		}

		/// <summary>
		/// Only the first piece gets the current indent; the attribute and the closing "&gt;" pass
		/// 0 so that they continue on the same line as "&lt;name".
		/// </summary>
		public CrystalXmlBuilder BeginElementWithAttribute(string name, string attribute, string value, int? indent = default)
		{
			var sb = this.Response;
			this.Writer
				.Write(sb, "<" + name, this.Indent(indent))
				.WriteAttribute(sb, attribute, value)
				.WriteLine(sb, ">", 0);
			++this.IndentLevel;
			return this;
		}

		/// <summary>
		/// Same layout as the string overload; the writer formats the int value.
		/// </summary>
		public CrystalXmlBuilder BeginElementWithAttribute(string name, string attribute, int value, int? indent = default)
		{
			var sb = this.Response;
			this.Writer
				.Write(sb, "<" + name, this.Indent(indent))
				.WriteAttribute(sb, attribute, value)
				.WriteLine(sb, ">", 0);
			++this.IndentLevel;
			return this;
		}

		/// <summary>
		/// Same layout as the string overload; the writer formats the bool value.
		/// </summary>
		public CrystalXmlBuilder BeginElementWithAttribute(string name, string attribute, bool value, int? indent = default)
		{
			var sb = this.Response;
			this.Writer
				.Write(sb, '<' + name, this.Indent(indent))
				.WriteAttribute(sb, attribute, value)
				.WriteLine(sb, ">", 0);
			++this.IndentLevel;
			return this;
		}

		/// <summary>
		/// Each property of attributes becomes an attribute through WriteAttributeObject, so null
		/// property values add no attribute.
		/// </summary>
		public CrystalXmlBuilder BeginElementWithAttributes<T>(string name, T attributes, int? indent = default)
			where T : class
		{
			this.Writer.Write(this.Response, '<' + name, this.Indent(indent));
			PropertiesIndexer.Each<T, CrystalXmlBuilder>(attributes, this, WriteAttributeObject);
			this.Writer.WriteLine(this.Response, ">", 0);
			++this.IndentLevel;
			return this;
		}

		/// <summary>
		/// Self-closing counterpart of BeginElementWithAttribute, so IndentLevel stays unchanged.
		/// </summary>
		public CrystalXmlBuilder WriteElementWithAttribute(string name, string attribute, string value, int? indent = default)
		{
			var sb = this.Response;
			this.Writer
				.Write(sb, '<' + name, this.Indent(indent))
				.WriteAttribute(sb, attribute, value)
				.WriteLine(sb, "/>", 0);
			return this;
		}

		public CrystalXmlBuilder WriteElementWithAttribute(string name, string attribute, int value, int? indent = default)
		{
			var sb = this.Response;
			this.Writer
				.Write(sb, '<' + name, this.Indent(indent))
				.WriteAttribute(sb, attribute, value)
				.WriteLine(sb, "/>", 0);
			return this;
		}

		public CrystalXmlBuilder WriteElementWithAttribute(string name, string attribute, bool value, int? indent = default)
		{
			var sb = this.Response;
			this.Writer
				.Write(sb, '<' + name, this.Indent(indent))
				.WriteAttribute(sb, attribute, value)
				.WriteLine(this.Response, "/>", 0);
			return this;
		}

		/// <summary>
		/// Same property walk as BeginElementWithAttributes, but the tag is closed with "/&gt;" and
		/// the level is not raised.
		/// </summary>
		public CrystalXmlBuilder WriteElementWithAttributes<T>(string name, T attributes, int? indent = default)
			where T : class
		{
			this.Writer.Write(this.Response, '<' + name, this.Indent(indent));
			PropertiesIndexer.Each<T, CrystalXmlBuilder>(attributes, this, WriteAttributeObject);
			this.Writer.WriteLine(this.Response, "/>", 0);
			return this;
		}

		/// <summary>
		/// Pairs with OpenElement: lowers the level that OpenElement raised and appends "/&gt;" to
		/// the still-open tag with indent 0.
		/// </summary>
		public CrystalXmlBuilder EndElement()
		{
			--this.IndentLevel;
			this.Writer.WriteLine(this.Response,  '/' + ">", 0);
			return this;
		}

		/// <summary>
		/// The level is lowered before writing so that the closing tag lines up with its start tag;
		/// for example at level 1, BeginElement("a") writes at 1 and moves to 2, children go at 2,
		/// then EndElement("a") returns to 1 and writes "&lt;/a&gt;" at 1.
		/// </summary>
		public CrystalXmlBuilder EndElement(string name, int? indent = default)
		{
			--this.IndentLevel;
			this.Writer.WriteLine(this.Response, "</" + name + ">", this.Indent(indent));
			return this;
		}

		/// <summary>
		/// The start level is worked out once, so the start tag, the fields (one level deeper) and
		/// the end tag use fixed depths; BeginElement and EndElement still raise and lower
		/// IndentLevel, leaving it where it started.
		/// </summary>
		public CrystalXmlBuilder WriteElementWithFields<T>(string name, T fields, int? indent = default)
			where T : class
		{
			int level = this.Indent(indent);
			return this
				.BeginElement(name, level)
				.WriteFields(fields, level + 1)
				.EndElement(name, level);
		}

		public CrystalXmlBuilder WriteFieldWithAttribute(string name, string attributeName, string attributeValue, string value, int? indent = default)
		{
			this.Writer.WriteTextAttributeNode(this.Response, name, attributeName, attributeValue, value, this.Indent(indent));
			return this;
		}

		/// <summary>
		/// The long value is turned into text with StringConverters.ToString before the writer
		/// builds the node.
		/// </summary>
		public CrystalXmlBuilder WriteFieldWithAttribute(string name, string attributeName, string attributeValue, long value, int? indent = default)
		{
			this.Writer.WriteTextAttributeNode(this.Response, name, attributeName, attributeValue, StringConverters.ToString(value), this.Indent(indent));
			return this;
		}

		public CrystalXmlBuilder WriteFieldWithAttribute(string name, string attr, string value, int? indent = default)
		{
			this.Writer.WriteNodeAttribute(this.Response, name, attr, value, this.Indent(indent));
			return this;
		}

		/// <summary>
		/// The comment text is put between "&lt;!-- " and " --&gt;" exactly as given.
		/// </summary>
		public CrystalXmlBuilder WriteComment(string comment, int? indent = default)
		{
			this.Writer.WriteLine(this.Response, "<!-- " + comment + " -->", this.Indent(indent));
			return this;
		}

		/// <summary>
		/// A null value writes nothing at all, not even an empty element.
		/// </summary>
		public CrystalXmlBuilder WriteField(string name, string value, int? indent = default)
		{
			if (value != null)
			{
				this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			}
			return this;
		}

		public CrystalXmlBuilder WriteFieldMaybe(string name, string value, int? indent = default)
		{
			if (value != null)
			{
				this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			}
			return this;
		}

		/// <summary>
		/// Unlike WriteField, a null value still produces an element, written as an empty
		/// self-closing "&lt;name /&gt;", so the element is always present.
		/// </summary>
		public CrystalXmlBuilder WriteFieldRequired(string name, string value, int? indent = default)
		{
			if (value != null)
			{
				this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			}
			else
			{
				this.Writer.WriteLine(this.Response, '<' + name + " />", this.Indent(indent));
			}
			return this;
		}

		/// <summary>
		/// When the condition is false nothing is written; when it is true the call goes to
		/// WriteField, which for strings still skips null.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlBuilder WriteFieldWhen(bool condition, string name, string value, int? indent = default)
		{
			return condition ? this.WriteField(name, value, indent) : this;
		}

		/// <summary>
		/// Null writes nothing; the text is not escaped but wrapped in a CDATA section, so any text
		/// holding the section opener or its "]]&gt;" terminator is rejected with ArgumentException
		/// before anything is written.
		/// </summary>
		public CrystalXmlBuilder WriteFieldCData(string name, string rawText, int? indent = default)
		{
			if (rawText != null)
			{
				if (rawText.IndexOf("<![CDATA[", StringComparison.Ordinal) >= 0)
				{
					throw new ArgumentException("XML CDATA section cannot contain a nested '<![CDATA[' literal!");
				}
				if (rawText.IndexOf("]]>", StringComparison.Ordinal) >= 0)
				{
					throw new ArgumentException("XML CDATA section cannot contain a nested ']]>' token!");
				}
				// The start tag, the CDATA section and the end tag all go on one line at the
				// chosen indent.
				this.Writer.WriteLine(this.Response, '<' + name + '>' + "<![CDATA[" + rawText + "]]>" + "</" + name + '>', this.Indent(indent));
			}
			return this;
		}

		public CrystalXmlBuilder WriteField(string name, int value, int? indent = default)
		{
			this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			return this;
		}

		/// <summary>
		/// Zero counts as absent and is skipped; use the nullable overload to write an explicit 0.
		/// </summary>
		public CrystalXmlBuilder WriteFieldMaybe(string name, int value, int? indent = default)
		{
			if (value != 0)
			{
				this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			}
			return this;
		}

		/// <summary>
		/// A value that is present is written even when it is 0; only null is skipped.
		/// </summary>
		public CrystalXmlBuilder WriteFieldMaybe(string name, int? value, int? indent = default)
		{
			if (value.HasValue)
			{
				this.Writer.WriteTextNode(this.Response, name, value.Value, this.Indent(indent));
			}
			return this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlBuilder WriteFieldWhen(bool condition, string name, int value, int? indent = default)
		{
			return condition ? this.WriteField(name, value, indent) : this;
		}

		public CrystalXmlBuilder WriteField(string name, long value, int? indent = default)
		{
			this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			return this;
		}

		/// <summary>
		/// Skips 0 in the same way as the int overload.
		/// </summary>
		public CrystalXmlBuilder WriteFieldMaybe(string name, long value, int? indent = default)
		{
			if (value != default(long))
			{
				this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			}
			return this;
		}

		public CrystalXmlBuilder WriteFieldMaybe(string name, long? value, int? indent = default)
		{
			if (value.HasValue)
			{
				this.Writer.WriteTextNode(this.Response, name, value.Value, this.Indent(indent));
			}
			return this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlBuilder WriteFieldWhen(bool condition, string name, long value, int? indent = default)
		{
			return condition ? this.WriteField(name, value, indent) : this;
		}

		public CrystalXmlBuilder WriteField(string name, double value, int? indent = default)
		{
			this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			return this;
		}

		/// <summary>
		/// Skips only a value equal to 0.0; -0.0 also compares equal and is skipped, while NaN does
		/// not and is written.
		/// </summary>
		public CrystalXmlBuilder WriteFieldMaybe(string name, double value, int? indent = default)
		{
			if (value != default(double))
			{
				this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			}
			return this;
		}

		public CrystalXmlBuilder WriteFieldMaybe(string name, double? value, int? indent = default)
		{
			if (value.HasValue)
			{
				this.Writer.WriteTextNode(this.Response, name, value.Value, this.Indent(indent));
			}
			return this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlBuilder WriteFieldWhen(bool condition, string name, double value, int? indent = default)
		{
			return condition ? this.WriteField(name, value, indent) : this;
		}

		public CrystalXmlBuilder WriteField(string name, float value, int? indent = default)
		{
			this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			return this;
		}

		public CrystalXmlBuilder WriteFieldMaybe(string name, float value, int? indent = default)
		{
			if (value != default(float))
			{
				this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			}
			return this;
		}

		public CrystalXmlBuilder WriteFieldMaybe(string name, float? value, int? indent = default)
		{
			if (value.HasValue)
			{
				this.Writer.WriteTextNode(this.Response, name, value.Value, this.Indent(indent));
			}
			return this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlBuilder WriteFieldWhen(bool condition, string name, float value, int? indent = default)
		{
			return condition ? this.WriteField(name, value, indent) : this;
		}

		public CrystalXmlBuilder WriteField(string name, bool value, int? indent = default)
		{
			this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			return this;
		}

		/// <summary>
		/// Only true is written, so false and missing both leave the field out.
		/// </summary>
		public CrystalXmlBuilder WriteFieldMaybe(string name, bool value, int? indent = default)
		{
			if (value)
			{
				this.Writer.WriteTextNode(this.Response, name, true, this.Indent(indent));
			}
			return this;
		}

		public CrystalXmlBuilder WriteFieldMaybe(string name, bool? value, int? indent = default)
		{
			if (value.HasValue)
			{
				this.Writer.WriteTextNode(this.Response, name, value.Value, this.Indent(indent));
			}
			return this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlBuilder WriteFieldWhen(bool condition, string name, bool value, int? indent = default)
		{
			return condition ? this.WriteField(name, value, indent) : this;
		}

		public CrystalXmlBuilder WriteField(string name, TimeSpan value, int? indent = default)
		{
			this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			return this;
		}

		/// <summary>
		/// TimeSpan.Zero is skipped.
		/// </summary>
		public CrystalXmlBuilder WriteFieldMaybe(string name, TimeSpan value, int? indent = default)
		{
			if (value != default(TimeSpan))
			{
				this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			}
			return this;
		}

		public CrystalXmlBuilder WriteFieldMaybe(string name, TimeSpan? value, int? indent = default)
		{
			if (value.HasValue)
			{
				this.Writer.WriteTextNode(this.Response, name, value.Value, this.Indent(indent));
			}
			return this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlBuilder WriteFieldWhen(bool condition, string name, TimeSpan value, int? indent = default)
		{
			return condition ? this.WriteField(name, value, indent) : this;
		}

		/// <summary>
		/// Picks the unit from the components: a non-zero seconds part gives seconds, else a
		/// non-zero minutes part gives minutes, else hours, and the total is rounded up. Examples:
		/// 90 s has Seconds 30, so "90" with unit s; 1.5 s gives Seconds 1 and Ceiling(1.5) = 2 s;
		/// 1 h 30 m gives Minutes 30 and "90" m; 2 days gives Ceiling(48) = 48 h; zero gives 0 h.
		/// </summary>
		public CrystalXmlBuilder WriteDurationWithUnit(string name, TimeSpan value, int? indent = default)
		{
			if (value.Seconds != 0)
			{
				return this.WriteFieldWithAttribute(name, "unit", "s", (long) Math.Ceiling(value.TotalSeconds), indent);
			}
			if (value.Minutes != 0)
			{
				return this.WriteFieldWithAttribute(name, "unit", "m", (long) Math.Ceiling(value.TotalMinutes), indent);
			}
			return this.WriteFieldWithAttribute(name, "unit", "h", (long) Math.Ceiling(value.TotalHours), indent);
		}

		public CrystalXmlBuilder WriteField(string name, DateTime value, int? indent = default)
		{
			this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			return this;
		}

		/// <summary>
		/// DateTime.MinValue counts as absent; any other value, whatever its Kind, is written.
		/// </summary>
		public CrystalXmlBuilder WriteFieldMaybe(string name, DateTime value, int? indent = default)
		{
			if (value != DateTime.MinValue)
			{
				this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			}
			return this;
		}

		public CrystalXmlBuilder WriteFieldMaybe(string name, DateTime? value, int? indent = default)
		{
			if (value.HasValue)
			{
				this.Writer.WriteTextNode(this.Response, name, value.Value, this.Indent(indent));
			}
			return this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlBuilder WriteFieldWhen(bool condition, string name, DateTime value, int? indent = default)
		{
			return condition ? this.WriteField(name, value, indent) : this;
		}

		public CrystalXmlBuilder WriteField(string name, Guid value, int? indent = default)
		{
			this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			return this;
		}

		/// <summary>
		/// Guid.Empty counts as absent.
		/// </summary>
		public CrystalXmlBuilder WriteFieldMaybe(string name, Guid value, int? indent = default)
		{
			if (value != Guid.Empty)
			{
				this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			}
			return this;
		}

		public CrystalXmlBuilder WriteFieldMaybe(string name, Guid? value, int? indent = default)
		{
			if (value.HasValue)
			{
				this.Writer.WriteTextNode(this.Response, name, value.Value, this.Indent(indent));
			}
			return this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlBuilder WriteFieldWhen(bool condition, string name, Guid value, int? indent = default)
		{
			return condition ? this.WriteField(name, value, indent) : this;
		}

		public CrystalXmlBuilder WriteField(string name, Version value, int? indent = default)
		{
			this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			return this;
		}

		/// <summary>
		/// The Version overload can only test for null, since Version is a reference type.
		/// </summary>
		public CrystalXmlBuilder WriteFieldMaybe(string name, Version value, int? indent = default)
		{
			if (value != null)
			{
				this.Writer.WriteTextNode(this.Response, name, value, this.Indent(indent));
			}
			return this;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CrystalXmlBuilder WriteFieldWhen(bool condition, string name, Version value, int? indent = default)
		{
			return condition ? this.WriteField(name, value, indent) : this;
		}

		/// <summary>
		/// Each property of fields becomes a child text node through WriteFieldObject; the lambda
		/// reads Indent(indent) for every property, so with no explicit indent the current
		/// IndentLevel is used.
		/// </summary>
		public CrystalXmlBuilder WriteFields<T>(T fields, int? indent = default)
			where T : class
		{
			PropertiesIndexer.Each<T>(fields, (name, value) => WriteFieldObject(this, name, value, this.Indent(indent)));
			return this;
		}

		/// <summary>
		/// Switches on the runtime type so each known type reaches its typed WriteTextNode
		/// overload; the specific types are tested before IFormattable because int, long, double
		/// and the others also implement it and would otherwise be formatted through the generic
		/// branch.
		/// </summary>
		internal static void WriteFieldObject(CrystalXmlBuilder builder, string name, object value, int indent)
		{
			var wr = builder.Writer;
			var sb = builder.Response;

			if (value != null)
			{
				if (value is string str)
				{
					wr.WriteTextNode(sb, name, str, indent);
				}
				else if (value is bool b)
				{
					wr.WriteTextNode(sb, name, b, indent);
				}
				else if (value is int i)
				{
					wr.WriteTextNode(sb, name, i, indent);
				}
				else if (value is long l)
				{
					wr.WriteTextNode(sb, name, l, indent);
				}
				else if (value is double d)
				{
					wr.WriteTextNode(sb, name, d, indent);
				}
				else if (value is float f)
				{
					wr.WriteTextNode(sb, name, f, indent);
				}
				else if (value is TimeSpan ts)
				{
					wr.WriteTextNode(sb, name, ts, indent);
				}
				else if (value is DateTime dt)
				{
					wr.WriteTextNode(sb, name, dt, indent);
				}
				else if (value is Guid id)
				{
					wr.WriteTextNode(sb, name, id, indent);
				}
				else if (value is Version v)
				{
					wr.WriteTextNode(sb, name, v, indent);
				}
				else if (value is IFormattable ifmt)
				{
					// Any other formattable value is formatted with the invariant culture, so the
					// text does not depend on the machine's regional settings.
					wr.WriteTextNode(sb, name, ifmt.ToString(null, CultureInfo.InvariantCulture), indent);
				}
				else
				{
					// Anything left falls back to its own ToString.
					wr.WriteTextNode(sb, name, value.ToString(), indent);
				}
			}
			else
			{
				// Unlike WriteField(string), a null property still produces an element, with empty
				// text.
				wr.WriteTextNode(sb, name, string.Empty, indent);
			}
		}

		/// <summary>
		/// Attribute methods add text at the current end of the buffer, so they belong between
		/// OpenElement and EndAttributes or the parameterless EndElement.
		/// </summary>
		public CrystalXmlBuilder WriteAttribute(string name, string value)
		{
			this.Writer.WriteAttribute(this.Response, name, value);
			return this;
		}

		public CrystalXmlBuilder WriteAttributeMaybe(string name, string value)
		{
			if (value != null)
			{
				this.Writer.WriteAttribute(this.Response, name, value);
			}
			return this;
		}

		public CrystalXmlBuilder WriteAttribute(string name, int value)
		{
			this.Writer.WriteAttribute(this.Response, name, value);
			return this;
		}

		public CrystalXmlBuilder WriteAttributeMaybe(string name, int? value)
		{
			if (value.HasValue)
			{
				this.Writer.WriteAttribute(this.Response, name, value.Value);
			}
			return this;
		}

		public CrystalXmlBuilder WriteAttribute(string name, long value)
		{
			this.Writer.WriteAttribute(this.Response, name, value);
			return this;
		}

		public CrystalXmlBuilder WriteAttributeMaybe(string name, long? value)
		{
			if (value.HasValue)
			{
				this.Writer.WriteAttribute(this.Response, name, value.Value);
			}
			return this;
		}

		public CrystalXmlBuilder WriteAttribute(string name, float value)
		{
			this.Writer.WriteAttribute(this.Response, name, value);
			return this;
		}

		public CrystalXmlBuilder WriteAttributeMaybe(string name, float? value)
		{
			if (value.HasValue)
			{
				this.Writer.WriteAttribute(this.Response, name, value.Value);
			}
			return this;
		}

		public CrystalXmlBuilder WriteAttribute(string name, double value)
		{
			this.Writer.WriteAttribute(this.Response, name, value);
			return this;
		}

		public CrystalXmlBuilder WriteAttributeMaybe(string name, double? value)
		{
			if (value.HasValue)
			{
				this.Writer.WriteAttribute(this.Response, name, value.Value);
			}
			return this;
		}

		public CrystalXmlBuilder WriteAttribute(string name, bool value)
		{
			this.Writer.WriteAttribute(this.Response, name, value);
			return this;
		}

		public CrystalXmlBuilder WriteAttributeMaybe(string name, bool? value)
		{
			if (value.HasValue)
			{
				this.Writer.WriteAttribute(this.Response, name, value.Value);
			}
			return this;
		}

		public CrystalXmlBuilder WriteAttribute(string name, DateTime value)
		{
			this.Writer.WriteAttribute(this.Response, name, value);
			return this;
		}

		public CrystalXmlBuilder WriteAttributeMaybe(string name, DateTime? value)
		{
			if (value.HasValue)
			{
				this.Writer.WriteAttribute(this.Response, name, value.Value);
			}
			return this;
		}

		public CrystalXmlBuilder WriteAttribute(string name, Guid value)
		{
			this.Writer.WriteAttribute(this.Response, name, value);
			return this;
		}

		public CrystalXmlBuilder WriteAttributeMaybe(string name, Guid? value)
		{
			if (value.HasValue)
			{
				this.Writer.WriteAttribute(this.Response, name, value.Value);
			}
			return this;
		}

		public CrystalXmlBuilder WriteAttribute(string name, Version value)
		{
			this.Writer.WriteAttribute(this.Response, name, value);
			return this;
		}

		/// <summary>
		/// Dispatches on the runtime type through WriteAttributeObject, the same routine used for
		/// property-based attributes.
		/// </summary>
		public CrystalXmlBuilder WriteAttribute(string name, object value)
		{
			WriteAttributeObject(this, name, value);
			return this;
		}

		public CrystalXmlBuilder WriteAttributeMaybe(string name, object value)
		{
			if (value != null) WriteAttributeObject(this, name, value);
			return this;
		}

		/// <summary>
		/// Each property of attributes becomes one attribute; properties whose value is null are
		/// left out.
		/// </summary>
		public CrystalXmlBuilder WriteAttributes<T>(T attributes)
			where T : class
		{
			PropertiesIndexer.Each<T, CrystalXmlBuilder>(attributes, this, WriteAttributeObject);
			return this;
		}

		/// <summary>
		/// Same type order as WriteFieldObject, but a null value writes no attribute instead of an
		/// empty one; its parameter order matches the callback that PropertiesIndexer.Each calls
		/// with this builder as state.
		/// </summary>
		internal static void WriteAttributeObject(CrystalXmlBuilder builder, string name, object value)
		{
			var wr = builder.Writer;
			var sb = builder.Response;

			if (value != null)
			{
				if (value is string str)
				{
					wr.WriteAttribute(sb, name, str);
				}
				else if (value is bool b)
				{
					wr.WriteAttribute(sb, name, b);
				}
				else if (value is int i)
				{
					wr.WriteAttribute(sb, name, i);
				}
				else if (value is long l)
				{
					wr.WriteAttribute(sb, name, l);
				}
				else if (value is double d)
				{
					wr.WriteAttribute(sb, name, d);
				}
				else if (value is float f)
				{
					wr.WriteAttribute(sb, name, f);
				}
				else if (value is TimeSpan ts)
				{
					wr.WriteAttribute(sb, name, ts);
				}
				else if (value is DateTime dt)
				{
					wr.WriteAttribute(sb, name, dt);
				}
				else if (value is Guid id)
				{
					wr.WriteAttribute(sb, name, id);
				}
				else if (value is Version v)
				{
					wr.WriteAttribute(sb, name, v);
				}
				else if (value is IFormattable ifmt)
				{
					wr.WriteAttribute(sb, name, ifmt.ToString(null, CultureInfo.InvariantCulture));
				}
				else
				{
					wr.WriteAttribute(sb, name, value.ToString());
				}
			}
		}
		/// <summary>
		/// With no explicit indent the items stay null-indented and so follow IndentLevel, which
		/// BeginElement has already raised by one; with indent 2 the root goes at 2 and the items
		/// at 3. The items sequence is enumerated directly and must not be null, and null strings
		/// inside it are skipped by WriteField.
		/// </summary>
		public CrystalXmlBuilder WriteElementArray(string rootName, string itemName, IEnumerable<string> items, int? indent = default)
		{
			int? tab = indent == null
				? default(int?)
				: indent.Value + 1;

			this.BeginElement(rootName, indent);
			foreach(var value in items)
			{
				this.WriteField(itemName, value, tab);
			}
			this.EndElement(rootName, indent);
			return this;
		}

		/// <summary>
		/// Opens the root element only when the first item arrives, so a null or empty sequence
		/// writes nothing; a sequence whose items are all null strings still produces an empty
		/// root, because WriteField skips them after the root is open.
		/// </summary>
		public CrystalXmlBuilder WriteElementArrayMaybe(string rootName, string itemName, IEnumerable<string> items, int? indent = default)
		{
			if (items != null)
			{
				int? tab = indent == null
					? default(int?)
					: indent.Value + 1;

				bool first = true;
				foreach(var value in items)
				{
					if (first)
					{
						this.BeginElement(rootName, indent);
						first = false;
					}
					this.WriteField(itemName, value, tab);
				}

				// first is still true only when the loop never ran, so the root was never opened
				// and must not be closed.
				if (!first)
				{
					this.EndElement(rootName, indent);
				}
			}
			return this;
		}
	}
}
