/*
 * Builds a small MVC application, mounted at the given path, that serves every file under the
 * embedded images folder. Each file goes through one catch-all handler, which returns its metadata
 * or refuses files over 100 KB.
 */
using System;
using System.Net;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.WES
{
	internal sealed class WesCustomContentProvider
	{
		public static readonly string DefaultApplicationPath = "/dsp/ccp";

		public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(appPath, nameof(appPath));

			IServiceProvider services = context.GetServices().BuildServiceProvider();

			var app = new MvcApplication(
				"WesCustomContent",
				appPath,
				null,
				null,
				services,
				null
			);

			// The same provider is both the application's content source and the source of the
			// mapped folder.
			var osThemeContent = VirtualPathContentProvider.Create(@".\Images\Embedded\");
			app.ContentProvider = osThemeContent;

			var folder = app.Dispatcher.MapFolder("~", null, null, null, osThemeContent);         // Map all files

			folder.CustomHandlers["*"] = (ctx, meta) => {
				// restrict the max file size
				if (meta.Size > 100 * 1024) return DspResult.AsHttp(HttpStatusCode.Forbidden, "File too big");
				return new DspMetadataResult(meta);
			};

			return app;
		}

	}
}
