namespace Renvolia.Web.Views
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Mathematics;
	using System.Web;
	using Renvolia.Threading.Tasks;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Templating.Razor;

	/// <summary>
	/// Locates view templates under ViewsPath through the content provider and leaves rendering to
	/// the engine. A lookup tries the direct path first, then each entry of SearchInFolders in list
	/// order.
	/// </summary>
	public abstract class ViewEngineProvider<TContext, TView, TViewContext>
		where TContext : class
		where TView : class
		where TViewContext : class
	{

		public const string DefaultViewsPath = "~/Views";
		public const string DefaultSharedFolder = "Shared";

		protected abstract TViewContext CreateViewContext(TContext context, TView view);

		protected ViewEngineProvider(IDspContentProvider contentProvider, IViewEngine<TContext, TView, TViewContext> engine, string viewsPath = null, string sharedFolder = null)
		{
			Contract.NotNull(engine, nameof(engine));
			// A missing provider is replaced by NullContentProvider.Instance, so lookups do not
			// need to check for a null provider at first.
			this.ContentProvider = contentProvider ?? NullContentProvider.Instance;
			this.Engine = engine;
			this.ViewsPath = viewsPath ?? DefaultViewsPath;
			this.SharedFolder = sharedFolder ?? DefaultSharedFolder;
			// The shared folder is the first search folder. Folders added later are probed after
			// it, in list order.
			this.SearchInFolders = new List<string>() { this.SharedFolder };
		}

		#region Public Properties...

		/// <summary>Content Provider that is used to find the content of the Views</summary>
		public IDspContentProvider ContentProvider { get; set; }

		/// <summary>View engine used to find and render the views</summary>
		public IViewEngine<TContext, TView, TViewContext> Engine { get; }

		/// <summary>Virtual Path used to find the views (expressed as an application-relative path, ex: "~/Pages" or "~/Templates/Handlebars")</summary>
		public string ViewsPath { get; private set; }

		/// <summary>List of Folders where the non-qualified lookup will look for Views</summary>
		public List<string> SearchInFolders { get; }

		/// <summary>Name of the folder containing shared folders</summary>
		public string SharedFolder { get; }

		/// <summary>If true, cached views are revalidated against their source (disabled by default)</summary>
		public bool RevalidateCachedViews { get; set; }

		#endregion

		/// <summary>Tries to find the View for a specified context and view name</summary>
		/// <param name="context">Context of the request</param>
		/// <param name="name">View to find (ex: "Home", "Common/Error")</param>
		/// <param name="ct"></param>
		/// <returns>Source of the view, or null if it cannot be found</returns>
		public TViewContext FindView(TContext context, string name, CancellationToken ct)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(name, nameof(name));
			var view = Engine.FindView(this, context, name, ct);
			// TViewContext is a reference type, so a view the engine cannot find yields null.
			return view == null ? default(TViewContext) : CreateViewContext(context, view);
		}

		public IList<string> ResolvePaths(string name)
		{
			// Null or empty names return null, not an empty list.
			if (string.IsNullOrEmpty(name)) return null;

			// if the name contains a '/', then we explicitly map '~/Views/<name>' (ex: "Home/Index" => "~/Views/Home/Index")
			if (name.IndexOf('/') > 0)
			{ // we have a prefix, be it "folder" a.k.a area, a group name, etc...
				//note: we do not want to search inside the other shared folders
				// => "Home/Index" should only be searched in "~/Views/Home/Index", not under "~/Views/Shared/Home/Index"
				return new[] { UrlUtility.Combine(this.ViewsPath, name) };
			}

			// otherwise, we look in the default folder, and then into all the shared folders for a match
			var paths = new List<string>();
			// For an unqualified name such as "Index", the defaults give "~/Views/Index" and then
			// "~/Views/Shared/Index". A name whose only '/' is at index 0 also ends up here,
			// because the prefix test requires an index above zero.
			paths.Add(UrlUtility.Combine(this.ViewsPath, name));
			foreach (var folder in this.SearchInFolders)
			{
				paths.Add(UrlUtility.Combine(this.ViewsPath, folder + "/" + name));
			}
			return paths;
		}

		private string GetViewPath(string path)
		{
			return UrlUtility.Combine(this.ViewsPath, path);
		}

		/// <summary>
		/// Records each probed path in SearchedPaths, in probe order, and sets ViewPath on the
		/// first hit. Unlike ResolvePaths, a qualified name still falls back to the search folders.
		/// </summary>
		public bool FindView(RazorTemplateLookup context, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(context?.Name))
			{
				return false;
			}

			string name = context.Name;

			// view is relative to the site root
			if (name.Length >= 2 && name[0] == '~')
			{
				// A name starting with '~' becomes the view path as is. The content provider is
				// not asked whether it exists.
				context.ViewPath = name;
				return true;
			}

			// first, look in the default folder ("~/Views")
			string path = GetViewPath(name);
			// The path is added before probing, so a miss still leaves the caller the full list of
			// searched paths.
			context.SearchedPaths.Add(path);
			if (this.ContentProvider.HasContent(path, ct))
			{
				context.ViewPath = path;
				return true;
			}

			// if the name contains a slash, only keep the part after the first one before looking in the shared folders (ex: "Home/Index" => "Index")
			{
				int p = name.IndexOf('/');
				if (p >= 0)
				{
					// Only the first segment is dropped. "Home/Index" then probes
					// "~/Views/Shared/Index", and "A/B/C" probes "<folder>/B/C".
					name = name.Substring(p + 1);
				}
			}

			// then look in the other shared folders
			foreach (var folder in this.SearchInFolders)
			{
				// Cancellation is checked before each folder probe. The first probe relies on
				// HasContent observing ct.
				ct.ThrowIfCancellationRequested();

				path = GetViewPath(folder + "/" + name);
				context.SearchedPaths.Add(path);
				if (this.ContentProvider.HasContent(path, ct))
				{
					context.ViewPath = path;
					return true;
				}
			}

			// not found
			return false;
		}

		/// <summary>
		/// Never returns null: a path the provider does not know raises FileNotFoundException
		/// carrying that path. The caller owns the returned reader.
		/// </summary>
		public TextReader ResolveView(string name, string path, CancellationToken ct)
		{
			Contract.NotNull(name, nameof(name));
			Contract.NotNull(path, nameof(path));

			var reader = GetViewSource(path, ct);

			if (reader == null)
			{
				throw new FileNotFoundException("Could not find the template for View '" + name + "' under '" + path + "'", path);
			}

			return reader;
		}

		/// <summary>Revalidates that a cached view is still correct</summary>
		/// <param name="name">View name</param>
		/// <param name="path">Path of the view to validate</param>
		/// <param name="timeUtc">Time UTC of the first cached version</param>
		/// <param name="ct"></param>
		/// <returns>True if the cached instance is still valid, or false if it should be discarded</returns>
		public bool ValidateCachedView(string name, string path, DateTime timeUtc, CancellationToken ct)
		{
			Contract.NotNull(name, nameof(name));
			Contract.NotNull(path, nameof(path));

			// should we use it at all?
			if (!this.RevalidateCachedViews)
			{
				// With revalidation off, every cached view counts as valid and the provider is not
				// consulted.
				return true;
			}

			return ValidateCachedViewSource(name, path, timeUtc, ct);
		}

		/// <summary>Returns a <see cref="TextReader"/> with the source of the view stored at the given path</summary>
		/// <param name="path">Path of the requested view</param>
		/// <param name="ct"></param>
		/// <returns>Reader with the view source, or null if the path cannot be resolved</returns>
		protected virtual TextReader GetViewSource(string path, CancellationToken ct)
		{
			// No metadata means the path is unknown, which is reported as null. Content that
			// exists but cannot be opened throws instead, so the two cases stay distinct.
			var metadata = this.ContentProvider.GetContent(path, ct);
			if (metadata == null) return null;

			var stream = metadata.Open(ct);
			if (stream == null)
			{
				throw new InvalidOperationException("The specified view template source does not appear to be readable");
			}

			// The encoding is detected from a byte order mark when one is present. Disposing the
			// reader also disposes the stream.
			return new StreamReader(stream, true);
		}

		/// <summary>Validate that a cached view is still valid</summary>
		/// <param name="name">View Name</param>
		/// <param name="path">Path to the view in the content provider</param>
		/// <param name="timeUtc">Cache the UTC time of the cached view, or an applicable event</param>
		/// <param name="ct"></param>
		/// <returns>
		///   True if the cached instance is still valid, or false is the name/path combination is not known or if it should be discarded</returns>
		protected virtual bool ValidateCachedViewSource(string name, string path, DateTime timeUtc, CancellationToken ct)
		{
			return this.ContentProvider.ValidateContentCache(path, timeUtc, null, ct);
		}

		public IDspContentProvider UseContentProvider(IDspContentProvider provider)
		{
			Contract.NotNull(provider, nameof(provider));
			// Only the provider changes; ViewsPath is kept.
			this.ContentProvider = provider;
			return provider;
		}

		public VirtualPathContentProvider UseVirtualPathContentProvider(string physicalPath, string virtualPath = null)
		{
			Contract.NotNullOrEmpty(physicalPath, nameof(physicalPath));

			var provider = VirtualPathContentProvider.Create(physicalPath);
			// A null virtualPath keeps the current ViewsPath.
			if (virtualPath != null)
			{
				this.ViewsPath = virtualPath;
			}
			this.ContentProvider = provider;
			return provider;
		}

		public EmbeddedResourceContentProvider UseEmbeddedResourceContentProvider(string baseName, Type beaconType, string virtualPath = null)
		{
			Contract.NotNullOrEmpty(baseName, nameof(baseName));
			Contract.NotNull(beaconType, nameof(beaconType));

			var provider = EmbeddedResourceContentProvider.Create(baseName, beaconType);

			if (virtualPath != null)
			{
				this.ViewsPath = virtualPath;
			}
			this.ContentProvider = provider;
			return provider;
		}

		public EmbeddedResourceContentProvider UseEmbeddedResourceContentProvider<TBeacon>(string folder = null, string virtualPath = null)
		{
			var type = typeof(TBeacon);
			// Types in the global namespace have no Namespace, so "_Razor" is used instead.
			// Example: namespace "My.Site" with folder "Views/Shared" gives
			// "My.Site.Views.Shared".
			string baseName = type.Namespace ?? "_Razor";
			if (folder != null)
			{
				baseName = baseName + "." + folder.Replace('/', '.').Replace('\\', '.');
			}

			// Resources are read from the assembly that declares TBeacon.
			var provider = EmbeddedResourceContentProvider.Create(baseName, type.Assembly);

			if (virtualPath != null)
			{
				this.ViewsPath = virtualPath;
			}
			this.ContentProvider = provider;
			return provider;
		}

	}
}
