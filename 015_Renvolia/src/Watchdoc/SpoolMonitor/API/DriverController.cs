/*
 * Serves printer-driver files over HTTP GET: driver archives, driver catalogs and model config
 * files, each looked up by package id in the Watchdoc driver store. Every action runs the same
 * steps in order: reject an empty id, ask the store for the content type, and either return 404
 * with a warning log or log and stream the file. The content-type lookup also acts as the
 * existence check, so the file getter runs only for ids the store has already recognised.
 */
using System.IO;
using Renvolia;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Sioux = Renvolia.Diagnostics.SiouxSink;

namespace Renvolia.Watchdoc.SpoolMonitor.API
{
	[MvcController(ControllerName = "DriverController")]
	public class DriverController : MvcController
	{
		#region Configuration

		public const string PROTOCOL_VERSION = "0.1";

		private static readonly Sioux Sioux = new Sioux("DRV", "DriverController");

		/// <summary>
		/// Context injected through the constructor; its DriverStore answers every lookup below.
		/// </summary>
		private WatchdocContext Watchdoc { get; }

		#endregion

		public DriverController(WatchdocContext watchdoc)
		{
			Watchdoc = watchdoc;
		}

		[HttpGet("~/drivers/1/{id}/driver")]
		public DspResult DriverFile(string id)
		{
			if (string.IsNullOrEmpty(id)) return MissingParameter(nameof(id));
			if (!Watchdoc.DriverStore.TryGetArchiveContentTypeByPackageId(id, out string contentType))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Client at {HttpContext.Connection.RemoteAddress} requested unknown driver package '{id}'.");
				return NotFound("Driver Package Not Found");
			}

			if (Sioux.IsInfo) Sioux.Info($"Sending driver package '{id}' to client at {HttpContext.Connection.RemoteAddress}.");
			// The getter is wrapped in a lambda, so the archive is not opened in this method; the
			// result produces the stream from the factory, using the content type found above.
			return new DspStreamContentResult(() => Watchdoc.DriverStore.GetArchiveFileByPackageId(id), contentType);
		}

		[HttpGet("~/drivers/1/{id}/catalog")]
		public DspResult CatalogFile(string id)
		{
			if (string.IsNullOrEmpty(id)) return MissingParameter(nameof(id));
			if (!Watchdoc.DriverStore.TryGetCatalogContentTypeByPackageId(id, out string contentType))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Client at {HttpContext.Connection.RemoteAddress} requested unknown unknown catalog for package '{id}'.");
				return NotFound("Driver Catalog Not Found");
			}

			if (Sioux.IsInfo) Sioux.Info($"Sending driver catalog '{id}' to client at {HttpContext.Connection.RemoteAddress}.");
			return new DspStreamContentResult(() => Watchdoc.DriverStore.GetCatalogFileByPackageId(id), contentType);
		}

		[HttpGet("~/drivers/1/{id}/config")]
		public DspResult ConfigFile(string id, string type)
		{
			if (string.IsNullOrEmpty(id)) return MissingParameter(nameof(id));
			// Only id is checked; type goes to the store exactly as received, so a request without
			// it reaches the lookup as null.
			if (!Watchdoc.DriverStore.TryGetModelContentType(id, type, out string contentType))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Client at {HttpContext.Connection.RemoteAddress} requested unknown driver config file '{id}' of type '{type}'.");
				return NotFound("Config File Not Found");
			}

			if (Sioux.IsInfo) Sioux.Info($"Sending driver config file '{id}' to client at {HttpContext.Connection.RemoteAddress}.");
			return new DspStreamContentResult(() => Watchdoc.DriverStore.GetModelFile(id, type), contentType);
		}
	}

}
