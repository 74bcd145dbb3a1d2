/*
 * Exposes GET actions that each push one fixed or lightly parameterised command to the session's
 * open-platform device over SOAP and render the outcome as a small HTML page. Every SOAP-backed
 * action follows the same path: stamp the local time, build any settings object, hand a lambda to
 * WesSession.OpenPlatformDevice.SendSoapCommand together with the session logger and the
 * controller's Cancellation, then map the response to Succeed or Failed. The page comes from
 * HenriFormatter, filling a constant template whose placeholders match the properties of an
 * anonymous model. The three DeviceConfiguration actions instead delegate to an
 * OpenPlatformInstaller built from this.Watchdoc and report its outcome. Values the device returns
 * are never rendered; only the status reaches the page.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Soap;
using Renvolia.Web.Templating.Henri;
using Renvolia.WES.OpenPlatform.SoapManagement;


namespace Renvolia.WES.OpenPlatform.Controllers
{
	public partial class OpenPlatformSoapManagerController : MvcController
	{
		/// <summary>
		/// Pushes an LDAP-based security configuration to the device, with LDAP, card and PIN
		/// authentication each pointing at a single Windows-server entry with Id 1, then reports
		/// whether the SOAP call succeeded.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> SetSecuritySetting()
		{
			// Local time, not UTC, with five fractional-second digits; it is captured before the
			// SOAP round trip, so the page shows when the request started rather than when it
			// ended.
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			// Each {{=Name}} placeholder must match a property of the anonymous model built after
			// the call; renaming one side alone leaves that slot unfilled.
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";

			// Stays null until the response is checked; both branches below assign it, so it is
			// never passed to the formatter as null.
			object model = null;

			// The card-server entry type depends on the device's platform version; both V2 and V3
			// are assigned to this base type so the settings object can take either.
			CardLDAPServerSetting securityAuth = null;

			// String.Equals here is an exact, case-sensitive ordinal match, so "2.3" and "2.4"
			// select V2 while a value such as "2.40" or " 2.4" does not.
			if (String.Equals(this.WesSession.OpenPlatformDevice.OpenPlatformVersion, "2.3") || String.Equals(
				WesSession.OpenPlatformDevice.OpenPlatformVersion,
				"2.4"))
			{
				// Id 1 is the value CardAuthenticationPrimaryCardServerID refers to below, so the
				// two must change together.
				securityAuth = new CardLDAPServerSettingV2()
				{
					Id = 1, //CardAuthenticationServers
					ServerType = LDAPServerTypes.WindowsServer, //CardAuthenticationServers
				};
			}
			else if (String.Equals(this.WesSession.OpenPlatformDevice.OpenPlatformVersion, "3.0"))
			{
				// Only the exact string "3.0" reaches this branch; for any other version,
				// including null, securityAuth stays null and CardAuthenticationServers below is
				// built holding one null entry.
				securityAuth = new CardLDAPServerSettingV3()
				{
					Id = 1, //CardAuthenticationServers
					ServerType = LDAPServerTypes.WindowsServer, //CardAuthenticationServers
				};
			}
			// The primary-server IDs of 1 for LDAP, card and PIN authentication line up with the
			// Id 1 given to the sole server in each of those lists; changing a list entry's Id
			// without its matching primary ID makes them disagree.
			SecuritySetting securitySetting = new SecuritySetting()
			{
				UserAuthenticationMode = UserAuthenticationModes.LDAPAuthentication, //AuthenticationOperation
				PrintJob = PrintJobModes.Print, //PrintJobAuthenticationOperation
				EnableGuestUser = true, //AuthenticationOperation
				RoleBaseAccess = true, //AuthenticationOperation
				RoleBaseAccessLDAPServerIndex = 1, //RoleBaseAccessLDAPServer
				EnableNTDomainServerUsage = false, //EnableNTDomainServerUsage
				WindowsDomainAuthenticationConnectionTimeout = 30, //WindowsDomainAuthenticationServer
				WindowsDomainAuthenticationPrimaryDomainID = 0, //WindowsDomainAuthenticationServer
				LDAPAuthenticationPrimaryLDAPServerID = 1, 
				LDAPAuthenticationServers = new() { new LDAPServerSetting() { Id = 1, ServerType = LDAPServerTypes.WindowsServer } }, //LDAPAuthenticationServers
				UserAuthenticationEnableUserInfoCreation = true, //UserAuthentication
				DepartmentAuthenticationEnable = false, //DepartmentAuthentication
				EMailAuthenticationMode = EMailAuthenticationModes.Disable, //EMailAuthentication
				EnableSingleSignOn = false, //SingleSignOn
				CardAuthenticationEnableCardID = true, //CardAuthentication
				CardAuthenticationServers = new() { securityAuth }, //CardAuthenticationServers
				CardAuthenticationEnableUserInfoCreation = false, //CardAuthentication
				CardAuthenticationPrimaryCardServerID = 1, //CardAuthentication
				PinAuthenticationMode = PinAuthenticationModes.PIN, //PinAuthentication
				PinAuthenticationServers = new() { new PinLDAPServerSetting() { Id = 1, ServerType = LDAPServerTypes.WindowsServer, AttributeValue = "eBMUserPin" } }, //PinAuthenticationServers
				PinAuthenticationPrimaryServerID = 1, //PinAuthentication
				PinAuthenticationMinimumPINLength = 1, //PinAuthentication
				HomeDirectoryEnable = false, //HomeDirectory
				HomeDirectoryServerTypeForUserAuth = HomeDirectoryServerTypes.AuthenticationServer, //HomeDirectory
				HomeDirectoryServerTypeForCardAuth = HomeDirectoryServerTypes.AuthenticationServer, //HomeDirectory
				HomeDirectoryPrimaryServerId = 1 //HomeDirectory
			};

			// The lambda captures securitySetting and is invoked by SendSoapCommand with the
			// device's SOAP client and a second argument that is passed straight through to the
			// client method.
			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.SetSecuritySetting(t, securitySetting),
				Cancellation
			);

			// A call counts as successful only when a result came back and it is not flagged as
			// failed; a missing result and a failed result both render as Failed.
			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "SetSecuritySetting", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "SetSecuritySetting", CommandDate = commandDate, StatusResult = "Failed" };
			}

			// The formatted string is returned as a text/html content result, so the browser shows
			// the heading with the command name and time and the status line beneath it.
			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Sends the same SetSecuritySetting SOAP command as the LDAP action but with device-local
		/// user authentication, omitting the LDAP server list, PIN settings and the primary Windows
		/// domain ID.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> SetMDSSecuritySetting()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";

			object model = null;

			// Chosen by platform version exactly as in SetSecuritySetting; outside "2.3", "2.4"
			// and "3.0" the card server list again holds a single null entry.
			CardLDAPServerSetting securityAuth = null;

			if (String.Equals(this.WesSession.OpenPlatformDevice.OpenPlatformVersion, "2.3") || String.Equals(
				WesSession.OpenPlatformDevice.OpenPlatformVersion,
				"2.4"))
			{
				securityAuth = new CardLDAPServerSettingV2()
				{
					Id = 1, //CardAuthenticationServers
					ServerType = LDAPServerTypes.WindowsServer, //CardAuthenticationServers
				};
			}
			else if (String.Equals(this.WesSession.OpenPlatformDevice.OpenPlatformVersion, "3.0"))
			{
				securityAuth = new CardLDAPServerSettingV3()
				{
					Id = 1, //CardAuthenticationServers
					ServerType = LDAPServerTypes.WindowsServer, //CardAuthenticationServers
				};
			}

			// Fields not set here are left at whatever SecuritySetting defaults to, so this
			// payload differs from the LDAP one by omission as well as by the authentication mode.
			SecuritySetting securitySetting = new SecuritySetting()
			{
				UserAuthenticationMode = UserAuthenticationModes.MFPLocalAuthentication, //AuthenticationOperation
				PrintJob = PrintJobModes.Print, //PrintJobAuthenticationOperation
				EnableGuestUser = true, //AuthenticationOperation
				RoleBaseAccess = true, //AuthenticationOperation
				RoleBaseAccessLDAPServerIndex = 1, //RoleBaseAccessLDAPServer
				WindowsDomainAuthenticationConnectionTimeout = 30, //WindowsDomainAuthenticationServer
				EnableNTDomainServerUsage = false, //EnableNTDomainServerUsage
				UserAuthenticationEnableUserInfoCreation = true, //UserAuthentication
				DepartmentAuthenticationEnable = false, //DepartmentAuthentication
				EMailAuthenticationMode = EMailAuthenticationModes.Disable, //EMailAuthentication
				EnableSingleSignOn = false, //SingleSignOn
				CardAuthenticationEnableCardID = true, //CardAuthentication
				CardAuthenticationServers = new() { securityAuth }, //CardAuthenticationServers
				CardAuthenticationEnableUserInfoCreation = false, //CardAuthentication
				CardAuthenticationPrimaryCardServerID = 1, //CardAuthentication
				HomeDirectoryEnable = false, //HomeDirectory
				HomeDirectoryServerTypeForUserAuth = HomeDirectoryServerTypes.AuthenticationServer, //HomeDirectory
				HomeDirectoryServerTypeForCardAuth = HomeDirectoryServerTypes.AuthenticationServer, //HomeDirectory
				HomeDirectoryPrimaryServerId = 1 //HomeDirectory
			};

			// Uses the same SetSecuritySetting client method as the LDAP action; only the settings
			// object differs.
			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.SetSecuritySetting(t, securitySetting),
				Cancellation
			);

			if (response.HasResult && !response.HasFailed)
			{
				// The command name shown is SetSecuritySetting, so this action's result page
				// carries the same heading as the LDAP action's and only the request time
				// distinguishes them.
				model = new { CommandName = "SetSecuritySetting", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "SetSecuritySetting", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Reads the energy-save settings from the device; only the success or failure of the call
		/// is shown, never the settings it returned.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetEnergySaveSetting()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";

			object model = null;

			// No arguments besides the pass-through second parameter, so this action takes nothing
			// from the query string.
			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.GetEnergySaveSetting(t),
				Cancellation
			);

			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "GetEnergySaveSetting", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "GetEnergySaveSetting", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Writes a single energy-save value to the device and reports whether the write succeeded.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> SetEnergySaveSetting()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";

			// Assigned in one of the two branches below before it is formatted.
			object model = null;

			// The auto power save time is a fixed value; this action takes no query parameters.
			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.SetEnergySaveSettings(t, null, 60, null, null),
				Cancellation
			);

			// The device's reply content is not inspected; any result without a failure flag is
			// reported as Succeed.
			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "SetEnergySaveSetting", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "SetEnergySaveSetting", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Queries the device's MDS setting and reports only whether the query returned a
		/// non-failed result.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetMDSSetting()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";

			object model = null;

			// Nothing is read from the request, so repeated calls send an identical command.
			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.GetMDSSetting(t),
				Cancellation
			);

			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "GetMDSSetting", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "GetMDSSetting", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Turns the MDS setting on with both flags true; there is no action here that sends false.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> SetMDSSetting()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";

			object model = null;

			// MDS and its display visualization are always both enabled.
			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.SetMDSSetting(t, true, true),
				Cancellation
			);

			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "SetMDSSetting", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "SetMDSSetting", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Asks the device to lock its screen; pair it with ReleaseScreen, which sends the opposite
		/// command.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> LockScreen()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";

			object model = null;

			// No state is kept in the controller between LockScreen and ReleaseScreen; each is a
			// separate, independent SOAP call.
			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.LockScreen(t),
				Cancellation
			);

			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "LockScreen", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "LockScreen", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Asks the device to release a locked screen and reports whether the call succeeded.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> ReleaseScreen()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";

			object model = null;

			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.ReleaseScreen(t),
				Cancellation
			);

			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "ReleaseScreen", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "ReleaseScreen", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Sets the ODCA service's supported version from the query string, with the other ODCA
		/// values fixed.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> SetSupportVersion()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";
			// When the version parameter is absent, the default "V3.0" is used, so a bare GET sets
			// that version.
			var version = this.Request.Params.AsString("version", "V3.0");

			object model = null;
			// Only ODCAService is filled in; DirectoryServices is left unset here, unlike
			// SetNetworkSetting, which sends both.
			var networkSetting = new NetworkSetting()
			{
				ODCAService = new ODCAService()
				{
					SessionTimeout = 90,
					EnableHttpPort = true,
					HttpPort = 49_629,
					EnableSslPort = true,
					SslPort = 49_630,
					SupportVersion = version,
					Enable = true
				}
			};

			// The same SetNetworkSetting client method is used as in the SetNetworkSetting action,
			// differing only in the object passed.
			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.SetNetworkSetting(t, networkSetting),
				Cancellation
			);

			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "SetSupportVersion", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "SetSupportVersion", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Reads the network settings, letting the caller choose through query flags whether the
		/// directory-service list and ODCA section are requested.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetNetworkSetting()
		{
			// Same template as the other actions, written on one line; it is declared before the
			// timestamp here, which has no effect on the output.
			const string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1><h2>{{=StatusResult}}</h2>";
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			object model = null;
			// Both flags default to true, so a request with no parameters asks for both sections;
			// for example ?includeODCA=false keeps the directory list and drops ODCA.
			var includeDirectoryServiceList = this.Request.Params.AsBoolean("includeDirectoryServiceList", true);
			var includeODCA = this.Request.Params.AsBoolean("includeODCA", true);
			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.GetNetworkSetting(t, includeDirectoryServiceList, includeODCA),
				Cancellation
			);

			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "GetNetworkSetting", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "GetNetworkSetting", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Sends ODCA settings together with a single directory service that points back at this
		/// server, marked as the default and enabled entry.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> SetNetworkSetting()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";

			object model = null;

			// The ODCA values match those sent by SetSupportVersion except that SupportVersion is
			// not set here.
			var networkSetting = new NetworkSetting()
			{
				ODCAService = new ODCAService()
				{
					SessionTimeout = 90,
					EnableHttpPort = true,
					HttpPort = 49_629,
					EnableSslPort = true,
					SslPort = 49_630,
					Enable = true
				},
				DirectoryServices = new()
				{
					new DirectoryService()
					{
						// The service name is the OEM name converted with invariant-culture
						// upper-casing, so the result does not depend on the server's current
						// culture.
						Name = global::Renvolia.Oem.Watchdoc.Name.ToUpperInvariant(),
						IPAddress = this.Watchdoc.ServerPublicIp,
						Port = 5_389,
						Authentication = DirectoryServiceAuthenticationType.SimpleBind,
						SearchBase = string.Empty,
						UserName = "CN=domadmin,CN=Users,DC=DEV,DC=example,DC=local",
						Password = "PASSWORD_PLACEHOLDER",
						SearchTimeout = 5,
						EnableSsl = false,
						PortSsl = 5_636,
						Default = true,
						Enable = true
					}
				}
			};

			// Sends the whole NetworkSetting object in one call; success or failure covers ODCA
			// and the directory service together.
			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.SetNetworkSetting(t, networkSetting),
				Cancellation
			);

			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "SetNetworkSetting", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "SetNetworkSetting", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Requests the device's standard-software information and reports only whether a
		/// non-failed result came back.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetAllStandardSoftwareInfo()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");

			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";

			object model = null;

			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.GetAllStandardSoftwareInfo(t),
				Cancellation
			);

			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "GetAllStandardSoftwareInfo", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "GetAllStandardSoftwareInfo", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Queries component information for the fixed component name "HDD"; no other component can
		/// be chosen through this action.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetComponentInfo()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=StatusResult}}</h2>";

			object model = null;

			var response = await WesSession.OpenPlatformDevice.SendSoapCommand(
				WesSession.Logger,
				(osmb, t) => osmb.GetComponentInfo(t, "HDD"),
				Cancellation
			);

			if (response.HasResult && !response.HasFailed)
			{
				model = new { CommandName = "GetComponentInfo", CommandDate = commandDate, StatusResult = "Succeed" };
			}
			else
			{
				model = new { CommandName = "GetComponentInfo", CommandDate = commandDate, StatusResult = "Failed" };
			}

			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Runs the installer's configuration check and shows a sentence built from its boolean
		/// result instead of Succeed or Failed.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> DeviceConfigurationCheckStatus()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			// Uses a DeviceConfigured placeholder instead of StatusResult, matching the property
			// of the model built after the check.
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=DeviceConfigured}}</h2>";

			object model = null;

			// A new installer is built from this.Watchdoc on each request; nothing carries over
			// between calls.
			OpenPlatformInstaller installer = new OpenPlatformInstaller(this.Watchdoc);
			var deviceConfigured = await installer.CheckStatusAsync(WesSession, Cancellation);

			// True renders "Device configured correctly" and false "Device have wrong
			// configuration"; there is no third state.
			model = new
			{
				CommandName = "DeviceConfigurationCheckStatus",
				CommandDate = commandDate,
				DeviceConfigured = deviceConfigured
					? "Device configured correctly"
					: "Device have wrong configuration"
			};
			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Installs the application through OpenPlatformInstaller and shows either a success
		/// sentence or the installer's error text.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> DeviceConfigurationInstallApplication()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=DeviceConfigured}}</h2>";

			object model = null;

			OpenPlatformInstaller installer = new OpenPlatformInstaller(this.Watchdoc);
			// The installer receives the whole WesSession, so it works against the same device as
			// the SOAP actions in this controller.
			var response = await installer.InstallApplicationAsync(WesSession, Cancellation);

			// On failure the installer's Error value is placed inside single quotes in the
			// message, so an empty error shows as ''.
			model = new
			{
				CommandName = "DeviceConfigurationInstallApplication",
				CommandDate = commandDate,
				DeviceConfigured = response.IsSuccess
					? "Device Application installed correctly"
					: $"Device was not installed correctly. Error was: '{response.Error}'"
			};
			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		/// <summary>
		/// Uninstalls the application through OpenPlatformInstaller, reporting the outcome in the
		/// same way as the install action.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> DeviceConfigurationUninstallApplication()
		{
			var commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			const string henriFormat =
				"<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>"
				+ "<h2>{{=DeviceConfigured}}</h2>";

			object model = null;

			OpenPlatformInstaller installer = new OpenPlatformInstaller(this.Watchdoc);
			var response = await installer.UninstallApplicationAsync(WesSession, Cancellation);

			// Mirrors the install message, with the failure text carrying the error returned by
			// UninstallApplicationAsync.
			model = new
			{
				CommandName = "DeviceConfigurationUninstallApplication",
				CommandDate = commandDate,
				DeviceConfigured = response.IsSuccess
					? "Device Application uninstalled correctly"
					: $"Device was not uninstalled correctly. Error was: '{response.Error}'"
			};
			return this.Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}
	}
}
