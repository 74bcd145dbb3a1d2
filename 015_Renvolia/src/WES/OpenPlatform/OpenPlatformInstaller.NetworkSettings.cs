/*
 * Sets up and checks the ODCA service and LDAP directory service of an Open Platform device over
 * SOAP, as part of the installer. EnsureODCAVersion reads the device's network settings, pushes a
 * new ODCA SupportVersion when it does not match, then reads the settings back to confirm.
 * CheckIsSDK4 sets the shared IsSDK4 flag, which BuildInstallNetworkSettings reads to decide
 * whether to send authentication attributes, so the probe has to run before the install settings
 * are built. SetNetworkSettings writes the built settings and then compares them with what the
 * device reports, using the private CheckNetworkSettings overload; the async CheckNetworkSettings
 * only reads and compares. RemoveNetworkSettings writes an ODCA-only configuration with an empty
 * directory list.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Ldap.Server;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Soap;
using Renvolia.WES.OpenPlatform.SoapManagement;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.WES.OpenPlatform
{
	public partial class OpenPlatformInstaller
	{
		/// <summary>
		/// The requested version is given without a prefix and is sent as "V" plus the version, so
		/// "2.4" is written as SupportVersion "V2.4". When the device already matches, no write is
		/// made and the result is Success with a null message key.
		/// </summary>
		public async Task<ActionResult> EnsureODCAVersion(OpenPlatformDevice dev, string version, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));
			Contract.NotNullOrEmpty(version, nameof(version));
			bool success = true;
			string message = null;

			// The first read is retried once after two seconds. If both attempts fail or fault,
			// the method stops before parsing.
			SoapRequest soapResult = await dev.SendSoapCommand(logger, (osmb, t) => osmb.GetNetworkSetting(t), ct);
			if (soapResult.HasFailed || soapResult.HasFaulted)
			{
				await Task.Delay(TimeSpan.FromSeconds(2), ct);
				soapResult = await dev.SendSoapCommand(logger, (osmb, t) => osmb.GetNetworkSetting(t), ct);
			}

			if (soapResult.HasFailed || soapResult.HasFaulted)
			{
				return new ActionResult()
				{
					Status = ActionStatus.Failure,
					Name = nameof(EnsureODCAVersion),
					MessageKey = soapResult.Error?.Message
				};
			}

			var networkSettings = SoapMessageParser.GetNetworkSetting(soapResult);
			string deviceVersion = networkSettings.ODCAService.SupportVersion;
			// This substitution happens only when the device both reports no version and is
			// flagged as OKI. Any other device with an empty version goes to MatchesVersions
			// unchanged.
			bool isOkiWithoutVersion = string.IsNullOrEmpty(deviceVersion) && dev.IsOki;
			if (isOkiWithoutVersion)
				deviceVersion = "2.4";  //OKI devices or other models supporting ODCA/2.4 doesn't return a SupportVersion attribute

			if (!MatchesVersions(deviceVersion, version))
			{ //Updating
				// The update carries only the ODCA service, using the constant default ports, not
				// the ports from the device's SOAP configuration.
				var networkSettingsToSend = new NetworkSetting()
				{
					ODCAService = new ODCAService()
					{
						SessionTimeout = 90,
						EnableHttpPort = true,
						HttpPort = OpenPlatformConstantes.MfpDefaultServicePort,
						EnableSslPort = true,
						SslPort = OpenPlatformConstantes.MfpDefaultSslServicePort,
						SupportVersion = $"V{version}",
						Enable = true
					}
				};
				// The result of the write is not inspected. Success is decided only by reading the
				// settings back below.
				await dev.SendSoapCommand(logger, (opsmb, t) => opsmb.SetNetworkSetting(t, networkSettingsToSend), ct);
				// The device is given five seconds to apply the change, and a failed read-back is
				// retried once after seven more seconds. Cancelling ct during any delay throws
				// instead of returning a result.
				await Task.Delay(TimeSpan.FromSeconds(5), ct);
				soapResult = await dev.SendSoapCommand(logger, (osmb, t) => osmb.GetNetworkSetting(t), ct);
				//Retry once if request fail
				if (soapResult.HasFailed || soapResult.HasFaulted)
				{
					await Task.Delay(TimeSpan.FromSeconds(7), ct);
					soapResult = await dev.SendSoapCommand(logger, (osmb, t) => osmb.GetNetworkSetting(t), ct);
				}
				if (soapResult.HasFailed || soapResult.HasFaulted)
				{
					success = false;
					message = soapResult.Error?.Message;
				}
				else
				{
					networkSettings = SoapMessageParser.GetNetworkSetting(soapResult);
					success = MatchesVersions(networkSettings.ODCAService.SupportVersion, version);
					// The read-back succeeded, but the device still reports a version that does
					// not match.
					message = success ? null : "openplatform/configurator/openplatformversiontesting/wrongodcaversion";
				}
			}

			return new ActionResult()
			{
				Status = success ? ActionStatus.Success : ActionStatus.Failure,
				Name = nameof(EnsureODCAVersion),
				MessageKey = message,
			};
		}

		/// <summary>
		/// Probes the device with a GetHomeSetting request for "Public". A successful reply is
		/// taken to mean SDK 4 or later and sets IsSDK4. The returned status is always Success,
		/// because a failed probe only means an older SDK. IsSDK4 is never reset to false here.
		/// </summary>
		private async Task<ActionResult> CheckIsSDK4(OpenPlatformDevice dev, WesLogger logger, CancellationToken ct)
		{
			if (ct.IsCancellationRequested)
				ct.ThrowIfCancellationRequested();

			SoapRequest soapResult = await dev.SendSoapCommand(logger, (osmb, t) => osmb.GetHomeSetting(t, "Public"), ct);

			if (soapResult.HasFaulted || soapResult.HasFailed)
			{
				return new ActionResult() { MessageKey = "SDK Version < 4", Name = "Check is SDK4", Status = ActionStatus.Success };
			}
			else
			{
				IsSDK4 = true;
				return new ActionResult() { MessageKey = "SDK Version >= 4", Name = "Check is SDK4", Status = ActionStatus.Success };
			}
		}

		/// <summary>
		/// Writes the install settings, then polls the device until it returns them and validates
		/// them. The pair's value is the Id of the device's matching directory service, or -1 on
		/// any failure.
		/// </summary>
		private async Task<KeyValuePair<ActionResult, int>> SetNetworkSettings(OpenPlatformDevice dev, string ldapBindCn, string ldapBindPassword, int ldapPort, bool ldapSsl, string serverIp, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));
			Contract.NotNullOrEmpty(ldapBindCn, nameof(ldapBindCn));
			Contract.NotNullOrEmpty(ldapBindPassword, nameof(ldapBindPassword));
			Contract.NotNullOrEmpty(serverIp, nameof(serverIp));

			var networkSettings = BuildInstallNetworkSettings(dev.Context, ldapBindCn, ldapBindPassword, ldapPort, ldapSsl, dev.SoapConfiguration.GetHttpPort(), dev.SoapConfiguration.GetSslPort(), serverIp);
			bool success = true;
			string message = null;

			SoapRequest soapResult = await dev.SendSoapCommand(logger, (osmb, t) => osmb.SetNetworkSetting(t, networkSettings), ct);
			// The text of a SOAP fault depends on the protocol version. For a version other than
			// 1.1 or 1.2, success becomes false but the message stays null.
			if (soapResult.ResultFault != null)
			{
				success = false;
				if (soapResult.ProtocolVersion == SoapProtocolVersion.Soap11)
					message = "Code=" + soapResult.ResultFault.FaultCode + " / FaultString=" + soapResult.ResultFault.ReasonText;
				else if (soapResult.ProtocolVersion == SoapProtocolVersion.Soap12)
					message = "Code=" + soapResult.ResultFault.FaultCode + " / SubCode=" + soapResult.ResultFault.Subcode + " / Reason=" + soapResult.ResultFault.ReasonText;
			}
			else if (soapResult.HasFailed)
			{
				success = false;
				// A plain transport or HTTP failure with no SOAP fault body.
				message = string.Format("SetNetworksSettings failed (HTTP code={0}, {1})", soapResult.Code, soapResult.ResultText);
			}

			if (!success)
				return Collections.KeyValuePair.Create(new ActionResult() { Status = ActionStatus.Failure, MessageKey = message, Name = "Network settings" }, -1);

			//Retrieving the new settings
			NetworkSetting settings = null;
			// Polls up to ten times, waiting three seconds before each read, so the device has
			// about thirty seconds to answer before the reboot message is returned.
			int retry = 0;
			do
			{
				await Task.Delay(TimeSpan.FromSeconds(3), ct);
				settings = await SoapMessageParser.GetNetworkSetting(dev, logger, ct, includeDirectories: true);
				retry++;
			} while (settings == null && retry < 10);

			if (settings == null)
				return Collections.KeyValuePair.Create(new ActionResult() { Status = ActionStatus.Failure, MessageKey = "Error while communicating with device. Please reboot it and try again.", Name = "Network settings" }, -1);

			// The expected settings built above are compared with the device's copy. The out Id is
			// set only once a single matching directory service is found.
			var result = CheckNetworkSettings(settings, networkSettings, out int deviceDirectoryServiceId);
			return Collections.KeyValuePair.Create(result, deviceDirectoryServiceId);
		}

		/// <summary>
		/// Checks the device without writing to it: it makes one read with no retry and discards
		/// the directory service Id. It builds the expected settings the same way
		/// SetNetworkSettings does, so both depend on IsSDK4 in the same way.
		/// </summary>
		private async Task<ActionResult> CheckNetworkSettings(OpenPlatformDevice dev, string ldapBindCn, string ldapBindPassword, int ldapPort, bool ldapSsl, string serverIp, WesLogger logger, CancellationToken ct)
		{
			Contract.NotNull(dev, nameof(dev));
			Contract.NotNullOrEmpty(ldapBindCn, nameof(ldapBindCn));
			Contract.NotNullOrEmpty(ldapBindPassword, nameof(ldapBindPassword));
			Contract.NotNullOrEmpty(serverIp, nameof(serverIp));

			var networkSettings = BuildInstallNetworkSettings(dev.Context, ldapBindCn, ldapBindPassword, ldapPort, ldapSsl, dev.SoapConfiguration.GetHttpPort(), dev.SoapConfiguration.GetSslPort(), serverIp);
			var remoteSettings = await SoapMessageParser.GetNetworkSetting(dev, logger, ct, includeDirectories: true);
			if (remoteSettings == null)
				return new ActionResult() { Status = ActionStatus.Failure, MessageKey = "Error while communicating with device. Please reboot it and try again.", Name = "Network settings" };
			return CheckNetworkSettings(remoteSettings, networkSettings, out var _);
		}

		/// <summary>
		/// Clears the directory services by sending an empty list, and resets ODCA to the constant
		/// default ports. Failure or fault both map to Failure, and the error message, if any,
		/// becomes the message key.
		/// </summary>
		private async Task<ActionResult> RemoveNetworkSettings(OpenPlatformDevice dev, WesLogger logger, CancellationToken ct)
		{
			var settings = BuildUninstallNetworkSettings();

			SoapRequest soapResult = await dev.SendSoapCommand(logger, (osmb, t) => osmb.SetNetworkSetting(t, settings), ct);

			return new ActionResult() { MessageKey = soapResult.Error?.Message, Name = "Set network settings", Status = soapResult.HasFailed || soapResult.HasFaulted ? ActionStatus.Failure : ActionStatus.Success };
		}

		/// <summary>
		/// Builds the settings that SetNetworkSettings writes and CheckNetworkSettings expects. The
		/// LDAP port goes into whichever slot matches ldapSsl, and the other slot gets a default.
		/// For example, with ldapPort 636 and ldapSsl true, PortSsl is 636 and Port is
		/// DspLdapServerConfig.DefaultPort. With ldapPort 389 and ldapSsl false, Port is 389 and
		/// PortSsl is the default SSL port.
		/// </summary>
		private NetworkSetting BuildInstallNetworkSettings(WatchdocContext context, string ldapBindCn, string ldapBindPassword, int ldapPort, bool ldapSsl, int deviceSoapPort, int deviceSSLSoapPort, string ipAddress)
		{
			Contract.NotNullOrEmpty(ldapBindCn, nameof(ldapBindCn));
			Contract.NotNullOrEmpty(ldapBindPassword, nameof(ldapBindPassword));
			Contract.NotNullOrEmpty(ipAddress, nameof(ipAddress));

			AuthAttributes authAtributes = null;
			// On SDK 4 devices the directory service also maps the device's user fields to LDAP
			// attribute names. On older SDKs AuthAttribute stays null.
			if (IsSDK4)
			{
				authAtributes = new AuthAttributes() { EmailAddress = "mail", FromName = "displayName", UserName = "displayName", PINcode = "eBMUserPin", CardInformation = "eBMUserCard" };
			}

			var networkSettings = new NetworkSetting()
			{
				ODCAService = new ODCAService()
				{
					SessionTimeout = 90,
					EnableHttpPort = true,
					HttpPort = deviceSoapPort,
					EnableSslPort = true,
					SslPort = deviceSSLSoapPort,
					Enable = true
				},
				DirectoryServices = new List<DirectoryService>()
				{
					new DirectoryService()
					{
						// The directory service is identified by this upper-cased name.
						// CheckNetworkSettings matches it case-insensitively, so the casing on the
						// device does not matter.
						Name = Oem.Watchdoc.Name.ToUpperInvariant(),
						IPAddress = ipAddress,
						Port = ldapSsl ? DspLdapServerConfig.DefaultPort : ldapPort, //If SSL is NOT enable we can use openldap, otherwise we need to use boothldap running on customer device on 5389 port
						Authentication = DirectoryServiceAuthenticationType.SimpleBind,
						SearchBase = string.Empty,
						UserName = ldapBindCn,
						Password = ldapBindPassword,
						SearchTimeout = 5,
						EnableSsl = ldapSsl,
						PortSsl = ldapSsl ? ldapPort : DspLdapServerConfig.DefaultSslPort,
						AuthAttribute = authAtributes,
						Default = true,
						Enable = true
					}
				}
			};
			return networkSettings;
		}

		private NetworkSetting BuildUninstallNetworkSettings()
		{
			var networkSettings = new NetworkSetting()
			{
				ODCAService = new ODCAService()
				{
					SessionTimeout = 90,
					EnableHttpPort = true,
					HttpPort = OpenPlatformConstantes.MfpDefaultServicePort,
					EnableSslPort = true,
					SslPort = OpenPlatformConstantes.MfpDefaultSslServicePort,
					Enable = true
				},
				DirectoryServices = new List<DirectoryService>()
			};
			return networkSettings;
		}

		/// <summary>
		/// Compares the device's settings with the wanted settings one field at a time and returns
		/// the first mismatch as a Failure, so the order of the checks decides which message key is
		/// reported. The out Id stays -1 unless exactly one matching directory service exists. Only
		/// the first wanted directory service is checked.
		/// </summary>
		private ActionResult CheckNetworkSettings(NetworkSetting deviceSettings, NetworkSetting settings, out int deviceDirectoryServiceId)
		{
			deviceDirectoryServiceId = -1;

			if (deviceSettings.ODCAService.Enable != settings.ODCAService.Enable)
			{
				return new ActionResult()
				{
					MessageKey = "openplatform/configurator/networksetting/odcaserviceenablemismatch",
					Name = "Network settings",
					Status = ActionStatus.Failure
				};
			}
			// The device's own SSL flag decides which port is checked. With SSL on, the wanted
			// settings must also enable SSL and use the same port. With SSL off, the device must
			// have HTTP enabled and the HTTP ports must match.
			if (deviceSettings.ODCAService.EnableSslPort)
			{
				if (!settings.ODCAService.EnableSslPort)
				{
					return new ActionResult()
					{
						MessageKey = "openplatform/configurator/networksetting/odcaserviceenablesslportmismatch",
						Name = "Network settings",
						Status = ActionStatus.Failure
					};
				}
				if (deviceSettings.ODCAService.SslPort != settings.ODCAService.SslPort)
				{
					return new ActionResult()
					{
						MessageKey = "openplatform/configurator/networksetting/odcaservicesslportmismatch",
						Name = "Network settings",
						Status = ActionStatus.Failure
					};
				}
			}
			else
			{
				if (!deviceSettings.ODCAService.EnableHttpPort)
				{
					return new ActionResult()
					{
						MessageKey = "openplatform/configurator/networksetting/odcaserviceenablehttpportmismatch",
						Name = "Network settings",
						Status = ActionStatus.Failure
					};
				}
				if (deviceSettings.ODCAService.HttpPort != settings.ODCAService.HttpPort)
				{
					return new ActionResult()
					{
						MessageKey = "openplatform/configurator/networksetting/odcaservicehttpportmismatch",
						Name = "Network settings",
						Status = ActionStatus.Failure
					};
				}
			}
			// A device with no directory services fails here, before the wanted entry is looked
			// up.
			if (!deviceSettings.HaveDirectoryServices)
			{
				return new ActionResult()
				{
					MessageKey = "openplatform/configurator/networksetting/nodirectoryservice",
					Name = "Network settings",
					Status = ActionStatus.Failure
				};
			}

			//Checking directory service settings
			var directoryServiceWanted = settings.DirectoryServices[0];
			// A device entry counts as ours if either its name or its IP address matches, ignoring
			// case. So an entry renamed on the device but still pointing at our IP is still found.
			Func<DirectoryService, bool> IsCurrentDirectoryService = (ds) =>
			{
				//Check if it is the same directory servie (if not, user is customized it and we should not overwrite it)
				if (string.Equals(ds.Name, directoryServiceWanted.Name, StringComparison.InvariantCultureIgnoreCase))
					return true;
				if (string.Equals(ds.IPAddress, directoryServiceWanted.IPAddress, StringComparison.InvariantCultureIgnoreCase))
					return true;
				return false;
			};
			bool foundDirectoryService = false;
			DirectoryService dds = null;
			// All entries are scanned. A second match fails immediately, because it would be
			// unclear which entry to trust.
			foreach (var item in deviceSettings.DirectoryServices)
			{
				if (IsCurrentDirectoryService(item))
				{
					if (foundDirectoryService == true)
					{
						return new ActionResult()
						{
							MessageKey = "openplatform/configurator/networksetting/multiplematchingdirectoryservice",
							Name = "Network settings",
							Status = ActionStatus.Failure
						};
					}
					dds = item;
					foundDirectoryService = true;
				}
			}

			if (foundDirectoryService == false)
			{
				return new ActionResult()
				{
					MessageKey = "openplatform/configurator/networksetting/nomatchingdirectoryservice",
					Name = "Network settings",
					Status = ActionStatus.Failure
				};
			}
			else
				deviceDirectoryServiceId = dds.Id;

			// This is an exact, case-sensitive comparison. An entry that was matched by name alone
			// still fails here if its IP address differs.
			if (directoryServiceWanted.IPAddress != dds.IPAddress)
			{
				return new ActionResult()
				{
					MessageKey = "openplatform/configurator/networksetting/directoryserviceipmismatch",
					Name = "Network settings",
					Status = ActionStatus.Failure
				};
			}
			if (directoryServiceWanted.Port != dds.Port)
			{
				return new ActionResult()
				{
					MessageKey = "openplatform/configurator/networksetting/directoryserviceportmismatch",
					Name = "Network settings",
					Status = ActionStatus.Failure
				};
			}
			if (directoryServiceWanted.UserName != dds.UserName)
			{
				return new ActionResult()
				{
					MessageKey = "openplatform/configurator/networksetting/directoryserviceusernamemismatch",
					Name = "Network settings",
					Status = ActionStatus.Failure
				};
			}
			if (directoryServiceWanted.Authentication != dds.Authentication)
			{
				return new ActionResult()
				{
					MessageKey = "openplatform/configurator/networksetting/directoryserviceauthenticationmismatch",
					Name = "Network settings",
					Status = ActionStatus.Failure
				};
			}
			if (directoryServiceWanted.SearchBase != dds.SearchBase)
			{
				return new ActionResult()
				{
					MessageKey = "openplatform/configurator/networksetting/directoryservicesearchbasemismatch",
					Name = "Network settings",
					Status = ActionStatus.Failure
				};
			}
			// SSL is checked only when the wanted settings enable it. When SSL is not wanted, the
			// device's SSL flag and SSL port are not compared.
			if (directoryServiceWanted.EnableSsl)
			{
				if (!dds.EnableSsl)
				{
					return new ActionResult()
					{
						MessageKey = "openplatform/configurator/networksetting/directoryservicesslmismatch",
						Name = "Network settings",
						Status = ActionStatus.Failure
					};
				}
				if (directoryServiceWanted.PortSsl != dds.PortSsl)
				{
					return new ActionResult()
					{
						MessageKey = "openplatform/configurator/networksetting/directoryservicesslportmismatch",
						Name = "Network settings",
						Status = ActionStatus.Failure
					};
				}
			}
			// The wanted entry is always marked Default, so a device entry that is not the default
			// fails here.
			if (directoryServiceWanted.Default != dds.Default)
			{
				return new ActionResult()
				{
					MessageKey = "openplatform/configurator/networksetting/directoryservicedefaultmismatch",
					Name = "Network settings",
					Status = ActionStatus.Failure
				};
			}

			// Every check passed, and deviceDirectoryServiceId holds the matched entry's Id.
			return new ActionResult()
			{
				MessageKey = null,
				Name = "Network settings",
				Status = ActionStatus.Success
			};
		}
	}
}
