namespace Renvolia.Web.Mvc
{
	using System;
	using System.Text;
	using Renvolia.Memory;
	using Renvolia.Web.Hosting;

	/// <summary>Stores the embedded content of the boilerplate snippets (jQuery, React, etc...)</summary>
	public sealed class CommonContentsProvider : EmbeddedResourceContentProvider
	{

		/// <summary>
		/// A single shared instance; the constructor is private.
		/// </summary>
		public static readonly CommonContentsProvider Default = new CommonContentsProvider();

		/// <summary>
		/// Resources are read from this assembly under the
		/// "Renvolia.Web.Hosting.Mvc.Content.Common" base name.
		/// </summary>
		private CommonContentsProvider()
			: base("Renvolia.Web.Hosting.Mvc.Content.Common", typeof(CommonContentsProvider).Assembly)
		{ }

		public string GetContentSource(string virtualPath, Encoding encoding = null)
		{
			var md = GetEmbeddedContent(virtualPath);
			// Unknown paths give null.
			return md?.ReadAllText(encoding);
		}

		public Slice GetContentBytes(string virtualPath)
		{
			var md = GetEmbeddedContent(virtualPath);
			// Unknown paths give an empty default Slice, not null.
			return md?.ReadAllBytes() ?? default(Slice);
		}

	}

	/// <summary>Extension methods for providing the content of well known client-side libraries and script helpers</summary>
	public static class CommonScriptsExtensions
	{

		/// <summary>Default expiration time of library scripts cached on the client</summary>
		public static readonly TimeSpan? DefaultContentExpiration = TimeSpan.FromDays(7);

		[Obsolete("Not needed anymore")]
		public static void MapCommonContents(this MvcDispatcher dispatcher, string virtualPath = null, Func<IDspContentMetadata, TimeSpan?> expiration = null)
		{
			// Unless a callback is given, every content gets the same seven-day client expiration.
			// The default mount point is "~/Common".
			if (expiration == null) expiration = content => CommonScriptsExtensions.DefaultContentExpiration;
			dispatcher.MapFolder(virtualPath ?? "~/Common", "~", "Common", expiration, CommonContentsProvider.Default);
		}

		[Obsolete("Not needed anymore")]
		public static void MapCommonContents(this MvcApplication application, string virtualPath = null, Func<IDspContentMetadata, TimeSpan?> expiration = null)
		{
			MapCommonContents(application.Dispatcher, virtualPath, expiration);
		}
	}
}
