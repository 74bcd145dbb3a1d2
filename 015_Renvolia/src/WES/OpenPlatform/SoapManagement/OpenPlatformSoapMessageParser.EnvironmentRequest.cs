namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Soap;

	/// <summary>
	/// To encapsulate the mapping of soap request and soap response messages to C# objects
	/// </summary>
	public partial class OpenPlatformSoapMessageParser
	{
		public async Task<ApplicationEnvironmentSetting> GetApplicationEnvironmentSetting(OpenPlatformDevice dev, WesLogger logger, CancellationToken cancellationToken)
		{
			// Only dev is checked, before any device traffic.
			Contract.NotNull(dev, nameof(dev));

			// Always asks for the ApplicationNames.EWB application's settings, and cancellation
			// reaches the device call.
			SoapRequest soapResponse = await dev.SendSoapCommand(
				logger,
				(osmb, t) => osmb.GetApplicationEnvironmentSetting(t, ApplicationNames.EWB),
				cancellationToken
			);

			// The reply is parsed by the overload.
			return GetApplicationEnvironmentSetting(soapResponse);
		}
	}
}
