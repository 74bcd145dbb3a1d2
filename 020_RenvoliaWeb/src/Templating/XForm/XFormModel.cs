/*
 * Builds a tree of form-field descriptions and serializes it to nested JavaScript array literals.
 * Static factories create typed nodes, and every kind except groups has its name checked.
 * StringModel adds fluent With* methods that append ValueItem entries (enum choices, rejected
 * values, patterns, option groups) to the node's lazily created Values list. Javascriptify walks a
 * node and its Children recursively, writing each node's type, attributes, values and children,
 * and ValueItem.ToScriptArray writes each entry in a matching array shape. ConvertXml runs that
 * walk into an HTML string, optionally wrapped in a script that assigns it to modelData.
 */
namespace Renvolia.Web.Templating.XForm
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Web;

	public static class XFormModel
	{

		/// <summary>
		/// These are the same strings that ValueItem.ToScriptArray writes literally as tags for the
		/// Enum, Reject, RegExp and OptGroup modes.
		/// </summary>
		public static readonly string TagEnum = "enum";
		public static readonly string TagReject = "reject";
		public static readonly string TagRegExp = "regexp";
		public static readonly string TagOptGroup = "optgroup";

		/// <summary>
		/// Adds nothing to the base; it only reports ModelType.Boolean, which Javascriptify writes
		/// in lower case as the node tag.
		/// </summary>
		public class BooleanModel : XFormModelBase<BooleanModel>
		{
			public BooleanModel(string name, IDictionary<string, object> attributes, IXFormModelNode[] children = null)
			{
				this.Name = name;
				this.Attributes = attributes;
				this.Children = children;
			}

			public override ModelType Type { get { return ModelType.Boolean; } }
		}

		public class GroupModel : XFormModelBase<GroupModel>
		{

			public GroupModel(string name, IDictionary<string, object> attributes, IXFormModelNode[] children)
			{
				this.Name = name;
				this.Children = children;
				this.Attributes = attributes;
			}

			public override ModelType Type { get { return ModelType.Group; } }

			/// <summary>
			/// This blocks the lazy value list, so WithOptGroup on a group throws
			/// NotSupportedException. Javascriptify still reads the Values property directly, so
			/// serializing a group does not throw, and Values stays null unless it is assigned.
			/// </summary>
			protected override IList<ValueItem> GetValues()
			{
				throw new NotSupportedException("XForm Groups cannot have values");
			}

		}

		/// <summary>
		/// Reports ModelType.Integer and has no value-building methods of its own.
		/// </summary>
		public class IntegerModel : XFormModelBase<IntegerModel>
		{

			public IntegerModel(string name, IDictionary<string, object> attributes, IXFormModelNode[] children = null)
			{
				this.Name = name;
				this.Attributes = attributes;
				this.Children = children;
			}

			public override ModelType Type { get { return ModelType.Integer; } }

		}

		/// <summary>
		/// Each With* call appends to the same Values list, and Javascriptify emits the entries in
		/// that call order.
		/// </summary>
		public class StringModel : XFormModelBase<StringModel>
		{

			public StringModel(string name, IDictionary<string, object> attributes = null, IXFormModelNode[] children = null)
			{
				this.Name = name;
				this.Attributes = attributes;
				this.Children = children;
			}

			public override ModelType Type { get { return ModelType.String; } }

			/// <summary>
			/// When no dictionary was passed in, GetAttributes creates a case-insensitive one, and
			/// adding a key already present there, even in another case, throws ArgumentException.
			/// When a dictionary was passed in, that dictionary is the one modified.
			/// </summary>
			public StringModel WithAttributes(string attribute, string value)
			{
				GetAttributes().Add(attribute, value);
				return this;
			}

			/// <summary>
			/// For example, WithEnum("fr", "French") later serializes as
			/// [1,'enum',French,[['value',fr]]], with both strings JavaScript-encoded.
			/// </summary>
			public StringModel WithEnum(string value, string label)
			{
				GetValues().Add(new ValueItem(ValueMode.Enum, value, label, null));
				return this;
			}

			/// <summary>
			/// The pattern is kept in Label with a null Value, because ToScriptArray writes only
			/// the label for RegExp entries.
			/// </summary>
			public StringModel WithRegexp(string pattern)
			{
				GetValues().Add(new ValueItem(ValueMode.RegExp, null, pattern, null));
				return this;
			}

			/// <summary>
			/// AddValues ignores a null sequence. The other overloads throw NullReferenceException
			/// on a null source, because foreach dereferences it.
			/// </summary>
			public StringModel WithEnum(IEnumerable<ValueItem> values)
			{
				this.AddValues(values);
				return this;
			}

			/// <summary>
			/// The source is enumerated once, and both selectors run once per item, in enumeration
			/// order.
			/// </summary>
			public StringModel WithEnum<T>(IEnumerable<T> source, Func<T, string> valueSelector, Func<T, string> labelSelector)
			{
				var values = GetValues();
				foreach (var item in source)
				{
					values.Add(new ValueItem(ValueMode.Enum, valueSelector(item), labelSelector(item), null));
				}
				return this;
			}

			/// <summary>
			/// Keys become values and dictionary values become labels, in the dictionary's
			/// enumeration order.
			/// </summary>
			public StringModel WithEnum(Dictionary<string, string> source)
			{
				var values = GetValues();
				foreach (var kvp in source)
				{
					values.Add(new ValueItem(ValueMode.Enum, kvp.Key, kvp.Value, null));
				}
				return this;
			}

			public StringModel WithEnum<T>(Dictionary<string, T> source, Func<T, string> labelSelector)
			{
				var values = GetValues();
				foreach (var kvp in source)
				{
					values.Add(new ValueItem(ValueMode.Enum, kvp.Key, labelSelector(kvp.Value), null));
				}
				return this;
			}

			/// <summary>
			/// The value is stored, but ToScriptArray writes only the label for Reject entries, so
			/// only labelSelector's result reaches the script.
			/// </summary>
			public StringModel WithReject<T>(IEnumerable<T> source, Func<T, string> valueSelector, Func<T, string> labelSelector)
			{
				var values = GetValues();
				foreach (var item in source)
				{
					values.Add(new ValueItem(ValueMode.Reject, valueSelector(item), labelSelector(item), null));
				}
				return this;
			}

			/// <summary>
			/// The rejected text is kept in Label with a null Value, which is the field that
			/// ToScriptArray serializes.
			/// </summary>
			public StringModel WithReject(string value)
			{
				GetValues().Add(new ValueItem(ValueMode.Reject, null, value, null));
				return this;
			}

			public StringModel WithReject(IEnumerable<string> source)
			{
				var values = GetValues();
				foreach (var item in source)
				{
					values.Add(new ValueItem(ValueMode.Reject, null, item, null));
				}
				return this;
			}

			/// <summary>
			/// Each keyword is the enum value, and the result of passing it through wmlizer is its
			/// label.
			/// </summary>
			public StringModel WithKeywords(string[] keywords, Func<string, string> wmlizer)
			{
				var values = GetValues();
				foreach (var keyword in keywords)
				{
					values.Add(new ValueItem(ValueMode.Enum, keyword, wmlizer(keyword), null));
				}
				return this;
			}

		}

		/// <summary>
		/// Inherits the StringModel builders. Those return StringModel, so a chained call yields
		/// the base type, not VirtualModel.
		/// </summary>
		public class VirtualModel : StringModel
		{

			public VirtualModel(string name, IDictionary<string, object> attributes, IXFormModelNode[] children = null)
				: base(name, attributes, children)
			{ }

			public override ModelType Type { get { return ModelType.Virtual; } }

		}

		/// <summary>
		/// There is no name check here. An empty params array becomes null children, so
		/// Javascriptify writes no children array for the node.
		/// </summary>
		public static GroupModel Group(string name, IDictionary<string, object> attributes = null, params IXFormModelNode[] children)
		{
			return new GroupModel(name, attributes, children.Length > 0 ? children : null);
		}

		/// <summary>
		/// The attributes object is turned into a dictionary by PropertiesIndexer.ToDictionary, and
		/// the call is forwarded to the dictionary overload.
		/// </summary>
		public static GroupModel Group(string name, object attributes, params IXFormModelNode[] children)
		{
			return XFormModel.Group(name, Serialization.PropertiesIndexer.ToDictionary(attributes), children);
		}

		/// <summary>
		/// A null or empty name throws ArgumentNullException before any node is built; children are
		/// handled as in Group.
		/// </summary>
		public static StringModel String(string name, IDictionary<string, object> attributes = null, params IXFormModelNode[] children)
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name", "The string MUST have a name !");
			return new StringModel(name, attributes, children.Length > 0 ? children : null);
		}

		/// <summary>
		/// Forwards to the dictionary overload, so the name check there still applies.
		/// </summary>
		public static StringModel String(string name, object attributes, params IXFormModelNode[] children)
		{
			return XFormModel.String(name, Serialization.PropertiesIndexer.ToDictionary(attributes), children);
		}

		/// <summary>
		/// Applies the same checks as String but builds a VirtualModel.
		/// </summary>
		public static VirtualModel Virtual(string name, IDictionary<string, object> attributes = null, params IXFormModelNode[] children)
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name", "The string MUST have a name !");
			return new VirtualModel(name, attributes, children.Length > 0 ? children : null);
		}

		public static VirtualModel Virtual(string name, object attributes, params IXFormModelNode[] children)
		{
			return XFormModel.Virtual(name, Serialization.PropertiesIndexer.ToDictionary(attributes), children);
		}

		public static BooleanModel Boolean(string name, IDictionary<string, object> attributes = null, params IXFormModelNode[] children)
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name", "The checkbox MUST have a name !");
			return new BooleanModel(name, attributes, children.Length > 0 ? children : null);
		}

		public static BooleanModel Boolean(string name, object attributes, params IXFormModelNode[] children)
		{
			return XFormModel.Boolean(name, Serialization.PropertiesIndexer.ToDictionary(attributes), children);
		}

		public static IntegerModel Integer(string name, IDictionary<string, object> attributes = null, params IXFormModelNode[] children)
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name", "The string MUST have a name !");
			return new IntegerModel(name, attributes, children.Length > 0 ? children : null);
		}

		public static IntegerModel Integer(string name, object attributes, params IXFormModelNode[] children)
		{
			return XFormModel.Integer(name, Serialization.PropertiesIndexer.ToDictionary(attributes), children);
		}

		/// <summary>
		/// Standalone entries for WithEnum(IEnumerable&lt;ValueItem&gt;) or WithOptGroup. The
		/// label-only form below leaves Value null, so no 'value' attribute is written.
		/// </summary>
		public static ValueItem Enum(string value, string label)
		{
			return new ValueItem(ValueMode.Enum, value, label, null);
		}

		public static ValueItem Enum(string label)
		{
			return new ValueItem(ValueMode.Enum, null, label, null);
		}
		/// <summary>
		/// With addTags the output is &lt;script&gt;var modelData = [tree];&lt;/script&gt;, so the
		/// tree array becomes the only element of modelData.
		/// </summary>
		public static IHtmlString ConvertXml(GroupModel model, bool addTags = false)
		{
			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer;
			if (addTags) sb.Append("<script>var modelData = [");
			Javascriptify(sb, model);
			if (addTags) sb.Append("];</script>");
			return html;
		}

		/// <summary>
		/// Writes one node as [1,type,,attributes,values,children], where type is the lower-case
		/// ModelType name and the double comma leaves the third slot empty. Example, with encoding
		/// shown schematically: a node named login with maxlength=10, one enum entry and no
		/// children gives [1,string,,[[name,login],[maxlength,10]],[[1,enum,...]]]. Values and
		/// children are written only when present, so with no values the children array takes the
		/// fifth slot.
		/// </summary>
		public static void Javascriptify(StringBuilder sb, IXFormModelNode group)
		{
			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("[1,"), group.Type.ToString().ToLowerInvariant()).Append(',');
			bool first = true;

			// The name pair, if any, opens the list. Each attribute follows as [key,value], with
			// the key encoded as a string and the value encoded through EncodeObject; first
			// decides whether '[' or ',' comes before each pair.
			if (group.Attributes != null && group.Attributes.Count > 0)
			{
				var name = group.Name;
				if (!string.IsNullOrEmpty(name))
				{
					JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append(",[").Append("['name',"), name).Append("]");
					first = false;
				}
				else
				{
					// With no name, the comma is written here and the first attribute supplies the
					// '[', so the prefix is the same ',[' as in the named case.
					sb.Append(",");
				}
				foreach (var a in group.Attributes)
				{
					if (first) { sb.Append('['); first = false; } else sb.Append(',');
					JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append('['), a.Key).Append(',').Append(JavaScriptEncoder.EncodeObject(a.Value)).Append(']');
				}
				sb.Append(']');
			}
			else
			{
				// The list holds only the name pair, or is [] when the name is null or empty. Both
				// branches write the attribute list, so it always sits in the fourth slot.
				var name = group.Name;
				if (!string.IsNullOrEmpty(name))
				{
					JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append(",[").Append("['name',"), name).Append("]");
					first = false;
				}
				else sb.Append(",[");
				sb.Append(']');
			}
			// Values is read directly, not through GetValues, so no list is created here.
			var vals = group.Values;
			if (vals != null && vals.Any())
			{
				var firstItem = true;
				foreach (var value in vals)
				{
					if (firstItem)
					{
						sb.Append(",[");
						firstItem = false;
					}
					else sb.Append(",");
					value.ToScriptArray(sb);
				}
				sb.Append(']');
			}

			var firstChild = true;
			var children = group.Children;
			if (children != null)
			{
				sb.Append(",[");
				firstChild = true;
				foreach (var child in children)
				{
					if (firstChild) firstChild = false; else sb.Append(',');
					Javascriptify(sb, child);
				}
				// When no child was written, the ',[' appended above is removed, so an empty list
				// gives the same output as null.
				if (firstChild)
				{
					sb.Length -= 2;
				}
				else sb.Append(']');
			}
			// Closes the node array opened by "[1,".
			sb.Append(']');
		}

		/// <summary>
		/// One entry in a node's Values: an enum choice, a rejected value, a pattern, or an option
		/// group whose Children hold nested entries.
		/// </summary>
		public struct ValueItem
		{
			public ValueItem(ValueMode mode, string value, string label, IList<ValueItem> children)
			{
				this.Mode = mode;
				this.Value = value;
				this.Label = label;
				// Group starts at 0 for every entry built here.
				this.Group = 0;
				this.Children = children;
			}

			public ValueMode Mode;
			public string Value;
			public string Label;
			public int Group;
			public IList<ValueItem> Children;

			/// <summary>
			/// Returns the serialized entry as an IHtmlString.
			/// </summary>
			public IHtmlString ToScriptArray()
			{
				var html = new DspHtmlStringBuilder();
				ToScriptArray(html.Buffer);
				return html;
			}

			/// <summary>
			/// The layouts, with strings encoded, are: Enum writes
			/// [1,'enum',label,[['value',value]]], or [1,'enum',label,[]] when Value is null.
			/// Reject and RegExp write [1,tag,label,[]]. OptGroup writes
			/// [1,'optgroup',,[['label',label]],[entries]], leaving the third slot empty as nodes
			/// do.
			/// </summary>
			public void ToScriptArray(StringBuilder sb)
			{
				switch (this.Mode)
				{
					case ValueMode.Enum:
						{
							JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("[1,'enum',"), Label);
							sb.Append(",[");
							if (this.Value != null)
							{
								JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("['value',"), this.Value).Append("]");
							}
							sb.Append("]]");
							break;
						}
					case ValueMode.Reject:
						{
							JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("[1,'reject',"), Label);
							sb.Append(",[]]");
							break;
						}
					case ValueMode.RegExp:
						{
							JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("[1,'regexp',"), Label);
							sb.Append(",[]]");
							break;
						}
					case ValueMode.OptGroup:
						{
							sb.Append("[1,'optgroup',,[" );
							if (this.Label != null)
							{
								JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("['label',"), Label).Append("]");
							}
							sb.Append("],[");
							// Nested entries serialize recursively, so option groups can nest;
							// with null Children the list is written as [].
							if (this.Children != null)
							{
								bool first = true;
								foreach (var item in this.Children)
								{
									if (first) first = false; else sb.Append(',');
									item.ToScriptArray(sb);
								}
							}
							sb.Append("]]");
							break;
						}
					// Any other mode throws NotSupportedException, and the message names the mode
					// and the Value.
					default:
						{
							throw new NotSupportedException(string.Format("Unsupported mode {0} in ValueItem '{1}' in XFORM Model", this.Mode.ToString(), this.Value));
						}
				}
			}
		}

	}
}
