/*
 * Describes one mapped content folder: its virtual path, an optional alias and provider, a cache
 * expiration callback and a case-insensitive table of handlers keyed by extension or content type.
 * By default the table forbids source, binary, config and backup extensions. MapUri rewrites a
 * request URI by swapping the folder path prefix for the alias.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvolia.Web.Hosting;

namespace Renvolia.Web.Mvc
{
	public class MvcContentFolder
	{

		public MvcContentFolder(string path, IDspContentProvider customProvider = null)
		{
			this.Path = path;
			this.CustomProvider = customProvider;
			this.CustomHandlers = new Dictionary<string, Func<MvcControllerContext, IDspContentMetadata, DspResult>>(StringComparer.OrdinalIgnoreCase)
			{
				{ ".cshtml", ForbiddenHandler },
				{ ".cs", ForbiddenHandler },
				{ ".dll", ForbiddenHandler },
				{ ".exe", ForbiddenHandler },
				{ ".config", ForbiddenHandler },
				{ ".bak", ForbiddenHandler }
			};
		}

		public string Path { get; set; }

		public IDspContentProvider CustomProvider { get; set; }

		public string Alias { get; set; }

		public string Name { get; set; }

		public Func<IDspContentMetadata, TimeSpan?> ExpirationHandler { get; set; }

		/// <summary>
		/// Assigning a new dictionary drops the default Forbidden entries along with the
		/// case-insensitive comparer.
		/// </summary>
		public Dictionary<string, Func<MvcControllerContext, IDspContentMetadata, DspResult>> CustomHandlers { get; set; }

		/// <summary>
		/// The URI is expected to begin with Path. With Path "/static" and Alias "/assets",
		/// "/static/a.css" becomes "/assets/a.css". Without an alias the URI is returned unchanged.
		/// </summary>
		public string MapUri(string uri)
		{
			if (this.Alias != null)
			{
				uri = this.Alias + uri.Substring(this.Path.Length);
			}
			return uri;
		}

		private static readonly Func<MvcControllerContext, IDspContentMetadata, DspResult> NotFoundHandler = (context, resource) => DspResult.NotFound;
		private static readonly Func<MvcControllerContext, IDspContentMetadata, DspResult> ForbiddenHandler = (context, resource) => DspResult.Forbidden;

	}

}
