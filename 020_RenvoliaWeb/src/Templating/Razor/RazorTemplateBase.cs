/*
 * Base for compiled Razor templates: the generated Execute method emits text by calling Write,
 * WriteLiteral and WriteAttribute, which all write to the current Output writer. Sections are
 * registered by name with DefineSection and rendered later through RenderSection, which swaps
 * Output to the target writer while the section body runs. ViewData and the section table are
 * created on first use, and Dispose drops them together with the engine and template references.
 */
namespace Renvolia.Web.Templating.Razor
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Threading;
	using System.Web;
	using Renvolia.Diagnostics.Contracts;

	public abstract class RazorTemplateBase : IDisposable
	{
		protected ViewDataDictionary m_viewData;
		protected Dictionary<string, Action> m_sections;
		protected RazorEngine m_engine;
		protected RazorCompiledTemplate m_template;

		public abstract TextWriter Output { get; internal set; }

		internal abstract void ExecutePageHierarchy(TextWriter writer, CancellationToken ct);

		public abstract void Execute();

		internal virtual void Initialize(RazorEngine engine, RazorCompiledTemplate template)
		{
			m_engine = engine;
			m_template = template;
		}

		public ViewDataDictionary ViewData
		{
			get { return m_viewData ?? (m_viewData = new ViewDataDictionary()); }
			internal set { m_viewData = value; }
		}

		/// <summary>
		/// Marked obsolete as an error, so any compiled use fails; the getter would throw anyway.
		/// </summary>
		[Obsolete("Use ViewData instead", true)]
		public object ViewBag
		{
			get { throw new NotSupportedException(); }
		}

		public virtual bool IsDebugMode { get { return false; } }

		/// <summary>
		/// Values go through HtmlUtility.WriteTo, unlike WriteLiteral, which writes strings as they
		/// are.
		/// </summary>
		public virtual void Write(object value)
		{
			HtmlUtility.WriteTo(this.Output, value);
		}

		public virtual void Write(HelperResult result)
		{
			result?.WriteHtmlTo(this.Output);
		}

		/// <summary>
		/// A null IHtmlString, or one that renders to null or empty, writes nothing.
		/// </summary>
		protected void Write(IHtmlString htmlText)
		{
			if (htmlText is object)
			{
				var s = htmlText.ToHtmlString();
				if (!string.IsNullOrEmpty(s)) this.Output.Write(s);
			}
		}

		public static void WriteTo(TextWriter output, object value)
		{
			Renvolia.Web.Templating.HtmlUtility.WriteTo(output, value);
		}

		public static void WriteTo(TextWriter output, HelperResult result)
		{
			result?.WriteHtmlTo(output);
		}

		public static void WriteTo(TextWriter output, IHtmlString htmlText)
		{
			output.Write(htmlText.ToHtmlString());
		}

		public virtual void WriteLiteral(string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				this.Output.Write(value);
			}
		}

		public static void WriteLiteralTo(TextWriter output, string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				output.Write(value);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "value is null checked and will not be null")]
		public virtual void WriteAttribute(string name, PositionTagged<string> prefix, PositionTagged<string> suffix, params AttributeValue[] values)
		{
			WriteAttributeTo(this.Output, name, prefix, suffix, values);
		}

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "object", Justification = "No better name for the argument"), SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", MessageId = "System.String.Equals(System.String,System.StringComparison)", Justification = "Can't use overload that only takes a StringComparison"), SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "value is null checked and will not be null")]
		public virtual void WriteAttributeTo(TextWriter output, string name, PositionTagged<string> prefix, PositionTagged<string> suffix, params AttributeValue[] values)
		{
			bool first = true;
			bool wroteSomething = false;
			if (values.Length == 0)
			{
				// Explicitly empty attribute, so write the prefix and suffix
				output.Write(prefix.Value);
				output.Write(suffix.Value);
			}
			else
			{
				foreach (AttributeValue item in values)
				{
					PositionTagged<object> value = item.Value;
					bool? boolValue = value.Value as bool?;
					// The special cases here are that the value we're writing is a bool or null
					if (boolValue != null)
					{
						if (boolValue.Value)
						{
							value = new PositionTagged<object>(name, value.Position);
						}
						else
						{
							// Value is false, add nothing
							value = null;
						}
					}
					// The first value written follows the attribute prefix and each later one
					// follows its own item prefix, so the prefixes of skipped values never appear.
					if (value != null && value.Value != null)
					{
						if (first)
						{
							output.Write(prefix.Value);
							first = false;
						}
						else
						{
							output.Write(item.Prefix.Value);
						}

						// Literal items must carry a string because the value is cast; a true bool
						// has already been replaced by the name string here.
						if (item.Literal)
						{
							WriteLiteralTo(output, (string)value.Value);
						}
						else
						{
							WriteTo(output, value.Value);
						}
						wroteSomething = true;
					}
				}
				if (wroteSomething)
				{
					output.Write(suffix.Value);
				}
			}
		}

		/// <summary>
		/// Forwards to the virtual overload with the current Output.
		/// </summary>
		protected void BeginContext(string virtualPath, int startPosition, int length, bool isLiteral)
		{
			this.BeginContext(this.Output, virtualPath, startPosition, length, isLiteral);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "Member", Justification = "Can get away with Member here since this is private")]
		protected virtual void BeginContext(TextWriter writer, string virtualPath, int startPosition, int length, bool isLiteral)
		{
			// Do nothing, this is just here so ASP.NET Runtime writers can overwrite this information if they need to.
		}

		protected void EndContext(string virtualPath, int startPosition, int length, bool isLiteral)
		{
			this.EndContext(this.Output, virtualPath, startPosition, length, isLiteral);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "Member", Justification = "Can get away with Member here since this is private")]
		protected virtual void EndContext(TextWriter writer, string virtualPath, int startPosition, int length, bool isLiteral)
		{
			// Do nothing, this is just here so ASP.NET Runtime writers can overwrite this information if they need to.
		}

		/// <summary>
		/// By default reports the exception as not handled and returns null.
		/// </summary>
		public virtual Exception OnUnhandledException(Exception e, out bool handled)
		{
			// Do nothing by default. 
			handled = false;
			return null;

		}

		/// <summary>
		/// Section names are compared ordinally, so they are case-sensitive.
		/// </summary>
		internal Dictionary<string, Action> SectionWriters
		{
			get { return m_sections ?? (m_sections = new Dictionary<string, Action>(StringComparer.Ordinal)); }
			set { m_sections = value; }
		}

		/// <summary>
		/// A second definition of the same name throws rather than replacing the first.
		/// </summary>
		public void DefineSection(string name, Action action)
		{
			Contract.NotNull(action, nameof(action));

			var sections = SectionWriters;
			if (sections.ContainsKey(name))
			{
				throw new InvalidOperationException("Section @" + name + " is already defined");
			}
			sections[name] = action;
		}

		/// <summary>
		/// The section body does not run here. The returned HelperResult wraps a delegate that,
		/// when given a writer, points Output at it, runs the body and restores the previous Output
		/// even if the body throws. A missing section yields HelperResult.Empty unless required is
		/// true.
		/// </summary>
		public HelperResult RenderSection(string name, bool required = false)
		{
			Action action;
			if (!SectionWriters.TryGetValue(name, out action))
			{
				if (required) throw new InvalidOperationException("Cannot render missing or undefined Section @" + name);
				return HelperResult.Empty;
			}
			return new HelperResult(writer =>
			{
				Contract.NotNull(writer, nameof(writer));
				var ot = this.Output;
				Output = writer;
				try
				{
					action();
				}
				finally
				{
					Output = ot;
				}
			
			});
		}

		public bool IsSectionDefined(string name)
		{
			return SectionWriters.ContainsKey(name);
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Releases any resources used by this instance</summary>
		/// <param name="disposing">True if called from Dispose(), false if called from a finalizer</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_sections?.Clear();
			}
			m_engine = null;
			m_template = null;
			m_viewData = null;
			m_sections = null;
		}

	}
}
