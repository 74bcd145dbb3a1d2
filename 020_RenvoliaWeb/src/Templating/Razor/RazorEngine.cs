using System;
using System.Collections.Generic;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Threading;
using Renvolia;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Runtime;
using Renvolia.Serialization;
using Renvolia.Threading;
using Renvolia.Tools;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using NodaTime;
using System.Web.Razor;
using System.Web.Razor.Generator;
using System.Web.Razor.Parser;
using Renvolia.Serialization.Json;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Profiling;
using Renvolia.Web.Mvc.Razor;
using Renvolia.Web.Views;
using Microsoft.CSharp;
using Renvolia.IO;
using Renvolia.IO.Hashing;

namespace Renvolia.Web.Templating.Razor
{
	public class RazorEngine : IDisposable
	{

		#region Configuration...

		internal const string DefaultCompiledViewsNamespace = "_Runtime.Razor.Views";
		internal const string DefaultPagePrefix = "Pages.";
		internal const string DefaultLayoutPrefix = "Layouts.";
		internal const string DefaultTemplateTypeName = "Renvolia.Web.Mvc.Razor.RazorViewPage";

		/// <summary>List of namespaces that are referenced in all generated templates</summary>
		internal static readonly ReadOnlyCollection<string> DefaultNamespaces = new List<string>
		{
			"System",
			"System.Collections.Generic",
			"System.Dynamic",
			"System.Globalization",
			"System.IO",
			"System.Linq",
			"System.Net",
			"System.Text",

			"Renvolia.Collections",
			"Renvolia.Configuration",
			"Renvolia.Diagnostics.Contracts",
			"Renvolia.Diagnostics.Logging",
			"Renvolia.Injection",
			"Renvolia.Serialization.Json",
			"Renvolia.Tools",
			"Renvolia.Web",
			"Renvolia.Web.Hosting",
			"Renvolia.Web.Hosting.Authentication",
			"Renvolia.Web.Hosting.Profiling",
			"Renvolia.Web.Mvc",
			"Renvolia.Web.Mvc.Razor",
			"Renvolia.Web.Templating",
			"Renvolia.Web.Templating.Razor",
			"Renvolia.Web.Templating.XForm"
		}.AsReadOnly();

		/// <summary>List of assemblies that are referenced when compiling the generated templates</summary>
		internal static readonly ReadOnlyCollection<Assembly> DefaultReferences = new List<Assembly>
		{
			typeof (System.Uri).Assembly,
			typeof (System.Linq.Queryable).Assembly,
			typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly,
			typeof (Renvolia.Injection.ServiceCollection).Assembly,
			typeof (Renvolia.Serialization.Json.JsonValue).Assembly,
			typeof (Renvolia.Tools.KTL).Assembly
		}.AsReadOnly();

		/// <summary>Generator of unique class and namespace names</summary>
		internal static readonly Func<string, bool, string> DefaultUniqueClassNameGenerator = (name, isLayout) => (isLayout ? DefaultLayoutPrefix : DefaultPagePrefix) + Guid.NewGuid().ToString().Replace('-', '_');

		/// <summary>Converts the virtual path of a template into a valid class name</summary>
		internal static readonly Func<string, bool, string> DefaultTemplateNameConverter = (name, isLayout) =>
		{
			if (name.StartsWith("~/", StringComparison.Ordinal)) name = name.Substring(2);

			// Dots are turned into underscores before the path separators become dots. In the
			// other order, the separators would be lost as well. Example:
			// "~/Views/home-page.cshtml" gives "Pages.Views.home_page_cshtml".
			name = name
				.Replace('-', '_')
				.Replace('.', '_')
				;
			name = name
				.Replace('/', '.')
				.Replace('\\', '.')
				;
			return (isLayout ? DefaultLayoutPrefix : DefaultPagePrefix) + name;
		};

		/// <summary>
		/// Generated code calls these member names on the template base class, so renaming those
		/// members means changing them here too.
		/// </summary>
		private static readonly GeneratedClassContext DefaultClassContext = new GeneratedClassContext(
			executeMethodName: GeneratedClassContext.DefaultExecuteMethodName,
			writeMethodName: GeneratedClassContext.DefaultWriteMethodName,
			writeLiteralMethodName: GeneratedClassContext.DefaultWriteLiteralMethodName,
			writeToMethodName: "WriteTo",
			writeLiteralToMethodName: "WriteLiteralTo",
			templateTypeName: typeof(HelperResult).FullName,
			defineSectionMethodName: "DefineSection",
			beginContextMethodName : "BeginContext",
			endContextMethodName : "EndContext"
		)
		{
			ResolveUrlMethodName = "Href",
		};

		/// <summary>Tracks if the engine has already been warmed up</summary>
		private static bool WarmedUp = false;

		/// <summary>Pre-Jit all types that will used at runtime, and optionally compiles roslyn so that it will be faster during the first request</summary>
		/// <param name="preCompile">If true, pre-compile Roslyn, which avoid the first call to be slow (usually more than one seconds!)</param>
		public static void Warmup(bool preCompile = false)
		{
			if (!WarmedUp)
			{
				WarmedUp = true;

				PlatformHelpers.PreJit(new[]
				{
					typeof (RazorEngine),

					typeof (MvcCSharpRazorCodeParser),

					typeof (RazorTemplateBase),
					typeof (RazorCompiledTemplate),
					typeof (AnonymousTypeDynamicHelper)
				});

				if (preCompile)
				{ // pre-run some dummy roslyn code
					// The emit result is not inspected. The call only serves to load and JIT the
					// compiler code paths.
					var src = CSharpSyntaxTree.ParseText("namespace RoslynWarmup; { using System; public class RoslynWarmupClass {  } }", new CSharpParseOptions(LanguageVersion.CSharp6, DocumentationMode.None, SourceCodeKind.Regular, new[] {"TRACE", "DEBUG"}));
					var comp = CSharpCompilation.Create("RoslynWarmupAssembly", new[] { src });
					using (var ms = new MemoryStream())
					{
						comp.Emit(ms);
					}
				}
			}
		}

		/// <summary>List of explicit namespace references</summary>
		private readonly HashSet<string> m_namespaces = new HashSet<string>(DefaultNamespaces);
		/// <summary>List of explicit assembly references</summary>
		private readonly HashSet<Assembly> m_references = new HashSet<Assembly>(DefaultReferences);

		/// <summary>Set of namespaces added to all compiled templates</summary>
		public ISet<string> Namespaces
		{
			get { return m_namespaces; }
		}

		/// <summary>Set of assemblies added to all compiled templates</summary>
		public ISet<Assembly> References
		{
			get { return m_references; }
		}

		/// <summary>Default namespace used to compile the templates</summary>
		public string DefaultNamespace { get; set; }

		/// <summary>Custom type name</summary>
		public string TemplateTypeName { get; set; }

		/// <summary>If true, saves the source code of compiled templates</summary>
		public bool KeepSourceCode { get; set; }

		/// <summary>If true, allows the use of the &quot;@include "TemplateName"&quot; directive. This is false by default for security reasons !</summary>
		public bool AllowIncludes { get; set; }

		/// <summary>Culture used for formatting and parsing</summary>
		public CultureInfo Culture { get; set; }

		/// <summary>Func used to generate class names from a template name</summary>
		public Func<string, bool, string> ClassNameGenerator { get; set; }

		/// <summary>Func called to find templates and determine the full path to them</summary>
		public Func<RazorTemplateLookup, CancellationToken, bool> Finder { get; set; }

		/// <summary>Func called to resolve a template from its fullpath</summary>
		public Func<string, string, CancellationToken, TextReader> Resolver { get; set; }

		/// <summary>Func called to validate if a template is still valid</summary>
		public Func<string, string, DateTime, CancellationToken, bool> Validator { get; set; }

		/// <summary>Profiling level</summary>
		public DspProfilingMode ProfilingMode { get; set; }

		/// <summary>If true, compile the templates in debug mode by default</summary>
		public bool DefaultDebugCompilation { get; set; }

		/// <summary>Called just before the generated source code of a template is compiled</summary>
		public Action<RazorCompiledTemplate, GeneratorResults> OnRazorCodeParsed { get; set; }

		/// <summary>Called right after the source code of a template has been generated</summary>
		public Func<RazorCompiledTemplate, string, string> OnSourceCodeGenerated { get; set; }

		/// <summary>Called right after the template has been compiled to IL</summary>
		public Action<RazorCompiledTemplate> OnTemplateCompiled { get; set; }

		#endregion

		#region Cache Templates...

		/// <summary>Cache maps for compiled templates</summary>
		private readonly Dictionary<string, RazorCompiledTemplate> m_compiledCache = new Dictionary<string, RazorCompiledTemplate>();

		/// <summary>Global lock that protects the compiled cache</summary>
		private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

		#endregion

		public RazorEngine()
		{
			this.DefaultNamespace = DefaultCompiledViewsNamespace;
			this.ClassNameGenerator = DefaultTemplateNameConverter;
			this.Culture = CultureInfo.InvariantCulture;
		}

		/// <summary>Creates a new isolated razor scripting runtime</summary>
		public RazorEngine(Func<string, string, CancellationToken, TextReader> resolver)
			: this()
		{
			// The name is handed to Accept unchanged; no other locations are searched here.
			this.Finder = (context, ct) => context.Accept(context.Name);
			this.Resolver = resolver;
		}

		/// <summary>Renders a template into the HTML body of a mail message</summary>
		public void RenderMail<TModel>(string name, TModel model, IServiceProvider provider, MailMessage mail, string culture, string oemCode, CancellationToken ct)
		{
			Contract.NotNull(name, nameof(name));
			Contract.NotNull(provider, nameof(provider));
			Contract.NotNull(mail, nameof(mail));
			ct.ThrowIfCancellationRequested();

			// These mail settings are applied before rendering, so they stay set even when
			// rendering throws. Body is assigned only on success.
			mail.IsBodyHtml = true;
			mail.BodyEncoding = Encoding.UTF8;
			mail.SubjectEncoding = Encoding.UTF8;

			using (var output = new ChunkedStringWriter(this.Culture ?? CultureInfo.InvariantCulture))
			{
				var template = GetTemplate(name, ct: ct);
				this.ExecuteTemplate<RazorMailTemplate<TModel>>(template, output, (page) =>
				{
					page.Setup(this, model, provider, mail, culture, oemCode, ct);
				}, ct);
				mail.Body = output.ToString();
			}
		}

		public ReportParts RenderReport<TModel>(string name, TModel model, IServiceProvider provider, string culture, string applicationWml, string oem, DateTimeZone dateTimeZone, string urlBase, CancellationToken ct)
		{
			Contract.NotNull(name, nameof(name));
			Contract.NotNull(provider, nameof(provider));
			ct.ThrowIfCancellationRequested();

			ReportParts parts = default(ReportParts);
			using (var output = new ChunkedStringWriter(this.Culture ?? CultureInfo.InvariantCulture))
			{ // render the content first
				var template = GetTemplate(name, ct: ct);
				using (var page = CreateTemplateInstance<RazorReportPage<TModel>>(template))
				{ // allocate a page for the rendering

					try
					{
						page.Setup(this, model, provider, culture, applicationWml, oem, dateTimeZone, urlBase, ct);
						page.ExecutePageHierarchy(output, ct);
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						bool treated;
						var treatedException = page.OnUnhandledException(ex, out treated);
						if (!treated)
						{ // rethrow
							// A bare throw keeps the original stack trace when the handler returns
							// nothing or the same exception. A different exception replaces it.
							if (treatedException == null || ReferenceEquals(treatedException, ex))
							{
								throw;
							}
							throw treatedException;
						}
					}
					// Also reached when OnUnhandledException marked the error as treated, so the
					// parts may hold partial output.
					parts.Main = output.ToString();
					// Sections are read only after ExecutePageHierarchy, since the page defines
					// them while it runs. The page must still be alive here, which is why
					// ExecuteTemplate is not used. Missing sections are allowed.
					parts.Header = page.RenderSection("Header", required: false).ToHtmlString();
					parts.Footer = page.RenderSection("Footer", required: false).ToHtmlString();
				}
			}
			return parts;
		}

		/// <summary>Holds the different parts of a Report's layout</summary>
		public struct ReportParts
		{
			/// <summary>Main page</summary>
			public string Main;
			/// <summary>Header of the page for each print job</summary>
			public string Header;
			/// <summary>Footer of the page for each print job</summary>
			public string Footer;
		}

		internal void RenderReportPartial<TModel>(string name, ViewDataDictionary viewData, TModel model, TextWriter writer, IServiceProvider provider, string culture, string applicationWml, string oem, DateTimeZone dateTimeZone, string urlBase, CancellationToken ct)
		{
			var template = GetTemplate(name, ct: ct);
			this.ExecuteTemplate<RazorReportPage<TModel>>(template, writer, (page) =>
			{
				page.Setup(this, model, provider, culture, applicationWml, oem, dateTimeZone, urlBase, ct);
				// Assigned after Setup, so this ViewData is the one in effect during execution.
				page.ViewData = viewData;
			}, ct);
		}

		#region Finding / Loading / Building Templates ...

		/// <summary>Load and compile a template</summary>
		/// <param name="name">Name of the template (should be unique)</param>
		/// <param name="finder">Lamba used to find the path of a template</param>
		/// <param name="resolver">Lambda used to resolve the fullpath of a template and open it</param>
		/// <param name="validator">Lambda called to validate if a template in the cache is still up to date. Default is null, which means that cached templates will never change</param>
		/// <param name="isLayout">If true, the template is a master layout page</param>
		/// <param name="ct">Cancellation token</param>
		/// <param name="profiler">Profiler used to record timings</param>
		/// <returns>Compiled version of the template</returns>
		public RazorCompiledTemplate GetTemplate(string name, Func<RazorTemplateLookup, CancellationToken, bool> finder = null, Func<string, string, CancellationToken, TextReader> resolver = null, Func<string, string, DateTime, CancellationToken, bool> validator = null, bool isLayout = false, CancellationToken ct = default(CancellationToken), IProfiler profiler = null)
		{
			Contract.NotNullOrEmpty(name, nameof(name));
			ct.ThrowIfCancellationRequested();

			finder = finder ?? this.Finder ?? throw ThrowHelper.ArgumentNullException(nameof(finder));
			resolver = resolver ?? this.Resolver ?? throw ThrowHelper.ArgumentNullException(nameof(resolver));
			validator = validator ?? this.Validator;

			// do we have it in the cache ?
			RazorCompiledTemplate template;
			var context = new RazorTemplateLookup { Engine = this, Name = name, IsLayout = isLayout, Cancellation = ct, Profiler = profiler, SearchedPaths = new List<string>() };
			// The error message lists every path the finder recorded in SearchedPaths.
			if (!finder.Invoke(context, ct) || string.IsNullOrEmpty(context.ViewPath))
				throw new InvalidOperationException("The specified " + (isLayout ? "Layout" : "View") + " '" + name + "' could not be found after looking in: " + string.Join(", ", context.SearchedPaths));

			string templatePath = context.ViewPath;

			// Try to grab from the compiled cache
			using (this.m_lock.GetReadLock())
			{
				this.m_compiledCache.TryGetValue(templatePath, out template);
			}

			if (template != null)
			{
				// Without a validator, a cached template is kept until the engine is disposed. The
				// validator gets CompileTimeUtc, which is taken before the source is read.
				if (validator != null && !validator(name, templatePath, template.CompileTimeUtc, ct))
				{ // no not valid anymore
					using (m_lock.GetWriteLock())
					{
						this.m_compiledCache.Remove(templatePath);
					}
					template = null;
				}
			}
			if (template != null)
			{ // return the cached template
				return template;
			}

			// Compilation runs outside the lock, so concurrent misses on the same path may each
			// compile, and the last one stored wins.
			ct.ThrowIfCancellationRequested();

			// load the content of the template
			var timeUtc = DateTime.UtcNow;
			using (var source = resolver(name, templatePath, ct))
			{
				if (source == null)
				{
					throw new InvalidOperationException("Template resolver did not return a valid TextReader object");
				}

				ct.ThrowIfCancellationRequested();

				// create a class name for this template
				string className = (this.ClassNameGenerator ?? DefaultUniqueClassNameGenerator)(templatePath, isLayout);

				var enableProfiling = profiler != null && this.ProfilingMode != DspProfilingMode.Disabled;

				// compile the template
				using (var step = profiler.Step(enableProfiling, "Razor.BuildTemplate", ProfiledAction.Rendering))
				{
					template = this.BuildTemplate(templatePath, source, timeUtc, className: className, isLayout: isLayout, ct: ct, profiler: profiler);
				}
				// The lookups actually used are stored with the template, so later checks can use
				// the same ones.
				template.Finder = finder;
				template.Resolver = resolver;
				template.Validator = validator;
			}

			// add to cache
			using (m_lock.GetWriteLock())
			{
				m_compiledCache[templatePath] = template;
			}
			return template;
		}

		internal string GetIncludedTemplate(string name, IProfiler profiler = null, CancellationToken ct = default(CancellationToken))
		{
			// Includes always use the engine-level Finder and Resolver, never the per-call ones
			// given to GetTemplate, and are looked up as non-layout templates.
			var finder = this.Finder ?? throw ThrowHelper.ArgumentNullException("finder");
			var resolver = this.Resolver ?? throw ThrowHelper.ArgumentNullException("resolver");
			_ = this.Validator;

			// The validator sees only the including template, so a change to an included file
			// alone does not expire a cached template.
			var context = new RazorTemplateLookup { Engine = this, Name = name, IsLayout = false, Cancellation = ct, Profiler = profiler, SearchedPaths = new List<string>() };
			if (!finder.Invoke(context, ct) || String.IsNullOrEmpty(context.ViewPath))
				throw new InvalidOperationException("The specified include '" + name + "' could not be found after looking in: " + String.Join(", ", context.SearchedPaths));

			var templatePath = context.ViewPath;

			using (var source = resolver(name, templatePath, ct))
			{
				if (source == null)
				{
					throw new InvalidOperationException("Template resolver did not return a valid TextReader object");
				}

				return source.ReadToEnd();
			}
		}

		#endregion

		#region Execution...

		/// <summary>Execute a compiled template and write the output to a Stream</summary>
		/// <typeparam name="TPage">Type of the root Page object</typeparam>
		/// <param name="template">Compiled template</param>
		/// <param name="stream">Target stream</param>
		/// <param name="encoding">Encoding of the output</param>
		/// <param name="setupPage">Instance initializer</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <returns>Original stream</returns>
		public Stream ExecuteTemplate<TPage>(RazorCompiledTemplate template, Stream stream, Encoding encoding, Action<TPage> setupPage = null, CancellationToken cancellationToken = default(CancellationToken)) where TPage : RazorTemplateBase
		{
			Contract.NotNull(template, nameof(template));
			Contract.NotNull(stream, nameof(stream));
			cancellationToken.ThrowIfCancellationRequested();

			using (var output = new DspHttpWriter(stream, encoding ?? Encoding.UTF8))
			{
				this.ExecuteTemplate(template, output, setupPage, cancellationToken);
			}

			return stream;
		}

		/// <summary>Execute a compiled template, interpolate the result and write the output to a TextWriter</summary>
		/// <typeparam name="TPage">Type of the Page object</typeparam>
		/// <param name="template">Compiled template</param>
		/// <param name="output">Target output buffer</param>
		/// <param name="setupPage">Instance initializer</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <returns>Original output buffer</returns>
		public TextWriter ExecuteTemplate<TPage>(RazorCompiledTemplate template, TextWriter output, Action<TPage> setupPage = null, CancellationToken cancellationToken = default(CancellationToken)) where TPage : RazorTemplateBase
		{
			Contract.NotNull(template, nameof(template));
			Contract.NotNull(output, nameof(output));
			cancellationToken.ThrowIfCancellationRequested();

			using (TPage page = CreateTemplateInstance<TPage>(template))
			{ // allocate a page for the rendering

				try
				{
					if (setupPage != null) setupPage(page);
					page.ExecutePageHierarchy(output, cancellationToken);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					bool treated;
					var treatedException = page.OnUnhandledException(ex, out treated);
					// A treated exception is swallowed, and the output written so far is returned
					// as if rendering succeeded.
					if (!treated)
					{ // rethrow
						if (treatedException == null || ReferenceEquals(treatedException, ex))
						{
							throw;
						}
						throw treatedException;
					}
				}
			}

			return output;
		}

		internal TPage CreateTemplateInstance<TPage>(RazorCompiledTemplate template) where TPage : RazorTemplateBase
		{
			var instance = template.Generator();

			if (instance == null)
			{
				throw new InvalidOperationException("Failed to create an instance of type " + template.TypeName + " for template " + template.Id);
			}
			TPage tp = (TPage) instance;
			// Initialize runs before any setupPage callback, so setup code can rely on the engine
			// and template being attached. The cast throws if the compiled type does not derive
			// from TPage.
			tp.Initialize(this, template);
			return tp;
		}

		#endregion

		#region Compilation ...

		/// <summary>Compiles a template into a type, ready to run</summary>
		/// <param name="name">Name of the compiled template.</param>
		/// <param name="source">Contents of the template</param>
		/// <param name="timeUtc">Source file's timestamp</param>
		/// <param name="className">Name of the class that will be generated</param>
		/// <param name="isLayout">Layout or page template ?</param>
		/// <param name="ct">Cancellation token</param>
		/// <param name="profiler">Profiler used to record timings</param>
		/// <returns>Compiled template instance</returns>
		/// <exception cref="InvalidOperationException">If the compilation fails</exception>
		internal RazorCompiledTemplate BuildTemplate(string name, TextReader source, DateTime timeUtc, string className, bool isLayout, CancellationToken ct, IProfiler profiler)
		{
			ct.ThrowIfCancellationRequested();

			bool enableProfiling = profiler != null && this.ProfilingMode != DspProfilingMode.Disabled;

			string ns = this.DefaultNamespace ?? DefaultCompiledViewsNamespace;
			// Everything before the last dot goes into the namespace. Example:
			// "Pages.Views.home_page_cshtml" gives namespace "_Runtime.Razor.Views.Pages.Views"
			// and class "home_page_cshtml".
			int p = className.LastIndexOf('.');
			if (p >= 0)
			{
				ns += "." + className.Substring(0, p);
				className = className.Substring(p + 1);
			}

			// Create the template entry
			var template = new RazorCompiledTemplate
			{
				Id = name,
				TypeName = ns + "." + className,
				CompileTimeUtc = timeUtc,
			};

			// Constructor the Razor pipeline
			var engineHost = new Host(this.TemplateTypeName ?? DefaultTemplateTypeName, className: className, templateNamespace: ns, namespaces: this.m_namespaces)
			{
				VirtualPath = name,
				InstrumentedSourceFilePath = name
			};
			var razorEngine = engineHost.CreateTemplateEngine();

			// Pickup included templates
			// - If allowed, then each include found in the source will be replaced with its content
			string includedSource = string.Empty;
			// Inclusion is plain text substitution before parsing. Parser and compiler positions
			// therefore refer to the expanded text, not to the original file.
			if (this.AllowIncludes)
			{
				// This version does a simple text replacement on the source code only : simple and fast.
				includedSource = source.ReadToEnd();
				includedSource = this.ExpandIncludes(includedSource);
				// The original reader is fully consumed here, and parsing continues on the
				// expanded copy. The caller still owns and disposes the original.
				source = new StringReader(includedSource);
			}

			// parse the source file
			GeneratorResults razorResult;
			using (var tracer = profiler.Step(enableProfiling, "Razor.Parse", ProfiledAction.Rendering))
			{
				razorResult = razorEngine.GenerateCode(source, null, null, name);
			}
			if (!razorResult.Success)
			{
				StringBuilder str = new StringBuilder();
				// Razor line indexes are zero-based, so one is added for display.
				str.AppendLine(String.Format("Found {0:N0} error(s) while parsing template {1} :", razorResult.ParserErrors.Count, name));
				foreach (var err in razorResult.ParserErrors)
				{
					str.AppendLine(String.Format("* {0}({1},{2}): {3}", name, err.Location.LineIndex + 1, err.Location.CharacterIndex, err.Message));
				}
				throw new InvalidOperationException(str.ToString());
			}

			OnRazorCodeParsed?.Invoke(template, razorResult);
			ct.ThrowIfCancellationRequested();

			// generate the source code
			var provider = new CSharpCodeProvider();
			string sourceCode;
			var genOptions = new CodeGeneratorOptions
			{
				BracingStyle = "C",
				ElseOnClosing = false,
				IndentString = "\t",
				BlankLinesBetweenMembers = false
			};

			using (var output = new FastStringWriter(1024))
			{
				using (var tracer = profiler.Step(enableProfiling, "Razor.GenerateCode", ProfiledAction.Rendering))
				{
					provider.GenerateCodeFromCompileUnit(razorResult.GeneratedCode, output, genOptions);
				}
				sourceCode = output.ToString();
			}

			if (OnSourceCodeGenerated != null)
			{
				// A null result from the hook keeps the generated source. KeepSourceCode stores
				// the source after the hook.
				sourceCode = OnSourceCodeGenerated(template, sourceCode) ?? sourceCode;
			}

			if (this.KeepSourceCode)
			{ // save it for later
				template.SourceCode = sourceCode;
			}

			ct.ThrowIfCancellationRequested();

			// Compile the source using Roslyn

			// Define preprocessor symbols
			var preprocessorSymbols = new List<string>();
			// Only TRACE is defined; DEBUG is not, even when DefaultDebugCompilation selects debug
			// optimization. Templates are limited to C# 6 syntax.
			preprocessorSymbols.Add("TRACE");
			var parseOptions = new CSharpParseOptions(
				languageVersion: LanguageVersion.CSharp6,
				documentationMode: DocumentationMode.None,
				kind: SourceCodeKind.Regular,
				preprocessorSymbols: preprocessorSymbols.ToArray());

			// Parse the syntax tree
			SyntaxTree syntaxTree = CSharpSyntaxTree.ParseText(sourceCode, parseOptions, string.Empty, encoding: null, ct);

			// Configure references
			var references = GetReferencedAssemblies(null).Select(refname => MetadataReference.CreateFromFile(refname)).ToArray();
			var compilationOptions = new CSharpCompilationOptions(
				OutputKind.DynamicallyLinkedLibrary,
				reportSuppressedDiagnostics: false,
				optimizationLevel: this.DefaultDebugCompilation ? OptimizationLevel.Debug : OptimizationLevel.Release);

			// Create the compilation
			//Note: We need to be careful to create a uniqueish but also stable name, in case the file is the same. This allows the runtime to reuse types in memory
			string assemblyName = "Razor.Generated.C" + Fnv1aHash64.FromString(name).ToString("x8");
			CSharpCompilation compilation = CSharpCompilation.Create(
				assemblyName,
				syntaxTrees: new[] { syntaxTree },
				references: references,
				options: compilationOptions);

			// Check compilation errors
			var diags = compilation.GetDiagnostics(ct).Where(err => !IgnoreCompilerDiagnostic(err)).ToList();
			// Any diagnostic kept by IgnoreCompilerDiagnostic fails the build. That includes a
			// lone CS4014 warning, not only errors.
			if (diags.Count > 0)
			{
				var build = new StringBuilder(2048);
				int errors = diags.Count(err => err.Severity == DiagnosticSeverity.Error);
				int warnings = diags.Count(err => err.Severity == DiagnosticSeverity.Warning);
				build.AppendLine($"Found {errors} error(s) and {warnings} warning(s) while compiling template '{name}':");
				foreach (var err in diags)
				{
					string filePath = err.Location.SourceTree.FilePath ?? "-";
					// Keeps the path from the "~\" segment onward, so messages show the virtual
					// path.
					int tildeIndex = filePath.IndexOf("\\~\\", StringComparison.Ordinal);
					if (tildeIndex >= 0) filePath = filePath.Substring(tildeIndex + 1);
					var lps = err.Location.GetLineSpan();
					build.AppendLine($"* {filePath}({lps.StartLinePosition.Line},{lps.StartLinePosition.Character}): {err.Severity} {err.Id}: {err.GetMessage(CultureInfo.InvariantCulture)}");
				}
				throw new InvalidOperationException(build.ToString());
			}

			// load into a dynamic assembly
			using (var stream = new MemoryStream())
			{
				compilation.Emit(stream, cancellationToken: ct);
				// Each build loads another assembly into the AppDomain. Removing a template from
				// the cache never unloads it.
				template.Assembly = Assembly.Load(stream.ToArray());
			}

			template.Type = template.Assembly.GetType(template.TypeName);
			if (template.Type == null)
			{
				throw new InvalidOperationException("Failed to extract the generated template type " + template.TypeName + " from the Assembly for template " + name);
			}

			template.Generator = TypeHelper.CompileGenerator(template.Type);

			// perform post-compilation stuff
			OnTemplateCompiled?.Invoke(template);

			return template;
		}

		private string ExpandIncludes(string templateSource)
		{
			// The directive is matched only right after a '\n', so an @include on the very first
			// line of a template is left as plain text.
			const string DIRECTIVE = "\n@include \"";

			HashSet<string> alreadySeen = null;
			int p = 0;
			// The search resumes at p, which still holds the newline kept in front of the inserted
			// text. Included content is therefore scanned too, so nested includes expand in place.
			// The alreadySeen set rejects any name met twice, nested or not, which also stops a
			// template from including itself forever.
			while ((p = templateSource.IndexOf(DIRECTIVE, p, StringComparison.Ordinal)) >= 0)
			{
				// The directive must end with a closing quote just before the next CR or LF on its
				// line. A directive on the last line with no line break after it throws as
				// truncated.
				int q = templateSource.IndexOfAny(new[] { '\r', '\n' }, p + DIRECTIVE.Length);
				if (q < 0 || templateSource[q - 1] != '"') throw new InvalidOperationException("Truncated @include directive");

				// Example: for "abc\n@include \"Foo\"\r\nxyz", p is 3, the name starts at 14 and q
				// is 18, so the length is 18 - 3 - 1 - 11 = 3 and the name is "Foo". Surrounding
				// spaces inside the quotes are trimmed.
				string includeName = templateSource.Substring(p + DIRECTIVE.Length, q - p - 1 - DIRECTIVE.Length).Trim();
				if (alreadySeen == null)
				{
					alreadySeen = new HashSet<string>(StringComparer.Ordinal) { includeName };
				}
				else if (!alreadySeen.Add(includeName))
				{
					throw new InvalidOperationException("Multiple inclusions of same template '" + includeName + "' is not allowed!");
				}

				// Includes are read as raw text on every build and are neither compiled nor cached
				// on their own.
				var content = GetIncludedTemplate(includeName);
				// Keeps the leading '\n' and the original line terminator. The example above
				// becomes "abc\n" + content + "\r\nxyz".
				templateSource = templateSource.Substring(0, p + 1) + content + templateSource.Substring(q);
			}
			return templateSource;
		}

		/// <summary>
		/// Hidden and Info diagnostics are dropped, and so is every warning except CS4014 (an async
		/// call that is not awaited). Errors and any other severity are kept.
		/// </summary>
		private static bool IgnoreCompilerDiagnostic(Diagnostic diag)
		{
			if (diag == null) return true;
			switch (diag.Severity)
			{
				case DiagnosticSeverity.Hidden:
				case DiagnosticSeverity.Info:
					return true;
				case DiagnosticSeverity.Warning:
				{
					if (diag.Id =="CS4014")
					{ // report warnings about calls that are not awaited
						return false;
					}
					return true;
				}
			}
			return false;
		}

		internal string[] GetReferencedAssemblies(Type modelType)
		{
			// make a copy of our references collection and then check the app domain for any loaded assembl
			var referenceList = new HashSet<Assembly>(m_references);
			// Every file-backed assembly loaded in the AppDomain at compile time is referenced, so
			// what a template can use depends on what happens to be loaded. Assemblies from
			// Assembly.Load(byte[]), such as earlier compiled templates, have no Location and are
			// skipped.
			foreach (var ass in System.AppDomain.CurrentDomain.GetAssemblies())
			{
				if (ass.IsDynamic || String.IsNullOrEmpty(ass.Location)) continue;

				var name = ass.FullName;
				// filter out any subsystems
				if (name.StartsWith("Roslyn.", StringComparison.Ordinal) || name.StartsWith("Microsoft.CodeAnalysis.", StringComparison.Ordinal) || name.StartsWith("Microsoft.CodeAnalysis, ", StringComparison.Ordinal) || name.StartsWith("System.Reflection.Metadata, ", StringComparison.Ordinal)
					|| name.StartsWith("nunit.", StringComparison.Ordinal) || name.StartsWith("TestDriven.", StringComparison.Ordinal)) continue;

				referenceList.Add(ass);
			}

			// add the model type assembly if users set it explicitly via the @model or SetModelType methods
			if (modelType != null)
			{
				referenceList.Add(modelType.Assembly);
			}

			return referenceList.Select(ass => ass.Location).ToArray();
		}

		#endregion

		#region Error Messages...

		/// <summary>Converts a text file into an numbered text blob, interleaved with error messages</summary>
		private static void AddLineNumbers(StringBuilder output, string text, Tuple<int, int, string>[] errors)
		{
			var errorLines = (errors == null ? null : errors.Select(x => x.Item1).ToArray()) ?? Array.Empty<int>();
			if (errorLines.Length == 0) errorLines = null;

			// Splitting on '\n' leaves any '\r' at the end of each line.
			string[] lines = text.Split(new[] {'\n'});

			// keep only the lines that have an error (+ context)
			bool[] beVisible = null;
			if (errorLines != null)
			{
				beVisible = new bool[lines.Length];
				foreach (var lineNumber in errorLines)
				{
					int p = lineNumber - 1;
					for (int i = p - 3; i < p + 3; i++)
					{
						if (i >= 0 && i < beVisible.Length)
							beVisible[i] = true;
					}
				}
			}

			bool startEllipsed = false;
			for (int i = 0; i < lines.Length; i++)
			{
				// is this line visible
				if (beVisible != null && !beVisible[i])
				{ // no, skip over this line
					// One "..." is written per hidden run, and only after a visible line, so
					// hidden lines at the start produce none.
					if (startEllipsed) output.Append("...\n");
					startEllipsed = false;
					continue;
				}
				startEllipsed = true;

				// count starts at 1
				int lineNumber = i + 1;

				// prefix with row number
				string prefix = lineNumber.ToString().PadLeft(3) + ": ";

				int statementPosition = errorLines != null ? Array.BinarySearch(errorLines, lineNumber) : -1;
				if (statementPosition >= 0)
				{ // there is an error on this line

					// show the message
					output.Append(new string('#', prefix.Length - 1) + " " + errors[statementPosition].Item3 + "\r\n");
				}

				// write the line itself
				output.Append(prefix).Append(lines[i]).Append('\n');

				if (statementPosition >= 0)
				{
					int column = errors[statementPosition].Item2;

					if (column > 0)
					{ // show a caret
						// The caret sits under the column, offset by the prefix width. Example:
						// prefix "  7: " is 5 wide, so column 4 gives 9 dashes then '^'. Column 0
						// gets no caret.
						string caret = new string('-', column + prefix.Length) + "^\r\n";
						output.Append(caret);
					}
				}
			}
		}
		#endregion

		#region IDispose...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The lock is disposed right after this, so the engine cannot be used once
				// disposed. With ClassNameGenerator cleared, any later build would fall back to
				// unique names.
				using (this.m_lock.GetWriteLock())
				{
					this.m_compiledCache.Clear();
				}
			}

			this.ClassNameGenerator = null;

			this.m_lock.Dispose();
		}
		#endregion

		internal sealed class Host : RazorEngineHost
		{

			public Host(string templateTypeName, string className, string templateNamespace, IEnumerable<string> namespaces)
				: base(new CSharpRazorCodeLanguage())
			{
				this.DefaultBaseClass = templateTypeName;
				this.DefaultClassName = className;
				this.DefaultNamespace = templateNamespace;
				this.GeneratedClassContext = DefaultClassContext;
				this.EnableInstrumentation = false;

				if (namespaces != null)
				{
					this.NamespaceImports.UnionWith(namespaces);
				}

				// cleanup
				this.NamespaceImports.Remove("System.Web.WebPages.Html");
			}

			public string VirtualPath { get; internal set; }

			public string PhysicalPath { get; internal set; }

			public RazorTemplateEngine CreateTemplateEngine()
			{
				return new RazorTemplateEngine(this);
			}

			public override void PostProcessGeneratedCode(CodeGeneratorContext context)
			{
				base.PostProcessGeneratedCode(context);
				// mark the page type as Generated Code
				context.GeneratedClass.CustomAttributes.Add(new CodeAttributeDeclaration(typeof(GeneratedCodeAttribute).FullName,
					new CodeAttributeArgument(new CodePrimitiveExpression("Renvolia.Web.Templating.Razor.RazorEngine")),
					new CodeAttributeArgument(new CodePrimitiveExpression(typeof(RazorEngine.Host).Assembly.GetName().Version.ToString()))
				));
			}

			/// <summary>We override this method to inject our custom visitor if it's the CodeParser</summary>
			public override ParserBase DecorateCodeParser(ParserBase incomingCodeParser)
			{
				// even though this is MVC, we have to implement this check in case we are running in Web Pages Code Language mode
				if (incomingCodeParser is CSharpCodeParser)
				{
					return new MvcCSharpRazorCodeParser();
				}
				return base.DecorateCodeParser(incomingCodeParser);
			}
		}

	}

}
