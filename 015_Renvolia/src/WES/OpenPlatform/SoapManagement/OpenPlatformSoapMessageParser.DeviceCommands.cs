/*
 * Builds device commands for the MDS, energy-save and security settings. Each method passes a
 * lambda to the device's SendSoapCommand, which supplies a builder and a token so the lambda can
 * create the specific SOAP call. The first three methods return the pending SoapRequest without
 * reading it. GetSecuritySetting awaits the request and turns it into a SecuritySetting.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Soap;
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Renvolia.WES.OpenPlatform.SoapManagement;

public partial class OpenPlatformSoapMessageParser {
	  // GetMDSSetting
	  public Task<SoapRequest> GetMdsSettingAsync(
		    OpenPlatformDevice dev,
		    WesLogger logger,
		    CancellationToken ct
	  ) {
		    Contract.NotNull(dev);

		    // Because this method is not async, a cancelled token throws here straight to the
		    // caller before anything is sent, not through the returned task.
		    ct.ThrowIfCancellationRequested();

		    return dev.SendSoapCommand(
				  logger,
				  (opsmb, t) => opsmb.GetMDSSetting(t),
				  ct
		    );
	  }

	  // SetMDSSetting
	  public Task<SoapRequest> SetMdsSettingAsync(
		    OpenPlatformDevice dev,
		    WesLogger logger,
		    bool enable,
		    bool enableVizualisation,
		    CancellationToken ct
	  ) {
		    Contract.NotNull(dev);

		    ct.ThrowIfCancellationRequested();

		    return dev.SendSoapCommand(
				  logger,
				  (opsmb, t) => opsmb.SetMDSSetting(t, enable, enableVizualisation),
				  ct
		    );
	  }

	  // SetEnergySaveSettings
	  public Task<SoapRequest> SetEnergySaveSettings(
		    OpenPlatformDevice dev,
		    WesLogger logger,
		    int? autoClear,
		    int? autoPwrSave,
		    int? sleepTimer,
		    bool? enableSuperSleep,
		    CancellationToken ct
	  ) {
		    Contract.NotNull(dev);

		    ct.ThrowIfCancellationRequested();

		    return dev.SendSoapCommand(
				  logger,
				  (opsmb, t) => opsmb.SetEnergySaveSettings(t, autoClear, autoPwrSave, sleepTimer, enableSuperSleep),
				  ct
		    );
	  }

	  public async Task<SecuritySetting?> GetSecuritySetting(
				OpenPlatformDevice dev,
				WesLogger logger,
				CancellationToken ct
				) {
				Contract.NotNull(dev);
				SoapRequest r = await dev.SendSoapCommand(
						 logger,
						 (osmb, t) => osmb.GetSecuritySetting(t),
						 ct
						 );
				// The finished request is handed to the same-named overload, which also receives
				// the device's platform version.
				return GetSecuritySetting(r, dev.OpenPlatformVersion);
	  }

}
