namespace Renvolia.Web.Templating.Razor
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Threading;

	/// <summary>Razor template compiled by a <see cref="RazorEngine"/>, with the lookups that found it</summary>
	public sealed class RazorCompiledTemplate
	{
		/// <summary>Path of the template</summary>
		public string Id { get; internal set; }

		/// <summary>Full name of the generated class</summary>
		public string TypeName { get; internal set; }

		public DateTime CompileTimeUtc { get; internal set; }

		/// <summary>C# code generated from the template</summary>
		public string SourceCode { get; internal set; }

		public Assembly Assembly { get; internal set; }

		public Type Type { get; internal set; }

		/// <summary>Creates an instance of the generated class</summary>
		public Func<object> Generator { get; internal set; }

		public Func<RazorTemplateLookup, CancellationToken, bool> Finder { get; internal set; }

		public Func<string, string, CancellationToken, TextReader> Resolver { get; internal set; }

		public Func<string, string, DateTime, CancellationToken, bool> Validator { get; internal set; }
	}

}
