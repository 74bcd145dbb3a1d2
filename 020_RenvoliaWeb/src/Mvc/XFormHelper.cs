/*
 * Produces the HTML and inline script that drive a client-side XFORM form from a view, keeping one
 * form's settings in the helper between calls. BeginForm records the id, submit target and
 * options, and DefineModel and DefineInstance emit the xformModel and xformInstance script
 * variables. BeginUI's constructor call reads those variables, so their output must come earlier
 * in the page. Rule methods queue rules that BeginUI serializes, so they only take effect when
 * called before it. Control methods each return a standalone script fragment and need an open
 * form, and EndForm writes the closing call and clears the open id and queued rules so another
 * form can begin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using Renvolia.Serialization;
using Renvolia.Web.Templating.XForm;

namespace Renvolia.Web.Mvc
{
	// This helper mirror the views/masterpage API of XFORM3
	//	* View mirror common.xhtml
	// 	* Masterpage mirror query_common.xhtml

	/// <summary>Helper class for integrating XForms in MVC controllers and views</summary>
	public sealed class XFormHelper
	{

		/// <summary>
		/// Rules queued by the Rule methods; BeginUI reads them and EndForm empties them, so a rule
		/// added after BeginUI never reaches the page.
		/// </summary>
		private List<XFormRule> m_rules = new List<XFormRule>();

		/// <summary>
		/// Id of the open form; null means no form is open, which BeginForm and EnsureFormIsOpened
		/// use as the open/closed flag.
		/// </summary>
		private string m_xformId;
		private bool m_fuzzy;
		private string m_csrfToken;
		private string m_onError;
		private string m_onLoadError;
		private string m_submitHref;
		private string m_submitMethod;

		#region Private Methods...

		/// <summary>
		/// Guard called by every method that emits form content; the Rule methods do not call it,
		/// so they can queue rules with no form open.
		/// </summary>
		private void EnsureFormIsOpened()
		{
			if (m_xformId == null) throw new InvalidOperationException("You must first call XForm.BeginForm(...) before being able to do that");
		}

		/// <summary>
		/// Per-helper counter behind generated ids; EndForm does not reset it, so ids stay distinct
		/// across several forms rendered by one helper.
		/// </summary>
		private int m_idCounter = 0;

		/// <summary>
		/// Pre-increments, so the first id is ID000001; D6 pads to six digits and simply shows more
		/// digits past 999999.
		/// </summary>
		private string GenerateUniqueId()
		{
			return "ID" + (++m_idCounter).ToString("D6", CultureInfo.InvariantCulture);
		}

		#endregion

		/// <summary>Called by the view to begin an XForm</summary>
		/// <param name="id">ID of the XForm</param>
		/// <param name="action">Target of the XForm form submission</param>
		/// <param name="fuzzy">True if the form is in 'fuzzy' mode (empty fields are not reported)</param>
		/// <param name="onError">JavaScript to execute on server error (or any XHR error)</param>
		/// <param name="csrfToken">CSRF token to prevent against CSRF attacks</param>
		/// <param name="onLoadError">JavaScript to execute on server error when loading the form</param>
		public IHtmlString BeginForm(string id, string action, bool fuzzy = false, string onError = null, string csrfToken = null, string onLoadError = null)
		{
			// Nesting is not supported: a second BeginForm before EndForm throws instead of
			// overwriting the open form's settings.
			if (m_xformId != null) throw new InvalidOperationException("You must close the previous with XForm.EndForm() before calling XForm.BeginForm(..) again");

			// A null or empty id is replaced by a generated one, e.g. ID000001 on a fresh helper.
			if (String.IsNullOrEmpty(id)) id = GenerateUniqueId();
			m_xformId = id;

			m_submitHref = action;
			// The submit method is fixed here; no parameter changes it.
			m_submitMethod = "POST";
			m_onError = onError;
			m_onLoadError = onLoadError;
			m_fuzzy = fuzzy;
			m_csrfToken = csrfToken;

			m_xformId = id;

			// Emits nothing; BeginForm only stores state for the later calls.
			return DspHtmlString.Empty;

		}

		/// <summary>
		/// Writes the script that constructs the global xform object from the stored settings, then
		/// registers queued rules, loads the model and starts writing the form. onError becomes an
		/// extra trailing constructor argument only when set; fuzzy is written only when true, and
		/// the CSRF token and load-error handler only when non-empty. attributes, if given, become
		/// xform.ui_default entries, one per name/value pair that PropertiesIndexer returns.
		/// </summary>
		public IHtmlString BeginUI(object attributes = null)
		{
			EnsureFormIsOpened();

			var html = new DspHtmlStringBuilder();

			var sb = html.Buffer; // to avoid multiple appends for the end tag

			sb.AppendLine("<script>");
			// The nested calls build the constructor arguments in order: id, the xformModel and
			// xformInstance variables, submit href, then method, each string passed through
			// JavaScriptEncoder.
			JavaScriptEncoder.AppendJavaScriptEncoded(
				JavaScriptEncoder.AppendJavaScriptEncoded(
					JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("xform = new XFORM("), m_xformId)
					.Append(",xformModel,xformInstance,"), m_submitHref)
				.Append(','), m_submitMethod);

			if (!String.IsNullOrEmpty(m_onError))
				JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append(','), m_onError);

			sb.AppendLine(");");

			if (m_fuzzy)
				sb.AppendLine("xform.fuzzy=true;");
			if (!String.IsNullOrEmpty(m_csrfToken))
				JavaScriptEncoder.AppendJavaScriptEncoded(sb.AppendLine("xform.csrfToken="), m_csrfToken).Append(';');
			if (!String.IsNullOrEmpty(m_onLoadError))
				JavaScriptEncoder.AppendJavaScriptEncoded(sb.AppendLine("xform.onLoadError="), m_onLoadError).Append(';');

			// Each rule renders itself through XFormRule.ToString; with none queued, no loadRules
			// call is written.
			if (m_rules != null && m_rules.Count > 0)
			{
				sb.AppendLine("var xformRules = [" + String.Join(",", m_rules.Select((r) => r.ToString())) + "];");
				sb.AppendLine("xform.loadRules(xformRules);");
			}

			// loadModel and writeStart come after the rules, so both run with the rules already
			// registered.
			sb.AppendLine("xform.loadModel();");
			sb.AppendLine("xform.writeStart();");

			// Default attributes are set after writeStart; their values go through EncodeObject
			// rather than being forced to strings.
			if (attributes != null)
			{
				sb.AppendLine("// ui elements default attributes");

				foreach (KeyValuePair<string, object> p in PropertiesIndexer.GetValues(attributes))
				{
					JavaScriptEncoder.AppendJavaScriptEncoded(sb.AppendLine("xform.ui_default["), p.Key).Append("] = ").Append(JavaScriptEncoder.EncodeObject(p.Value)).Append(";");
				}
			}

			sb.AppendLine("</script>");

			return html;
		}

		/// <summary>
		/// Only checks that a form is open and emits nothing; the closing output comes from
		/// EndForm.
		/// </summary>
		public IHtmlString EndUI()
		{
			// Unused
			EnsureFormIsOpened();
			return DspHtmlString.Empty;
		}

		/// <summary>
		/// Serializes the XML node into nested script arrays and wraps them in one more array, so
		/// modelData holds a single node entry, then creates and compiles the global xformModel. A
		/// missing id gets a generated one, which advances the shared counter.
		/// </summary>
		public IHtmlString DefineModel(XmlNode model, string id = null)
		{
			EnsureFormIsOpened();

			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer;

			// Form Model definition script
			sb.AppendLine("<script type=\"text/javascript\">//<![CDATA[");

			sb.Append("var modelData = [");
			ConvertXmlDocumentToScriptArray(sb, model);
			sb.AppendLine("];");

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("var xformModel = new XFORMModel("), id ?? GenerateUniqueId()).AppendLine(",modelData);");
			sb.AppendLine("xformModel.compile();");
			sb.AppendLine("//]]></script>");

			return html;
		}

		/// <summary>
		/// Same output as the XmlNode overload, but model is inserted as-is between the brackets,
		/// so it must already be script array text in the layout that ConvertXmlNodeToScriptArray
		/// produces.
		/// </summary>
		public IHtmlString DefineModel(IHtmlString model, string id = null)
		{
			EnsureFormIsOpened();

			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer;

			// Form Model definition script
			sb.AppendLine("<script type=\"text/javascript\">//<![CDATA[");
			sb.Append("var modelData = [").Append(model.ToHtmlString()).AppendLine("];");

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("var xformModel = new XFORMModel("), id ?? GenerateUniqueId()).AppendLine(",modelData);");
			sb.AppendLine("xformModel.compile();");
			sb.AppendLine("//]]></script>");

			return html;
		}

		/// <summary>
		/// Mirrors DefineModel for the instance data, defining the global xformInstance that
		/// BeginUI passes to the XFORM constructor.
		/// </summary>
		public IHtmlString DefineInstance(XmlNode instance, string id = null)
		{
			EnsureFormIsOpened();

			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer;

			// Instance data script
			sb.AppendLine("<script type=\"text/javascript\">//<![CDATA[");
			sb.Append("var instanceData = [");
			ConvertXmlDocumentToScriptArray(sb, instance);
			sb.AppendLine("];");

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.AppendLine("var xformInstance = new XFORMInstance("), id ?? GenerateUniqueId()).AppendLine(",instanceData);");
			sb.AppendLine("xformInstance.compile();");
			sb.AppendLine("//]]></script>");

			return html;
		}

		/// <summary>
		/// Queues a set rule fired on the on event (submit by default) when the when expression
		/// holds. Like the other Rule methods it returns empty markup, and BeginUI must run
		/// afterwards for the rule to be written.
		/// </summary>
		public IHtmlString RuleSet(string when, string @ref, string value, string on = "submit")
		{
			m_rules.Add(new XFormRule(on, when, "set", @ref, value));
			return DspHtmlString.Empty;
		}

		/// <summary>
		/// clear and delete use the four-argument XFormRule constructor, so Value stays null; set,
		/// calculate and execute pass a value.
		/// </summary>
		public IHtmlString RuleClear(string when, string @ref, string on = "submit")
		{
			m_rules.Add(new XFormRule(on, when, "clear", @ref));
			return DspHtmlString.Empty;
		}

		public IHtmlString RuleDelete(string when, string @ref, string on = "submit")
		{
			m_rules.Add(new XFormRule(on, when, "delete", @ref));
			return DspHtmlString.Empty;
		}

		public IHtmlString RuleCalculate(string when, string @ref, string value, string on = "submit")
		{
			m_rules.Add(new XFormRule(on, when, "calculate", @ref, value));
			return DspHtmlString.Empty;
		}

		public IHtmlString RuleExecute(string when, string @ref, string value, string on = "submit")
		{
			m_rules.Add(new XFormRule(on, when, "execute", @ref, value));
			return DspHtmlString.Empty;
		}

		/// <summary>
		/// Writes the closing writeEnd call and resets state; after this, BeginForm can open a new
		/// form and the control methods throw until it does.
		/// </summary>
		public IHtmlString EndForm()
		{
			EnsureFormIsOpened();
			var html = new DspHtmlStringBuilder();
			html.Buffer.AppendLine("<script>xform.writeEnd();</script>");
			m_xformId = null;
			m_rules.Clear();

			return html;
		}

		/// <summary>
		/// Returns the bare array text for one node, the same text DefineModel embeds, for callers
		/// that build the model markup themselves, e.g. to pass to the IHtmlString overload.
		/// </summary>
		static public string ConvertXmlNodeToScriptArray(XmlNode model, string id = null)
		{
			var sb = new StringBuilder();

			ConvertXmlDocumentToScriptArray(sb, model);

			return sb.ToString();
		}

		/// <summary>
		/// Recursively writes a node as [1, name, text, attributes, children]. The text slot is
		/// filled only when the node has a direct text child; otherwise it is left empty between
		/// two commas. Attributes are always written as a list of [name, value] pairs, possibly
		/// empty. Non-element children are skipped. Example: for &lt;a x="1"&gt;hi&lt;/a&gt;, the
		/// text slot holds hi, the attribute list holds one pair, and there is no children slot
		/// because the only child is text.
		/// </summary>
		private static void ConvertXmlDocumentToScriptArray(StringBuilder sb, XmlNode node)
		{
			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("[1,"), node.Name).Append(',');
			// null when there are no child nodes, which skips both the text check and the children
			// block.
			var childs = node.HasChildNodes ? node.ChildNodes.Cast<XmlNode>() : null;

			// Text content

			if (childs != null && childs.Any((n) => n.NodeType == XmlNodeType.Text))
			{
				JavaScriptEncoder.AppendJavaScriptEncoded(sb, node.InnerText);
			}

			// Attributes

			bool sep = true;
			// sep stays true until the first item is written, so commas go only between items.
			sb.Append(",[");
			foreach (XmlAttribute attr in node.Attributes)
			{
				if (!sep)
					sb.Append(',');
				sep = false;
				JavaScriptEncoder.AppendJavaScriptEncoded(JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append('['), attr.Name).Append(','), attr.Value).Append(']');
			}
			sb.Append(']');

			// Children

			if (childs != null)
			{
				sb.Append(",[");
				sep = true;
				foreach (XmlNode child in childs.Where((n) => n.NodeType == XmlNodeType.Element))
				{
					if (!sep)
						sb.Append(',');
					sep = false;
					ConvertXmlDocumentToScriptArray(sb, child);
				}
				// This is why the children slot can be absent even when the node has child nodes,
				// e.g. text only.
				if (sep)
				{ // No element children
					sb.Length -= 2; // remove children XML and previous comma
				}
				else
				{
					sb.Append(']');
				}
			}

			// Close node
			sb.Append(']');
		}

		public IHtmlString CheckBox(string @ref, object attributes = null)
		{
			EnsureFormIsOpened();
			return CreateCheckBoxControl(@ref, attributes);
		}

		/// <summary>
		/// Shared layout of the control builders: constructor(null, ref, [['REF', ref], [KEY,
		/// value]...]). Attribute names are upper-cased with the invariant culture, so Maxlength
		/// becomes MAXLENGTH, and values go through EncodeObject.
		/// </summary>
		private IHtmlString CreateCheckBoxControl(string @ref, object attributes)
		{
			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer; // to avoid multiple appends for the end tag

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("<script>new XFORMSUICheckBox2(null,"), @ref).Append(",[");

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("['REF',"), @ref).Append(']');

			foreach (KeyValuePair<string, object> p in PropertiesIndexer.GetValues(attributes))
			{
				JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append(",["), p.Key.ToUpperInvariant()).Append(',').Append(JavaScriptEncoder.EncodeObject(p.Value)).Append(']');
			}
			sb.Append("]").AppendLine(");</script>");

			return html;
		}

		/// <summary>
		/// TextBox and Secret share CreateTextBoxControl and differ only in its final boolean
		/// argument.
		/// </summary>
		public IHtmlString TextBox(string @ref, object attributes = null)
		{
			EnsureFormIsOpened();
			return CreateTextBoxControl(@ref, attributes, false);
		}

		public IHtmlString Label(string @ref, object attributes = null)
		{
			EnsureFormIsOpened();
			return CreateLabelControl(@ref, attributes);
		}

		private IHtmlString CreateLabelControl(string @ref, object attributes)
		{
			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer; // to avoid multiple appends for the end tag

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("<script>new XFORMSUIXLabel2(null,"), @ref).Append(",[");

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("['REF',"), @ref).Append(']');

			foreach (KeyValuePair<string, object> p in PropertiesIndexer.GetValues(attributes))
			{
				JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append(",["), p.Key.ToUpperInvariant()).Append(',').Append(JavaScriptEncoder.EncodeObject(p.Value)).Append(']');
			}
			sb.Append("]").AppendLine(");</script>");

			return html;
		}

		/// <summary>
		/// Unlike TextBox, attributes has no default value here and must be passed.
		/// </summary>
		public IHtmlString Secret(string @ref, object attributes)
		{
			EnsureFormIsOpened();
			return CreateTextBoxControl(@ref, attributes, true);
		}

		/// <summary>
		/// Hidden controls take no attributes; the list holds only the REF pair.
		/// </summary>
		public IHtmlString Hidden(string @ref)
		{
			EnsureFormIsOpened();
			return CreateHiddenControl(@ref);
		}

		private IHtmlString CreateHiddenControl(string @ref)
		{
			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer;

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("<script>new XFORMSUIHidden(null,"), @ref).Append(",[");

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("['REF',"), @ref).Append("]]").AppendLine(");</script>");

			return html;
		}

		/// <summary>
		/// The argument after the attribute list is true only when called from Secret.
		/// </summary>
		private IHtmlString CreateTextBoxControl(string @ref, object attributes, bool secret)
		{
			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer;

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("<script>new XFORMSUITextBox(null,"), @ref).Append(",[");

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("['REF',"), @ref).Append(']');

			foreach (KeyValuePair<string, object> p in PropertiesIndexer.GetValues(attributes))
			{
				JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append(",["), p.Key.ToUpperInvariant()).Append(',').Append(JavaScriptEncoder.EncodeObject(p.Value)).Append(']');
			}

			sb.Append("],")
				.Append(secret ? "true" : "false")
				.AppendLine(");</script>");

			return html;
		}

		public IHtmlString SelectOne(string @ref, object attributes = null)
		{
			EnsureFormIsOpened();
			return CreateSelectControl(@ref, attributes);
		}

		/// <summary>
		/// Same layout as the text box, with the trailing argument always false.
		/// </summary>
		private IHtmlString CreateSelectControl(string @ref, object attributes)
		{
			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer;

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("<script>new XFORMSUISelect(null,"), @ref).Append(",[");
			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("['REF',"), @ref).Append(']');

			foreach (KeyValuePair<string, object> p in PropertiesIndexer.GetValues(attributes))
			{
				JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append(",["), p.Key.ToUpperInvariant()).Append(',').Append(JavaScriptEncoder.EncodeObject(p.Value)).Append(']');
			}

			sb.Append("],false").AppendLine(");</script>");

			return html;
		}

		public IHtmlString XTable(string id, string @ref, object attributes, params IHtmlString[] columns)
		{
			EnsureFormIsOpened();
			return CreateXTableControl(id, @ref, attributes, columns);
		}

		/// <summary>
		/// Opens a script that assigns the global curxtable and writes its constructor with ID, REF
		/// and upper-cased attributes. It then inlines each column between enterRow and leaveRow,
		/// calls writeEnd and closes the script. Columns are copied verbatim, so each must be bare
		/// script such as XCol's output, with no script tags of its own.
		/// </summary>
		private IHtmlString CreateXTableControl(string id, string @ref, object attributes, params IHtmlString[] columns)
		{
			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer;

			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("<script>var curxtable = new XFORMSUIXTable(null,"), @ref).Append(",[");
			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("['ID',"), id).Append("]");
			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append(",['REF',"), @ref).Append(']');

			foreach (KeyValuePair<string, object> p in PropertiesIndexer.GetValues(attributes))
			{
				// Unlike the other controls, attribute values here are converted with ToString and
				// encoded as strings rather than passed through EncodeObject.
				JavaScriptEncoder.AppendJavaScriptEncoded(JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append(",["), p.Key.ToUpperInvariant()).Append(','), p.Value.ToString()).Append(']');
			}

			sb.Append("]").AppendLine(");");

			sb.AppendLine("curxtable.enterRow();");

			foreach (var xcol in columns)
			{
				sb.Append(xcol.ToHtmlString());
			}

			sb.AppendLine("curxtable.leaveRow();");
			sb.AppendLine("curxtable.writeEnd();");
			sb.AppendLine("</script>");

			return html;
		}

		public IHtmlString XAddItem(string id, string imgUrl, string label = null, string onClick = null, bool disabled = false)
		{
			EnsureFormIsOpened();
			return CreateXAddItem(id, imgUrl, label, onClick, disabled);
		}

		/// <summary>
		/// Emits a one-row table with an icon cell and a label cell, both links calling
		/// manageAddItem with the id. g_addItems is created once per page and records whether this
		/// id starts enabled or disabled.
		/// </summary>
		private IHtmlString CreateXAddItem(string id, string imgUrl, string label = null, string onClick = null, bool disabled = false)
		{
			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer;
			sb.AppendLine("<script>var g_addItems = g_addItems || new Array();</script>");

			sb.AppendLine("<table cellpadding=\"0\" cellspacing=\"0\" class=\"x-add-item\">");
			sb.AppendLine("<tr class=\"row\">");

			//NOTE: img id must match what is done in XFORM3 SceUIXAddItem
			sb.AppendLine("<td>");
			// disabled selects the string stored for the id here and, below, the link class
			// link_disabled instead of link.
			JavaScriptEncoder.AppendJavaScriptEncoded(JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("<script>g_addItems["), id).Append("] = "), disabled ? "disabled" : "enabled").AppendLine(";</script>");
			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("<a href=\"#\" onclick=\"manageAddItem("), id).AppendLine(");return false;\">");
			sb.Append("<img src=\"").Append(HttpUtility.HtmlAttributeEncode(imgUrl)).Append("\" border=\"0\" width=\"16px\" height=\"16px\" id=\"add_item_").Append(HttpUtility.HtmlAttributeEncode(id)).AppendLine("_img\" alt=\"+\"/>");
			sb.AppendLine("</a>");
			sb.AppendLine("</td>");
			sb.AppendLine("<td>");
			// onClick, when set, runs after manageAddItem and before return false inside the same
			// onclick attribute.
			JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append("<a class=\"link").Append(disabled ? "_disabled\"" : "\"").Append(" href=\"#\" onclick=\"manageAddItem("), id).Append(")").Append(!String.IsNullOrEmpty(onClick) ? ";" + onClick : "").Append(";return false;\"").Append(" id=\"add_item_").Append(HttpUtility.HtmlAttributeEncode(id)).Append("_link\">");

			// The label is HTML-encoded; with no label, the link has no text.
			if (!String.IsNullOrEmpty(label)) sb.Append(HttpUtility.HtmlEncode(label));

			sb.AppendLine("</a>");
			sb.AppendLine("</td>");
			sb.AppendLine("</tr>");
			sb.AppendLine("</table>");
			return html;
		}

		public IHtmlString XCol(XcolType type, object attributes)
		{
			EnsureFormIsOpened();
			return CreateXCol(type, attributes);
		}

		/// <summary>
		/// Emits an XFORMSXTableCol(...) call without script tags, meant to be passed as a column
		/// to XTable. Arguments go in order: id, ref, type marker, label, type-specific data, then
		/// width, row span, column span, class and align.
		/// </summary>
		private IHtmlString CreateXCol(XcolType type, object attributes)
		{
			var html = new DspHtmlStringBuilder();
			var sb = html.Buffer;

			// Attributes are read from this dictionary under the names Id, Ref, Label, Src,
			// SrcDisabled, OnClick, Width, RowSpan, ColSpan, Class and Align.
			var values = PropertiesIndexer.ToDictionary(attributes, null);

			sb.Append("XFORMSXTableCol(");

			// A missing Id takes a generated one, which advances the same counter used for form
			// and model ids.
			if (values.ContainsKey("Id"))
				JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Id"].ToString()).Append(',');
			else
				JavaScriptEncoder.AppendJavaScriptEncoded(sb, GenerateUniqueId()).Append(',');

			if (values.ContainsKey("Ref"))
				JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Ref"].ToString()).Append(',');
			else
				sb.Append("'',");


			// Down and Up differ only in their marker, v or ^. Both pass [src, srcDisabled,
			// onClick], where a missing Src leaves an empty slot and the other two default to
			// empty strings.
			switch (type)
			{
				case XcolType.Down:
					sb.Append("'v',");

					if (values.ContainsKey("Label"))
						JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Label"].ToString()).Append(',');
					else
						sb.Append("'',");

					sb.Append('[');

					if (values.ContainsKey("Src"))
						JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Src"].ToString());

					sb.Append(',');

					if (values.ContainsKey("SrcDisabled"))
						JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["SrcDisabled"].ToString());
					else
						sb.Append("''");

					sb.Append(',');

					if (values.ContainsKey("OnClick"))
						JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["OnClick"].ToString());
					else
						sb.Append("\"\"");

					sb.Append("]");
					break;
				case XcolType.Up:
					sb.Append("'^',");

					if (values.ContainsKey("Label"))
						JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Label"].ToString()).Append(',');
					else
						sb.Append("'',");


					sb.Append('[');

					if (values.ContainsKey("Src"))
						JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Src"].ToString());

					sb.Append(',');

					if (values.ContainsKey("SrcDisabled"))
						JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["SrcDisabled"].ToString());
					else
						sb.Append("''");

					sb.Append(',');

					if (values.ContainsKey("OnClick"))
						JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["OnClick"].ToString());
					else
						sb.Append("\"\"");

					sb.Append("]");

					break;
				// Delete passes Src directly instead of an array and reads it without a
				// ContainsKey check, so it expects Src to be supplied.
				case XcolType.Delete:
					sb.Append("'X',");

					if (values.ContainsKey("Label"))
						JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Label"].ToString()).Append(',');
					else
						sb.Append("'',");

					JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Src"].ToString());
					break;
				// SelectOne passes an array starting with TYPE, then every attribute upper-cased,
				// including Id, Ref and Label, which also appear as positional arguments.
				case XcolType.SelectOne:
					sb.Append("'selectOne',");

					if (values.ContainsKey("Label"))
						JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Label"].ToString()).Append(',');
					else
						sb.Append("'',");

					sb.Append('[');
					sb.Append("['TYPE','selectOne']");

					foreach (var keyValue in values)
					{
						JavaScriptEncoder.AppendJavaScriptEncoded(JavaScriptEncoder.AppendJavaScriptEncoded(sb.Append(",["), keyValue.Key.ToUpperInvariant()).Append(','), keyValue.Value.ToString()).Append(']');
					}

					sb.Append(']');
					break;

				// Any other XcolType value throws.
				default:
					throw new ArgumentOutOfRangeException("type", type, "Unsupported XCol type");
			}

			sb.Append(',');

			// Width adds an argument only when present; RowSpan and ColSpan default to '1', and
			// Class and Align default to empty strings.
			if (values.ContainsKey("Width"))
				JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Width"].ToString()).Append(',');

			if (values.ContainsKey("RowSpan"))
				JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["RowSpan"].ToString()).Append(',');
			else
				sb.Append("'1'").Append(',');

			if (values.ContainsKey("ColSpan"))
				JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["ColSpan"].ToString()).Append(',');
			else
				sb.Append("'1'").Append(',');

			if (values.ContainsKey("Class"))
				JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Class"].ToString()).Append(',');
			else
				sb.Append("''").Append(',');

			if (values.ContainsKey("Align"))
				JavaScriptEncoder.AppendJavaScriptEncoded(sb, values["Align"].ToString());
			else
				sb.Append("''");

			sb.AppendLine(");");

			return html;
		}

	}

}
