namespace Renvolia.Web.Mvc
{
	using System.Globalization;
	using System.Text;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Web;
	using Renvolia.Collections;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Web.Mvc.Views;
	using Renvolia.Web.Views;
	using JetBrains.Annotations;

	/// <summary>Helper class that contains methods for Razor sites</summary>
	[PublicAPI]
	public sealed class MvcHtmlHelper : ViewHelperBase<MvcViewContext>, IStylesHelper, IContentRenderingHelper, IScriptsHelper, IJScriptHelper
	{
		public const string DefaultStyleTagFormat = "<link href=\"{0}\" rel=\"stylesheet\" />";
		public const string DefaultScriptTagFormat = "<script type=\"text/javascript\" src=\"{0}\"></script>";

		internal static string GetContentPath(MvcViewContext viewContext, string virtualPath, bool noCache)
		{
			var resolved = UrlUtility.TranslateUriTemplate(virtualPath, viewContext.IsDebugMode);
			// When noCache is true, a "v" query parameter holding the context's RandomTag is
			// appended; otherwise no parameters are added. Callers pass DisableContentCache here,
			// so setting that property to true is what adds the tag.
			return noCache ? viewContext.GenerateContentUrl(resolved, new { v = viewContext.RandomTag }) : viewContext.GenerateContentUrl(resolved, null);
		}

		internal static IHtmlString RenderExplicit(MvcViewContext viewContext, string tagFormat, bool noCache, params string[] paths)
		{
			Contract.NotNullOrEmpty(tagFormat);
			Contract.NotNull(paths);
			// No paths render an empty string, not an empty line.
			if (paths.Length == 0)
			{
				return DspHtmlString.Empty;
			}

			var t = new StringBuilder();
			foreach (var path in paths)
			{
				var href = GetContentPath(viewContext, path, noCache);
				// tagFormat is a composite format with {0} for the URL, so any literal braces in
				// it must be doubled. The URL is inserted exactly as GenerateContentUrl returns
				// it.
				t.AppendFormat(CultureInfo.InvariantCulture, tagFormat, href);
				// Each tag ends with a newline, so N paths give N lines.
				t.AppendLine();
			}
			return DspHtmlString.Create(t.ToString());
		}

		/// <summary>Disable the cache buster</summary>
		public bool DisableContentCache { get; set; }

		#region IContentHelper...

		IHtmlString IContentRenderingHelper.RenderFormat(string tagFormat, params string[] paths)
		{
			return RenderExplicit(ViewContext, tagFormat, this.DisableContentCache, paths);
		}

		string IContentRenderingHelper.Url(string virtualPath)
		{
			return GetContentPath(ViewContext, virtualPath, this.DisableContentCache);
		}

		#endregion

		#region IStylesHelper...

		string IStylesHelper.TagFormat { get; set; }

		IHtmlString IStylesHelper.Render(params string[] paths)
		{
			// A null TagFormat falls back to the default stylesheet link format.
			return RenderExplicit(ViewContext, ((IStylesHelper) this).TagFormat ?? DefaultStyleTagFormat, this.DisableContentCache, paths);
		}

		/// <summary>Generate the HTML tag for including the specified stylesheet</summary>
		[Obsolete("Use Styles.Render(...) instead")]
		public IHtmlString Stylesheet(string href, string rel = null, object? parameters = null)
		{
			// variation of original MVC implementation,
			// to output standard conformant html and to support tilde paths.
			// see http://requestreduce.codeplex.com/SourceControl/latest#RequestReduce/Utilities/LinkHelper.cs

			if (String.IsNullOrEmpty(rel)) rel = "stylesheet";

			// look for a template in href
			href = UrlUtility.TranslateUriTemplate(href, this.ViewContext.IsDebugMode);

			// resolve links pointing to static resources
			href = ViewContext.GenerateContentUrl(href, parameters);
			// href is HTML-encoded only after the template translation and the content URL step,
			// so separators added by GenerateContentUrl are encoded too ("&" becomes "&amp;").
			return DspHtmlString.Create($"<link rel=\"{rel}\" type=\"text/css\" href=\"{HtmlEncoder.Encode(href)}\" />");
		}

		/// <summary>Returns an empty or non empty css class definition fragment</summary>
		/// <param name="css0">First css classes</param>
		/// <param name="css1">Second css classes that will be added if present</param>
		public string Css(string? css0, string? css1)
		{
			// css0 = optional, css1 = optional
			if (String.IsNullOrWhiteSpace(css0))
			{
				// Whitespace-only values count as absent, and values that are present are returned
				// untrimmed. Example: Css(" ", "b") is "b", and Css("a", "b") is "a b".
				return !String.IsNullOrWhiteSpace(css1) ? css1 : string.Empty;
			}
			else if (String.IsNullOrWhiteSpace(css1))
			{
				return css0;
			}
			return css0 + " " + css1;
		}

		/// <summary>Returns an empty or non empty css class definition fragment</summary>
		/// <param name="css">List of css classes that will be concatenated, if present</param>
		public string Css(params string?[]? css)
		{
			if (css == null || css.Length == 0) return string.Empty;
			// Null and whitespace-only entries are dropped. Css(null, "a", " ", "b") is "a b", and
			// input with only empty entries gives "".
			return String.Join(" ", css.Where(Are.NotNullOrWhiteSpace));
		}

		#endregion

		#region IScriptsHelper...

		/// <summary>Format of the tag used to render inclusions of JavaScript</summary>
		string IScriptsHelper.TagFormat{ get; set; }

		/// <summary>Generate the HTML tag(s) for including the specified script(s) file(s)</summary>
		/// <param name="paths">List of paths to the script files</param>
		/// <returns>HTML fragment that will include the scripts</returns>
		/// <remarks>The tag format used can be configured using the <see cref="IScriptsHelper.TagFormat"/> property.</remarks>
		IHtmlString IScriptsHelper.Render(params string[] paths)
		{
			// A null TagFormat falls back to the default script tag format.
			return RenderExplicit(ViewContext, ((IScriptsHelper)this).TagFormat ?? DefaultScriptTagFormat, this.DisableContentCache, paths);
		}

		/// <summary>Generate the HTML tag for including the specified script file</summary>
		/// <param name="href">Path to the script file</param>
		/// <param name="type">Format of the script (default: "text/javascript")</param>
		/// <returns>HTML fragment that will include the script</returns>
		[Obsolete("Use Scripts.Render(...) instead")]
		public IHtmlString Script(string href, string? type = null, object? parameters = null)
		{
			// variation of original MVC implementation, to support tilde paths.

			if (String.IsNullOrEmpty(type)) type = "text/javascript";

			// look for a template in href
			href = UrlUtility.TranslateUriTemplate(href, this.ViewContext.IsDebugMode);

			href = ViewContext.GenerateContentUrl(href, parameters);
			return DspHtmlString.Create($"<script type=\"{HtmlEncoder.Encode(type)}\" src=\"{HtmlEncoder.Encode(href)}\"></script>");
		}

		#endregion

		#region Ctor...

		/// <summary>Create a new helper instance</summary>
		/// <param name="context">View context that will be use for this instance</param>
		public MvcHtmlHelper([JetBrains.Annotations.NotNull] MvcViewContext context)
		:	base(context)
		{ }

		#endregion

		#region Public Methods...

		/// <summary>
		/// The string is marked as HTML with no encoding applied.
		/// </summary>
		public IHtmlString Raw(string htmlString)
		{
			return DspHtmlString.Create(htmlString);
		}

		public string Encode(string? value)
		{
			return HtmlEncoder.Encode(value);
		}

		public string Encode(object? value)
		{
			return HtmlEncoder.EncodeObject(value);
		}

		[Obsolete("Please write standard HTML code with '@Url.Action(..)' to generate links")]
		public IHtmlString ActionLink(string text, string actionName, string? controllerName = null)
		{
			// ViewContext must be an MvcControllerContext, or this cast throws
			// InvalidCastException. Only the link text is HTML-encoded here.
			return DspHtmlString.Create($"<a href=\"{ViewContext.GenerateActionUrl(actionName, controllerName, null)}\">{HtmlEncoder.Encode(text)}</a>");
		}

		/// <summary>Encode a string for safe inclusion inside a Json string literal. No quote will be added</summary>
		public IHtmlString Escape(string? text)
		{
			// No quotes are added, so the caller writes them around the result.
			return DspHtmlString.Create(JavaScriptEncoder.Encode(text, false));
		}

		/// <summary>Jsonify a CLR value as a string literal that is safe for direct inclusion inside a script</summary>
		/// <param name="value">Value to jsonify</param>
		/// <param name="settings">Optionnal Json serialization settings</param>
		/// <param name="customResolver">optional resolver used to resolve unsupported types</param>
		/// <returns>Raw html containing the result of the serialization to json</returns>
		/// <remarks>
		/// It is recommended to use <see cref="CrystalJsonSettings.JsonCompatibleLax"/> or <see cref="CrystalJsonSettings.JavaScriptIndented"/> to use JavaScript-like syntax for Json literals.<br />
		/// The output of this method MUST be inserted "as-is" in views.
		/// </remarks>
		public IHtmlString Jsonify(object? value, CrystalJsonSettings? settings = null, CrystalJsonTypeResolver? customResolver = null)
		{
			// Without settings, JavaScriptIndented is used.
			return DspHtmlString.Create(CrystalJson.Serialize(value, settings ?? CrystalJsonSettings.JavaScriptIndented, customResolver));
		}

		/// <summary>Starts an inline script block</summary>
		/// <param name="type">(optional) declared type of the script (default: "text/javascript")</param>
		/// <returns>Fragment of Html that represents the start tag of an inline script block (ex: "&lt;script type=&quot;text/javascript&quot;&gt;")</returns>
		public IHtmlString BeginScript(string? type = null)
		{
			// Only null selects the default type; an empty string renders type="".
			return type == null
				? DspHtmlString.Create("<script type=\"text/javascript\">")
				: DspHtmlString.Create("<script type=\"" + HtmlEncoder.Encode(type) + "\">");
		}

		/// <summary>Ends an inline script block</summary>
		/// <returns>Fragment of Html that represents the end tag of an inline script block (always "&lt;/script&gt;")</returns>
		public IHtmlString EndScript()
		{
			return DspHtmlString.Create("</script>");
		}

		/// <summary>Declares a JavaScript variable and assigns it a value</summary>
		/// <param name="name">Name of the variable (ex: "name")</param>
		/// <param name="value">Value of the variable (ex: 123) that will be converted to JSON</param>
		/// <returns>Script fragment that will declare the variable (ex: "var name = 123;")</returns>
		public IHtmlString Declare(string name, object? value)
		{
			return DspHtmlString.Create(MakeVariable(name, value));
		}

		/// <summary>Declares one or more JavaScript variables and assign them values</summary>
		/// <param name="variables"></param>
		/// <returns>Inline script block that declare the variables with their value</returns>
		public IHtmlString DeclareVariables(IDictionary<string, object?> variables)
		{
			Contract.NotNull(variables);
			var html = new DspHtmlStringBuilder();
			html.AppendLine("<script type=\"text/javascript\">");
			foreach(var kvp in variables)
			{
				html.AppendLine(MakeVariable(kvp.Key, kvp.Value));
			}
			html.AppendLine("</script>");
			// The builder itself is returned as the IHtmlString.
			return html;
		}

		/// <summary>Declares a JavaScript variable for all the properties of an object</summary>
		/// <param name="variables"></param>
		/// <returns>Inline script block that declare the variables with their value</returns>
		public IHtmlString DeclareVariables(object variables)
		{
			Contract.NotNull(variables);
			var html = new DspHtmlStringBuilder();
			// The CDATA markers follow "//", so JavaScript reads them as comments while XHTML
			// parsers treat the body as character data. The dictionary overload writes a plain
			// script tag instead.
			html.AppendLine("<script type=\"text/javascript\">//<![CDATA[");
			foreach (var kvp in PropertiesIndexer.GetValues(variables))
			{
				html.AppendLine(MakeVariable(kvp.Key, kvp.Value));
			}
			html.AppendLine("//]]></script>");
			return html;
		}

		/// <summary>Enconde an object as a script fragment that can be used safely inside a "&lt; script&gt;" element</summary>
		/// <param name="data">Value to convert (will be serialized as Json)</param>
		/// <returns>Raw literal script fragment that will contain the JSON string encoding of the value (ex: "{\"value\":123}")</returns>
		public IHtmlString EncodeObject(object? data)
		{
			return DspHtmlString.Create(JavaScriptEncoder.EncodeObject(data));
		}

		private static string MakeVariable(string name, object? value)
		{
			var data = JavaScriptEncoder.EncodeObject(value);
			// name is inserted verbatim, so it must already be a valid JavaScript identifier. Only
			// the value goes through JavaScriptEncoder.
			return "var " + name + " = " + data + ";";
		}

		#endregion

	}

	/// <summary>Helper class for calculating Urls</summary>
	[PublicAPI]
	public sealed class UrlHelper : HelperBase<MvcControllerContext>
	{

		public UrlHelper(MvcControllerContext context)
		: base(context)
		{ }

		/// <summary>Generates a relative URL that points to a static resource</summary>
		/// <param name="href">Local path of the file to target inside the Content folder (ex: "javascript/app/module/script.js"</param>
		/// <param name="parameters">Optional query string binding to a POCO data type to append after the url (ex: "{x=123, v='foo'}" will append "?x=123&amp;v=foo")</param>
		/// <returns>Url to the content file (ex: "/customer/content/javascript/app/module/script.js?x=123&amp;v=foo")</returns>
		public string Content(string href, object? parameters = null)
		{
			return Context.GenerateContentUrl(href, parameters);
		}

		/// <summary>Encode an Url fragment, so that the specified special characters are safe to incorporate in a query string parameter or as text in a hyperlink</summary>
		/// <param name="value">Text to encode</param>
		/// <returns>Encoded text</returns>
		public string Encode(string? value)
		{
			return UrlEncoding.EncodeData(value);
		}

		/// <summary>Generates a relative URL that points to another action handler inside the current controller</summary>
		/// <param name="actionName">Name of the action method to target (ex:"Index")</param>
		/// <param name="routeValues">Optional routing values (ex: "Index?id=1&amp;sort=age" is expressed as "{ id = 1, sort = 'age' }")</param>
		/// <returns>Url to the action handler (ex: "/customer/Index?id=1&amp;sort=age")</returns>
		public string Action(string actionName, object? routeValues = null)
		{
			return Context.GenerateActionUrl(actionName, null, routeValues);
		}

		/// <summary>Generates a relative URL that points to another action handler inside the specified controller</summary>
		/// <param name="actionName">Name of the action method to target (ex:"Details")</param>
		/// <param name="controllerName">Name of the controller to target, or null for the current one (ex: "Users")</param>
		/// <param name="routeValues">Optional routing values (ex: "Details?id=1&amp;sort=age" is expressed as "{ id = 1, sort = 'age' }")</param>
		/// <returns>Url to the action handler (ex: "/customer/users/details?id=1&amp;sort=age")</returns>
		public string Action(string actionName, string? controllerName, object? routeValues = null)
		{
			return Context.GenerateActionUrl(actionName, controllerName, routeValues);
		}

		/// <summary>Generates a relative URL that points to another action handler inside the specified controller</summary>
		/// <param name="actionName">Name of the action method to target (ex:"Details")</param>
		/// <param name="controllerName">Name of the controller to target, or null for the current one (ex: "Users")</param>
		/// <param name="applicationName">Name of the application to target (ex: "/backoffice"), or null for the current one.</param>
		/// <param name="routeValues">Optional routing values (ex: "Details?id=1&amp;sort=age" is expressed as "{ id = 1, sort = 'age' }")</param>
		/// <returns>Url to the action handler (ex: "/backoffice/users/details?id=1&amp;sort=age")</returns>
		public string Action(string actionName, string? controllerName, string? applicationName, object? routeValues = null)
		{
			return Context.GenerateActionUrl(actionName, controllerName, applicationName, routeValues);
		}

		/// <summary>Generates a relative URL that points to the current handler (with different parameters)</summary>
		/// <param name="addValues">Optional routing values (ex: "Details?id=1&amp;sort=age" is expressed as "{ id = 1, sort = 'age' }")</param>
		/// <param name="removeValues">Optional list of routing names that should be excluded from the url (as not all parameters are provided, routing values that are not specified will use the default value)</param>
		/// <returns>Url to the action handler (ex: "/backoffice/users/details?id=1&amp;sort=age")</returns>
		public string Self(object? addValues = null, string[]? removeValues = null)
		{
			// Keeps the current route values, because clearValues is false.
			return Self(false, addValues, removeValues);
		}

		/// <summary>Generates a relative URL that points to the current handler (with different parameters)</summary>
		/// <param name="clearValues">If true, only the action and controller name will be use. If false, the routing infomration for the current action (default)</param>
		/// <param name="addValues">Optional new routing values that will overwrite the current ones (ex: "Details?id=1&amp;sort=age" is expressed as "{ id = 1, sort = 'age' }")</param>
		/// <param name="removeValues">Optional list of routing values that should be excluded from the url (as not all parameters are provided, routing values that are not present will use the default value)</param>
		/// <returns></returns>
		public string Self(bool clearValues, object? addValues = null, string[]? removeValues = null)
		{
			// Order matters here. The current values come first, addValues then overwrite them,
			// and removeValues are deleted last, so a key named in both addValues and removeValues
			// ends up absent.
			var existing = Context.GetRouteValues(clearValues);

			if (addValues != null)
				PropertiesIndexer.Each(addValues, existing, (_values, key, value) => _values[key] = value);

			if (removeValues != null && removeValues.Length > 0)
			{
				foreach (var key in removeValues)
				{
					existing.Remove(key);
				}
			}

			return Context.GenerateActionUrl(".", null, existing);

		}

	}

	[DebuggerDisplay("Template={Template}, Path={PathTemplate}, Extra={ExtraTemplate}")]
	internal sealed class UrlTemplateBinder
	{
		/// <summary>
		/// Tuple keys compare by their items, so calls with the same type and the same template
		/// text share one binder.
		/// </summary>
		private static readonly QuasiImmutableCache<Tuple<Type?, string>, UrlTemplateBinder> s_urlBinders = new(null, EqualityComparer<object>.Default, null);
		public string Template { [JetBrains.Annotations.NotNull] get; private set; }
		public Type? DataType { get; private set; }

		public string PathTemplate { [JetBrains.Annotations.NotNull] get; private set; }
		public Func<object?, string[]> PathBinder { [CanBeNull] get; private set; }
		public string? ExtraTemplate { [CanBeNull] get; private set; }
		public Func<object?, string[]> ExtraBinder { [CanBeNull] get; private set; }

		public UrlTemplateBinder([JetBrains.Annotations.NotNull] string template, Type dataType)
		{
			this.Template = template;
			this.DataType = dataType;
		}

		public string Execute(object data)
		{

			string path;
			if (this.PathBinder != null)
			{
				// PathTemplate is used as a format string. A '}' outside a placeholder is copied
				// as is and makes string.Format throw FormatException.
				path = string.Format(this.PathTemplate, this.PathBinder(data));
			}
			else
			{
				path = this.PathTemplate;
			}

			string? extra;
			if (this.ExtraBinder != null)
			{
				// ExtraTemplate is never null here, because Build sets ExtraBinder only after it
				// gets a non-null template.
				extra = string.Format(this.ExtraTemplate!, this.ExtraBinder(data));
			}
			else
			{
				extra = this.ExtraTemplate;
			}

			return UrlUtility.PackQuery(path, extra);
		}

		/// <summary>
		/// Properties used by path placeholders are removed, and every other public property
		/// becomes a "Name={i}" pair in the extra query part. Example: template "/users/{Id}" with
		/// a type that has Id and Sort gives PathTemplate "/users/{0}" and ExtraTemplate
		/// "Sort={0}".
		/// </summary>
		internal UrlTemplateBinder Build()
		{
			var names = GetValues(this.DataType);
			// build path template
			this.PathTemplate = ParseTemplate(this.Template, out var pathArguments, out int qsIndex);
			// Null when the template has no placeholders. PathBinder then stays null, and Execute
			// uses PathTemplate as is.
			if (pathArguments != null)
			{
				this.PathBinder = BuildArgumentsExtractor(pathArguments, this.DataType!, qsIndex);
				names = names.Except(pathArguments);
			}
			this.ExtraTemplate = BuildQueryTemplate(names);
			if (this.ExtraTemplate != null)
			{
				this.ExtraBinder = BuildArgumentsExtractor(names.ToList(), this.DataType!, 0);
			}
			return this;
		}

		/// <summary>
		/// Rewrites each "{Name}" as a positional "{n}" and returns the names in order. qsIndex is
		/// the number of placeholders before the first '?', or -1 if there is no '?'. Example:
		/// "/users/{Id}/{Tab}?sort={Sort}" gives "/users/{0}/{1}?sort={2}", arguments [Id, Tab,
		/// Sort] and qsIndex 2. An empty template gives null with null arguments.
		/// </summary>
		internal static string ParseTemplate(string? template, out IList<string>? arguments, out int qsIndex)
		{

			if (string.IsNullOrEmpty(template))
			{
				arguments = null;
				qsIndex = -1;
				return null!;
			}

			var sb = new StringBuilder(template.Length);
			List<string>? parameters = null;
			int index = -1;

			for (int p = 0; p < template.Length; p++)
			{
				var c = template[p];
				if (c == '{')
				{
					++p;
					int start = p;
					while (p < template.Length && template[p] != '}') ++p;
					// An unclosed '{' throws. The name is everything up to the next '}'.
					if (p >= template.Length) throw new ArgumentException("Missing '}' in url template", nameof(template));

					parameters ??= [];
					sb.Append('{').Append(parameters.Count).Append('}');
					parameters.Add(template.Substring(start, p - start));
				}
				else if (c == '?' && index == -1)
				{
					index = parameters == null ? 0 : parameters.Count;
					sb.Append(c);
				}
				else
				{
					sb.Append(c);
				}
			}

			arguments = parameters;
			qsIndex = index;
			return sb.ToString();
		}

		internal static Func<object?, string[]> BuildArgumentsExtractor(IList<string> names, [JetBrains.Annotations.NotNull] Type type, int qsIndex)
		{
			// data =>
			// {
			//   T e = (T) data;
			//   return new string[] { e.Name0, e.Name1, .., e.NameN };
			// }

			var encoders = new List<System.Linq.Expressions.Expression>();

			var dataParam = System.Linq.Expressions.Expression.Parameter(typeof(object), "data");
			var resultVar = System.Linq.Expressions.Expression.Variable(type, "instance");
			var stringEncoding = System.Linq.Expressions.Expression.Constant(null, typeof(System.Text.Encoding));

			int index = 0;
			foreach (var name in names)
			{
				// Placeholders before the first '?' are path segments and use path encoding, and
				// those after it use data encoding. A qsIndex of -1 puts every placeholder in the
				// path, and 0 makes every one data, as for the extra query part.
				bool isPath = qsIndex < 0 || index < qsIndex;
				var value = System.Linq.Expressions.Expression.PropertyOrField(resultVar, name);
				if (value.Type == typeof(string))
				{
					encoders.Add(System.Linq.Expressions.Expression.Call(typeof(UrlEncoding).GetMethod(isPath ? nameof(UrlEncoding.EncodePath) : nameof(UrlEncoding.EncodeData))!, value, stringEncoding));
				}
				else
				{
					encoders.Add(System.Linq.Expressions.Expression.Call(typeof(UrlEncoding).GetMethod(isPath ? nameof(UrlEncoding.EncodePathObject) : nameof(UrlEncoding.EncodeDataObject))!, Renvolia.ExpressionExtensions.BoxToObject(value), stringEncoding));
				}
				++index;
			}

			return System.Linq.Expressions.Expression.Lambda<Func<object, string[]>>(
				System.Linq.Expressions.Expression.Block(
					new[] { resultVar },
					new System.Linq.Expressions.Expression[]
					{
						System.Linq.Expressions.Expression.Assign(resultVar, System.Linq.Expressions.Expression.TypeAs(dataParam, type)),
						System.Linq.Expressions.Expression.NewArrayInit(typeof(string), encoders),
					}
				),
				new [] { dataParam }
			).Compile();
		}

		internal static IEnumerable<string> GetValues(Type? type)
		{
			return type == null ?
				Array.Empty<string>() :
				type.GetProperties().Select(prop => prop.Name);
		}

		internal static string? BuildQueryTemplate(IEnumerable<string> arguments)
		{
			var sb = new StringBuilder();

			int i = 0;
			foreach(var name in arguments)
			{
				if (i > 0) sb.Append('&');
				sb.Append(name).Append("={").Append(i).Append('}');
				++i;
			}

			// Null when there are no arguments, so Execute skips the extra binder.
			return i == 0 ? null : sb.ToString();
		}

		public static string Bind(string? template, object? data)
		{
			// A null or empty template binds to an empty string, and data is never read.
			if (string.IsNullOrEmpty(template)) return string.Empty;

			var key = new Tuple<Type?, string>(data?.GetType(), template);
			// One binder is built for each pair of runtime data type and template, then reused.
			// For null data the type is null and there are no properties, so the template must
			// have no placeholders.
			var builder = s_urlBinders.GetOrAdd(key, static k => new UrlTemplateBinder(k.Item2!, k.Item1!).Build());
			return builder.Execute(data);
		}

	}

}
