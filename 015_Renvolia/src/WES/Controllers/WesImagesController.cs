/*
 * Serves a stored image as binary content for a key taken from the request path, fetching the
 * bytes and MIME type from the injected image manager with the request's cancellation token. An
 * unknown key and any non-fatal exception both end as a 404, each logged as a warning, so the
 * caller never receives an error body.
 */
using System;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.WES.Controllers
{


	[MvcController(ControllerName = "WesImg30", VirtualPath = "~/3.0/Images")]
	public class WesImagesController : MvcController
	{

		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.All;

		public WesImagesManager ImageManager { get; }

		public WesImagesController(WesImagesManager imageManager)
		{
			this.ImageManager = imageManager;
		}

		[HttpGet("~/{imageKey}")]
		public async Task<DspResult> Image(string imageKey)
		{
			Contract.NotNull(imageKey, nameof(imageKey));

			try
			{
				var (buf, mimeType) = (await this.ImageManager.GetImage(imageKey, this.Cancellation));
				if (buf == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Image with unknown key[{imageKey}] requested by [{this.Request.RemoteAddress}]");
					return DspResult.NotFound;
				}
				return DspResult.AsBinary(buf, mimeType);
			}
			catch(Exception e) when (!e.IsFatalError())
			{
				// Fatal errors are not caught and propagate; every other exception is logged with
				// the manager's base path and reported as not found.
				if (Sioux.IsWarning) Sioux.Warning($"ImageManager[{this.ImageManager.BasePath}] exception caught while trying to get image for key[{imageKey}]: {e.Message}");
				return DspResult.NotFound;
			}
		}

		private static readonly SiouxSink Sioux = new SiouxSink( "WES", nameof( WesImagesController ));

		public static readonly string FOLDER_NAME = "WES_Images";

	}

}
