/*
 * Ties an Oki session handler to the base device together with the Oki V1 SOAP message builder.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Soap;
using Renvolia.WES.OpenPlatform.SoapManagement;

namespace Renvolia.WES.OpenPlatform
{
	public sealed class OpenPlatformDeviceOki : OpenPlatformDevice
	{
		public OpenPlatformDeviceOki(OpenPlatformSessionHandlerOki session)
			: base(session, OpenPlatformSoapMessageBuilder.OkiV1)
		{
		}
	}
}
