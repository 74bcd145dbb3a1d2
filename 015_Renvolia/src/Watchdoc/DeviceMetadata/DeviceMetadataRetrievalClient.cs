/*
 * Looks up a device's metadata package through a SOAP web service and downloads the package into a
 * local folder. Each client holds a service URL and a download folder; passing null for either
 * falls back to the static defaults set in the static constructor. GetDeviceMetadataAsync builds a
 * UTF-16 batch request for the device id, sends it, then checks the reply's method name and status
 * code. It builds the package URI from the reply header and body and downloads the file. Failures
 * after the request is sent are logged and return null; a result object is returned only after a
 * successful download.
 */
namespace Renvolia.Watchdoc.DeviceMetadata
{
	using System;
	using System.IO;
	using System.Net;
	using System.Security;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Diagnostics;
	using Renvolia.Tools;
	using Renvolia.Web;
	using Renvolia.Web.Soap;

	/// <summary>
	/// GetDeviceMetadataAsync creates this only after a successful download, so HasMetadata and
	/// IsDownloaded are true on each instance it returns.
	/// </summary>
	public class DeviceMetadataSearchResult
	{

		public string DeviceId { get; internal set; }

		public bool HasMetadata { get; internal set; }

		public string PackageUri { get; internal set; }

		public bool IsDownloaded { get; internal set; }

		public string LocalDownloadPath { get; internal set; }

	}

	public class DeviceMetadataRetrievalClient
	{
		private static readonly SiouxSink Sioux = new SiouxSink("DMRC", "DeviceMetadataRetrievalClient");

		public const string MicrosoftWebServiceEndPointUrl = "http://dmd.metaservices.microsoft.com/dms/metadata.svc";
		public static string DefaultWebServiceEndPointUrl { get; set; }
		public static string DefaultPackageDownloadPath { get; set; }

		private string m_webServiceUrl;
		private string m_packageDownloadPath;

		/// <summary>
		/// Shared by all instances and filled once in the static constructor, so the h prefix used
		/// in the status-code path below resolves to the service namespace.
		/// </summary>
		private static readonly XmlNamespaceManager NS = new XmlNamespaceManager(new NameTable());
		/// <summary>
		/// Shared by every client. Interlocked.Increment gives each request a distinct rid even
		/// across threads, starting at 1.
		/// </summary>
		private static int s_requestIdCounter = 0;

		static DeviceMetadataRetrievalClient()
		{
			// These defaults are read only when a client is constructed, so changing them later
			// leaves existing clients unchanged.
			DefaultWebServiceEndPointUrl = MicrosoftWebServiceEndPointUrl;
			DefaultPackageDownloadPath = ".";

			NS.AddNamespace("h", "http://schemas.microsoft.com/windowsmetadata/services/2007/09/18/dms");
			NS.AddNamespace("i", "http://www.w3.org/2001/XMLSchema-instance");
			NS.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
		}

		public DeviceMetadataRetrievalClient()
			: this(null /* uses default url*/, null /* uses default path */)
		{
		}

		public DeviceMetadataRetrievalClient(string webServiceUrl, string packageDownloadPath)
		{
			// Only null selects the default; an empty string is kept as given.
			m_webServiceUrl = webServiceUrl ?? DefaultWebServiceEndPointUrl;
			m_packageDownloadPath = packageDownloadPath ?? DefaultPackageDownloadPath;
		}

		public string WebServiceUrl
		{
			get { return m_webServiceUrl; }
			set { m_webServiceUrl = value; }
		}

		public string PackageDownloadPath
		{
			get { return m_packageDownloadPath; }
			set { m_packageDownloadPath = value; }
		}

		public async Task<DeviceMetadataSearchResult> GetDeviceMetadataAsync(string deviceId, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (string.IsNullOrEmpty(deviceId))
			{
				throw new ArgumentNullException("deviceId");
			}

			cancellationToken.ThrowIfCancellationRequested();

			int requestId = Interlocked.Increment(ref s_requestIdCounter);
			var soap = new SoapClient(m_webServiceUrl)
			{
				ContentType = "text/xml; charset=\"UTF-16LE\"", // LOL!!!
				UserAgent = "MICROSOFT_DEVICE_METADATA_RETRIEVAL_CLIENT", // LOL!!
			};

			// Keeps everything after the first backslash, so "A\B\C" gives "B\C". An id without a
			// backslash is used whole.
			int i = deviceId.IndexOf('\\');
			string shortDeviceId = i < 0 ? deviceId : deviceId.Substring(i + 1);

			// Both ids go through SecurityElement.Escape so characters such as & or < cannot break
			// the XML. The request lists the full id, the short id and a catch-all entry.
			string soapSoapMessage = string.Format(@"<?xml version=""1.0"" encoding=""UTF-16""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""><s:Header><h:cd xmlns:h=""http://schemas.microsoft.com/windowsmetadata/services/2007/09/18/dms""><h:cv>6.1.7600</h:cv><h:cc>USA</h:cc></h:cd></s:Header><s:Body><DeviceMetadataBatchRequest xmlns=""http://schemas.microsoft.com/windowsmetadata/services/2007/09/18/dms""><LocList><loc>en-us</loc><loc>en</loc></LocList><MIDRequests></MIDRequests><HWIDRequests><gdmdhwid><rid>{0}</rid><hwids><hwid>DOID:{1}</hwid><hwid>DOID:{2}</hwid><hwid>DOID:AnyDevice</hwid></hwids></gdmdhwid></HWIDRequests></DeviceMetadataBatchRequest></s:Body></s:Envelope>", requestId, SecurityElement.Escape(deviceId), SecurityElement.Escape(shortDeviceId));
			// Encoding.Unicode is UTF-16 little-endian, matching both the encoding in the XML
			// prologue and the content type.
			var bytes = Encoding.Unicode.GetBytes(soapSoapMessage);

			if (Sioux.IsDebug)
			{
				Sioux.Debug("Searching DeviceMetadata for " + deviceId + " from web service at " + m_webServiceUrl + " ...");
			}

			var req = await soap.SendAsync(bytes, "http://schemas.microsoft.com/windowsmetadata/services/2007/09/18/dms/DeviceMetadataService/GetDeviceMetadata", cancellationToken: cancellationToken);
			if (req.HasFailed)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Failed to request DeviceMetadata for " + deviceId + " from web service at " + m_webServiceUrl, req.Error);
				}
				return null;
			}

			var reply = req.ResultMessage;

			if (reply == null || !reply.IsValid)
			{ // B0RK3D!
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Invalid DeviceMetadata response from web service at " + m_webServiceUrl + " (empty body response)");
				}
				return null;
			}

			if (reply.MethodName != "DeviceMetadataBatchResponse")
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Invalid DeviceMetadata response from web service at " + m_webServiceUrl + " (got " + reply.MethodName + ")");
				}
				return null;
			}

			// Falls back to -1 when the element is missing, which then takes the nonzero branch
			// below.
			int statusCode = reply.GetInt("h:HWIDResponses/h:dmdhwid/h:sc", -1, NS);

			// Status 100 is split out only so it is logged at info level rather than as a warning.
			if (statusCode == 100)
			{ // we where to be generous, we could optionaly fetch with DeviceID if we had only the device path ...
				if (Sioux.IsInfo)
				{
					Sioux.Info("No DeviceMetadata found for device " + deviceId);
				}
				return null;
			}

			if (statusCode != 0)
			{ // 100 = no data?
				if (Sioux.IsWarning)
				{
					Sioux.Warning("No Device Metadata found for device " + deviceId + " (sc = " + statusCode + ")");
				}
				return null;
			}

			string packageName = reply.Method.HWIDResponses.dmdhwid.fn;
			if (string.IsNullOrEmpty(packageName)) return null; // nothing to download!

			string relPath = reply.Method.HWIDResponses.dmdhwid.pp;
			if (string.IsNullOrEmpty(relPath)) return null;

			string baseUrl = reply.Header.phuri;
			if (string.IsNullOrEmpty(baseUrl)) return null;

			// No separator is added between the base URL and the relative path, so base "x/", path
			// "y" and name "z" give "x/yz"? No: they give "x/y/z".
			string packageUri = baseUrl + relPath + "/" + packageName;
			// Keeps only the last path segment of the package name, so the file lands directly in
			// the download folder.
			string localFileName = Path.GetFileName(packageName);
			if (string.IsNullOrEmpty(localFileName)) return null;
			string localPath = Path.Combine(m_packageDownloadPath, localFileName);

			if (Sioux.IsDebug)
			{
				Sioux.Debug("Downloading Device Metadata for device " + deviceId + " from " + packageUri + " into " + localPath + "...");
			}
			var webClient = new WebClient();
			try
			{
				// The exception filter lets fatal errors propagate, while any other download error
				// is logged and turns into null.
				await webClient.DownloadFileTaskAsync(new Uri(packageUri), localPath);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error("Download Device Metadata for device " + deviceId + " from " + packageUri + " has failed", e);
				return null;
			}

			var result = new DeviceMetadataSearchResult {
				DeviceId = deviceId,
				HasMetadata = true,
				PackageUri = packageUri,
				LocalDownloadPath = localPath,
				IsDownloaded = true
			};

			return result;
		}

	}

}
