/*
 * Fetches a device's network settings by sending a SOAP command through the device and passing the
 * reply to the GetNetworkSetting overload that takes a response.
 */
using System.Threading.Tasks;

namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	using Renvolia.Web.Soap;
	using System.Threading;
	using Renvolia.Diagnostics.Contracts;
	using System;
	using Win32 = Microsoft.Win32;
	using Renvolia.Text;
	using System.Xml.Serialization;

	#region Class OpenPlatformSoapMessageParser

	public partial class OpenPlatformSoapMessageParser
	{
		#region Reading a response

		public async Task<NetworkSetting> GetNetworkSetting(OpenPlatformDevice dev, WesLogger logger, CancellationToken ct, bool includeDirectories = true, bool includeODCA = true)
		{
			Contract.NotNull(dev, "dev");
			// The lambda builds the request with both include flags, which default to true.
			SoapRequest response = await dev.SendSoapCommand(logger, (osmb, t) => osmb.GetNetworkSetting(t, includeDirectories, includeODCA), ct);
			// The response-taking overload produces the NetworkSetting.
			return GetNetworkSetting(response);
		}
		#endregion
	}

	#endregion
}
