/*
 * Carries one template lookup request, with its engine, name, layout flag, cancellation and
 * profiler, together with its outcome and the paths searched.
 */
using System.Threading;
using System.Collections.Generic;
using Renvolia.Web.Hosting.Profiling;

namespace Renvolia.Web.Templating.Razor
{
	public sealed class RazorTemplateLookup
	{
		public RazorEngine Engine { get; set; }

		public string Name { get; set; }

		public bool IsLayout { get; set; }

		public CancellationToken Cancellation { get; set; }

		public IProfiler Profiler { get; set; }

		public bool Success { get; set; }

		/// <summary>Virtual path to the template, if found</summary>
		public string ViewPath { get; set; }

		public List<string> SearchedPaths { get; set; }

		/// <summary>
		/// Records the path and returns true only for a non-empty one, while NotFound clears it and
		/// returns false; neither sets Success.
		/// </summary>
		public bool Accept(string path)
		{
			this.ViewPath = path;
			return !string.IsNullOrEmpty(path);
		}

		public bool NotFound()
		{
			this.ViewPath = null;
			return false;
		}


	}

}
