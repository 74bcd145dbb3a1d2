/*
 * Configures a network printer over SNMP and HTTPS from a host given at construction. It can
 * switch authentication on or off, point the device at an authentication server and set logon
 * screen text. It can also write service-management strings, check and enable web services by OID,
 * and post form settings or reboot commands. Each SNMP operation opens its own connection from
 * SnmpConfig and disposes it before returning, except the management-data overload that reuses a
 * caller's connection. Every public operation returns a WesTaskReport, and composite operations
 * AND their sub-results into one IsSuccess flag. The HTTP helpers share one DspSettings.Post that
 * carries a Basic "admin:<password>" Authorization header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Security;
using Renvolia.Serialization;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Web.Soap;
using Renvolia.Web.Soap.DspSoap;
using Renvolia.WES.Models;

namespace Renvolia.WES.Xerox.EIP.Configurators
{
	/// <summary>
	/// Xerox CAS Configurator
	/// </summary>
	public class XeroxCasConfigurator
	{

		#region Logging...

		/// <summary>
		/// Static sink shared by every instance; each call checks its
		/// IsInfo/IsError/IsWarning/IsDebug flag first, so message strings are only built when that
		/// level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(XeroxCasConfigurator));

		#endregion

		#region Constants for Web Services OIDs

		/// <summary>
		/// Web-service status OIDs, passed as strings to IsWebServiceEnabledAsync (read) and
		/// EnableWebServiceAsync (embedded in the "OI=...:OV=1:" data string).
		/// </summary>
		private const string OID_WS_JOBLIMIT = "1.3.6.1.4.1.253.8.74.6.2.1.7.31.101.143.21";
		private const string OID_WS_XSA = "1.3.6.1.4.1.253.8.74.6.2.1.7.31.101.143.9";
		private const string OID_WS_CARDREADER = "1.3.6.1.4.1.253.8.74.6.2.1.7.31.101.143.18";
		private const string OID_WS_REGISTRATION = "1.3.6.1.4.1.253.8.74.6.2.1.7.31.101.143.1";
		private const string OID_WS_ACCESSCONFIG = "1.3.6.1.4.1.253.8.74.6.2.1.7.31.101.143.4";


		/// <summary>
		/// Form body for LockPanelAndServicesWithHttp; its ten placeholders {0}-{9} are filled in
		/// argument order with "1" or "0", so adding or moving a placeholder means changing that
		/// call's argument list in step.
		/// </summary>
		private const string PANEL_AND_SERVICES_LOCK =
			"b03801=1&b03816=1&b03805={0}&b03809={1}&b0380f={2}&b03806={3}&b03807={4}&b03808={5}&" +
			"b0380a={6}&b03810={7}&b0380d={8}&b0380e={9}&b03819=1";
		/// <summary>
		/// Fixed body posted by UnlockPanelAndServicesWithHttp; unlike the lock string it has no
		/// placeholders and is sent as is.
		/// </summary>
		private const string PANEL_AND_SERVICES_UNLOCK =
			"b03801=0&b03816=0&b03805=0&b03809=0&b0380f=0&b03806=0&b03807=0&b03808=0&b0380a=0&b03810=0&b0380d=0&b03819=1";


		/// <summary>
		/// Posted to the same panel page as the lock string by RebootDeviceWithHttp.
		/// </summary>
		private const string REBOOT_DEVICE = "820002=Restart";
		/// <summary>
		/// Constant body for SetAuthModeWithHttp; it has no placeholders, so the same values are
		/// posted on every call.
		/// </summary>
		private const string AUTH_SYSTEM = "102a03=6&102a02=3&102a04=15&102a05=30";
		/// <summary>
		/// Filled by SetXsaSettingsWithHttp in the order host, port, path, title, prompt; for
		/// example a null server with empty strings gives
		/// "102e01=&amp;102e02=80&amp;102e03=&amp;...&amp;102e06=&amp;102e07=&amp;102e08=0".
		/// </summary>
		private const string XSA_SETTINGS = "102e01={0}&102e02={1}&102e03={2}&102e04=15&102e05=0&102e05=1&102e06={3}&102e07={4}&102e08=0";
		#endregion

		#region Properties...

		/// <summary>
		/// Used both in log text and as the target host of every DspWebClient and SOAP URL; it is
		/// settable, so a change affects later calls only.
		/// </summary>
		public string DeviceHost { get; set; }
		/// <summary>
		/// Source of every SNMP connection; each method asks it for a new one with its own timeout.
		/// </summary>
		public Renvolia.Networking.Snmp.Networking.SNMP.ISnmpConfig SnmpConfig { get; }

		/// <summary>
		/// Wrapper whose inner Logger is called without a null check in all SNMP methods, while the
		/// HTTP methods use Logger?., so a null logger only works for the HTTP paths.
		/// </summary>
		private WesLogger Logger { get; }
		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="XeroxCasConfigurator"/> class.
		/// </summary>
		/// <param name="host">The host.</param>
		/// <param name="snmpConfig">The SNMP config.</param>
		/// <param name="logger"></param>
		public XeroxCasConfigurator(string host, ISnmpConfig snmpConfig, WesLogger logger)
		{
			// The constructor stores its arguments without validation.
			DeviceHost = host;
			SnmpConfig = snmpConfig;

			Logger = logger;
		}

		/// <summary>
		/// Enable/disable CAS
		/// </summary>
		/// <param name="enable"></param>
		/// <param name="ct"></param>
		/// <returns>Report</returns>
		public async Task<WesTaskReport> SetCasAsync(bool enable, CancellationToken ct)
		{
			// One report is reused and returned from every exit of this method, always with
			// TaskName "XsaAuthentication".
			WesTaskReport report = new WesTaskReport { TaskName = "XsaAuthentication" };

			// The 30-second timeout is longer than the 10 seconds used by the other SNMP methods
			// in this class.
			using (var conn = SnmpConfig.GetSnmpConnection(TimeSpan.FromSeconds(30), 3))
			{
				if (Sioux.IsInfo) Sioux.Info($"{(enable ? "Enabling" : "Disabling")} CAS on Xerox Device at {DeviceHost} ...");

				// This primary OID is first read, not written, to find out whether the device
				// exposes it at all.
				Oid oid = Oid.FromOid("1.3.6.1.4.1.253.8.74.6.2.1.9.6.101.136.1");

				Logger.Logger.Info($"{(enable? "Enabling": "Disabling")} CAS with OID 1.3.6.1.4.1.253.8.74.6.2.1.9.6.101.136.1");

				ISnmpPacket response;
				try
				{
					// A thrown exception (for example a timeout) ends the method with a failed
					// report carrying the exception message; no write is attempted.
					response = await conn.GetAsync(oid, ct);
				}
				catch (Exception ex)
				{
					Logger.Logger.Error("Cannot get SNMP value", ex);
					report.IsSuccess = false;
					report.Message = ex.Message;
					return report;
				}

				// Only a failed read with noSuchName switches to the alternate OID. Any other
				// outcome, including an invalid response with another error status, falls through
				// to the string write on the primary OID.
				if (!response.IsValid && response.ErrorStatus == SnmpError.noSuchName)
				{
					Logger.Logger.Warning($"OID does not exist on Xerox Device at {DeviceHost}, switching to 1.3.6.1.4.1.253.8.74.6.2.1.7.6.157.120.300");
					// The alternate OID takes an integer, not a string: enable writes 1 and
					// disable writes 2.
					oid = Oid.FromOid("1.3.6.1.4.1.253.8.74.6.2.1.7.6.157.120.300");

					try
					{
						// This SetAsync reuses the connection opened above, so the read and the
						// write go to the same device over one connection.
						response = await conn.SetAsync(oid, enable ? 1 : 2, ct);
					}
					catch (Exception ex)
					{
						Logger.Logger.Error("Cannot set SNMP value", ex);
						report.IsSuccess = false;
						report.Message = ex.Message;
						return report;
					}

					// On this branch the method always returns here or just below, so the
					// primary-OID write further down is never reached.
					if (response.IsValid)
					{
						if (Sioux.IsInfo) Sioux.Info($@"CAS Successfully {(enable? "enabled": "disabled")} on Xerox Device at {DeviceHost}");
						Logger.Logger.Info($@"{(enable? "Enabled": "Disabled")} with 1.3.6.1.4.1.253.8.74.6.2.1.7.6.157.120.300 OID");
						report.IsSuccess = true;
						report.Message = "Activated with 1.3.6.1.4.1.253.8.74.6.2.1.7.6.157.120.300 OID";
						return report;
					}

					if (Sioux.IsError) Sioux.Error($@"Could not {(enable ? "enable" : "disable")} CAS on Xerox Device at {DeviceHost} due to SNMP error: {response.ErrorStatus}");
					Logger.Logger.Error($"Could not {(enable? "enable": "disable")} CAS due to SNMP error: {response.ErrorStatus.ToString()}");
					report.IsSuccess = false;
					report.Message = response.ErrorStatus.ToString();
					return report;
				}

				// The primary OID takes a string value: "secure" to enable and "local" to disable.
				try
				{
					response = await conn.SetAsync(
						oid,
						enable ? "secure" : "local",
						ct);
				}
				catch (Exception ex)
				{
					Logger.Logger.Error("Cannot set SNMP value", ex);
					report.IsSuccess = false;
					report.Message = ex.Message;
					return report;
				}

				// On success the report message names the primary OID. That lets the caller tell
				// this path apart from the alternate-OID path, whose message names the other OID.
				if (response.IsValid)
				{
					if (Sioux.IsInfo) Sioux.Info($@"CAS Successfully {(enable? "enabled": "disabled")} on Xerox Device at {DeviceHost}");
					Logger.Logger.Info($@"{(enable? "Enabled": "Disabled")} with OID 1.3.6.1.4.1.253.8.74.6.2.1.9.6.101.136.1");
					report.IsSuccess = true;
					report.Message = $@"{(enable? "Activated": "Disabled")} with OID 1.3.6.1.4.1.253.8.74.6.2.1.9.6.101.136.1";
				}
				else
				{
					// When disabling, one more "local" write is tried before failing. It sits
					// outside any try block, so an exception from it reaches the caller instead of
					// becoming a report.
					if (!enable)
					{
						var retryResponse = await conn.SetAsync(oid, "local", ct);

						if (retryResponse.IsValid)
						{
							Logger.Logger.Info($@"Disabled with 1.3.6.1.4.1.253.8.74.6.2.1.9.6.101.136.1 OID and value local");
							report.IsSuccess = true;
							report.Message = $@"Disabled with 1.3.6.1.4.1.253.8.74.6.2.1.9.6.101.136.1 OID and value local";
							return report;
						}
					}
					if (Sioux.IsError) Sioux.Error($@"Could not {(enable ? "enable" : "disable")} CAS on Xerox Device at {DeviceHost} due to SNMP error: {response.ErrorStatus}");
					Logger.Logger.Error($"Could not {(enable? "enable": "disable")} CAS due to SNMP error : {response.ErrorStatus.ToString()}");
					report.IsSuccess = false;
					// genErr gets an explanatory suffix about the device's default admin password;
					// any other status is reported by its enum name alone.
					report.Message = response.ErrorStatus == SnmpError.genErr
						? $@"{response.ErrorStatus} : You need to change the default password of the device for this step"
						: response.ErrorStatus.ToString();
				}
			}

			return report;
		}

		/// <summary>
		/// Configure FIRST Xerox Authentication Server
		/// </summary>
		/// <param name="server"></param>
		/// <param name="path"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> ConfigureServerAsync(WesServerEndPoint server, string path, CancellationToken ct)
		{
			// host and port are assigned on both branches because the log lines and the final
			// report use them whichever branch ran.
			string host;
			int port;
			if (server != null)
			{
				host = server.Address;
				// Takes the port of the first entry in server.Ports whose Secure flag is set.
				port = server.Ports.FirstOrDefault(p => p.Secure).Port;
			}
			else
			{
				// A null server means clearing the configuration: the host is empty and the port
				// is 80.
				host = string.Empty;
				port = 80;
			}

			if (Sioux.IsInfo) Sioux.Info($"Configuring Authentication Server on Xerox Device at {DeviceHost} with params: host='{host}', path='{path}'");

			Oid ipOid = Oid.FromOid("1.3.6.1.4.1.253.8.74.6.2.1.9.6.157.114.300");
			Oid hostNameOid = Oid.FromOid("1.3.6.1.4.1.253.8.74.6.2.1.9.6.157.113.300");

			try
			{
				using (var conn = SnmpConfig.GetSnmpConnection(TimeSpan.FromSeconds(10), 3))
				{
					string ip = $"{host}.{port}";

					// When host is not an IP literal, a name is written first and the IP value is
					// replaced below, so the device gets a name plus a zero address instead of an
					// IP.
					if (!IPAddressHelpers.IsValidIP(host))
					{
						// If this write fails the method returns at once and neither the IP nor
						// the path is written.
						var hostResponse = await conn.SetAsync(hostNameOid, host, ct);
						if (!hostResponse.IsValid)
						{
							if (Sioux.IsError) Sioux.Error($"Could not push hostName on Xerox Device at {DeviceHost}: {hostResponse.ErrorStatus}");
							Logger.Logger.Error($"Failed to push host configuration : host={host} : {hostResponse.ErrorStatus}");

							return new WesTaskReport
							{
								TaskName = "XSAServer",
								IsSuccess = false,
								Message = $"Could not push hostName[{host}], device responded with : {hostResponse.ErrorStatus}"
							};
						}

						// With a host name and port 443 the IP value becomes "0.0.0.0.443", so the
						// port still reaches the device through the IP OID.
						ip = $"0.0.0.0.{port}";
					}

					// Written after the host name, so when both are sent a failure here leaves the
					// new name already on the device.
					var ipResponse = await conn.SetAsync(ipOid, ip, ct);
					if (!ipResponse.IsValid)
					{
						if (Sioux.IsError) Sioux.Error($"Could not push IP on Xerox Device at {DeviceHost}: {ipResponse.ErrorStatus}");
						Logger.Logger.Error($"Failed to push IP configuration : ip={ip} : {ipResponse.ErrorStatus}");

						return new WesTaskReport
						{
							TaskName = "XSAServer",
							IsSuccess = false,
							Message = $"Could not push IP[{ip}], device responded with : {ipResponse.ErrorStatus}"
						};
					}

					// The path is written last; a failure here leaves the host and IP values
					// already applied.
					var pathResponse = await conn.SetAsync(
						Oid.FromOid("1.3.6.1.4.1.253.8.74.6.2.1.9.6.157.118.300"),
						path,
						ct);
					if (!pathResponse.IsValid)
					{
						if (Sioux.IsError) Sioux.Error($"Could not push path on Xerox Device at {DeviceHost}: {pathResponse.ErrorStatus}");
						Logger.Logger.Error($"Failed to push IP configuration : path={path} : {pathResponse.ErrorStatus}");

						return new WesTaskReport
						{
							TaskName = "XSAServer",
							IsSuccess = false,
							Message = $"Could not push Path[{path}], device responded with : {pathResponse.ErrorStatus}"
						};
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Logger.Error($"Failed to push host and path configuration: host={host}, path={path}", ex);
				if (Sioux.IsError) Sioux.Error($"Failed to push host and path configuration to Xerox Device at {DeviceHost}: host='{host}', path='{path}'", ex);
				return new WesTaskReport
				{
					TaskName = "XSAServer",
					IsSuccess = false,
					Message = $"Failed to push host and path configuration : {ex.Message}"
				};
			}
			// This point is reached only after every write in the try block succeeded. Note that
			// the success report uses TaskName "XSA server", while failure reports use
			// "XSAServer".
			Logger.Logger.Info($"Xerox Device at {DeviceHost} will use this address to communicate with server: {host}:{port}/{path}");
			return new WesTaskReport{TaskName = "XSA server", IsSuccess = true, Message = $"Device will use this address {host}:{port}/{path} to communicate with server."};
		}

		/// <summary>
		/// Configure the prompt and the title of the logon screen
		/// </summary>
		/// <param name="prompt"></param>
		/// <param name="title"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> ConfigureLogonScrAsync(string prompt, string title, CancellationToken ct)
		{
			if (Sioux.IsInfo) Sioux.Info($"configuring login ui on xerox device at {DeviceHost}");

			// Both strings travel as one SET with two varbinds in this order, so the error index
			// below refers to this list position (1 = prompt, 2 = title).
			List<KeyValuePair<Oid, string>> prompts = new List<KeyValuePair<Oid, string>>
			{
				new KeyValuePair<Oid, string>(Oid.FromOid("1.3.6.1.4.1.253.8.74.6.2.1.9.6.157.128.1"), prompt),
				new KeyValuePair<Oid, string>(Oid.FromOid("1.3.6.1.4.1.253.8.74.6.2.1.9.6.157.128.2"), title)
			};

			using (var conn = SnmpConfig.GetSnmpConnection(TimeSpan.FromSeconds(10), 3))
			{
				try
				{
					// Sending both in one request means the device reports a single status for the
					// pair.
					var packetResponse = await conn.SetAsync(prompts, ct);

					if (!packetResponse.IsValid)
					{
						// Any error index other than 1, including 0, is reported as the title
						// field.
						string field = packetResponse.ErrorIndex == 1 ? "login prompt" : "login title";
						if (Sioux.IsInfo) Sioux.Info($"Could not push {field} due to {packetResponse.ErrorStatus} on device {DeviceHost}");
						Logger.Logger.Error($"Could not push {field} due to {packetResponse.ErrorStatus}");
						return new WesTaskReport
						{
							TaskName = "LogonScreenPrompts",
							IsSuccess = false,
							Message = packetResponse.ErrorStatus.ToString()
						};
					}
				}
				catch (Exception ex)
				{
					Logger.Logger.Error("Failed to configure logon screen", ex);
					if (Sioux.IsError) Sioux.Error($"Failed to configure logon screen on Xerox Device at {DeviceHost}", ex);
					return new WesTaskReport
						{ TaskName = "LogonScreenPrompts", IsSuccess = false, Message = $"Failed to configure logon screen : {ex.Message}" };
				}
			}
			// Success is logged only after the connection has been disposed; the success report
			// carries no message.
			Logger.Logger.Info($"Device will use title '{title}' and prompt '{prompt}'.");
			return new WesTaskReport { TaskName = "LogonScreenPrompts", IsSuccess = true };
		}

		#region server management data
		/// <summary>
		/// Enable or disable local logon
		/// </summary>
		/// <param name="enable"></param>
		/// <param name="adminPwd"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> SetLocalLogonAsync(bool enable, string adminPwd, CancellationToken ct)
		{
			// Builds a service-management data string; for example enable=true gives
			// "SA=LocalLogon:VL=true:" because bool.ToString() is lower-cased.
			WesTaskReport report = await SetServiceMgmtDataAsync(
				adminPwd,
				$@"SA=LocalLogon:VL={enable.ToString().ToLowerInvariant()}:",
				"locallogon",
				ct);
			return report;
		}

		public async Task<WesTaskReport> SetLocalLogonVersalinkAsync(bool enable, string adminPwd, CancellationToken ct)
		{
			// Writes an OID/value pair through the service-management channel, with "1" for enable
			// and "2" for disable; "Keyboard logon activation" is only the module name used in
			// logs and the success report.
			WesTaskReport versalinkReport = await SetServiceMgmtDataAsync(
				adminPwd,
				$@"OI=1.3.6.1.4.1.253.8.74.6.2.1.7.6.157.143.5:OV={(enable? "1":"2")}:",
				"Keyboard logon activation",
				ct);
			return versalinkReport;
		}

		public async Task<WesTaskReport> SetAcctCodeVersalinkAsync(bool enable, string adminPwd, CancellationToken ct)
		{
			// Same "OI=...:OV=1|2:" shape as the method above, on a different OID.
			WesTaskReport versalinkReport = await SetServiceMgmtDataAsync(
				adminPwd,
				$@"OI=1.3.6.1.4.1.253.8.74.6.2.1.7.6.157.143.6:OV={(enable ? "1" : "2")}:",
				"Accouting code from server",
				ct);
			return versalinkReport;
		}
		public async Task<WesTaskReport> EnableAccountingCodesAsync(string adminPwd, CancellationToken ct)
		{
			// Always writes VL=true; this class has no matching call that writes false.
			WesTaskReport report = await SetServiceMgmtDataAsync(
				adminPwd,
				$@"SA=GetAccountingCodesFromServer:VL=true:",
				"accountingcodes",
				ct);
			return report;
		}

		/// <summary>
		/// Enable or disable the locking of the Web Services inside the panel
		/// </summary>
		/// <returns></returns>
		public async Task<WesTaskReport> SetPanelSecurityAsync(string adminPwd, CancellationToken ct, bool lockFeatures = true, bool lockJobStatus = false, bool lockMachineStatus = false)
		{
			// Starts as success and is ANDed with each sub-report, so one failed write makes the
			// whole report fail while the later writes still run.
			WesTaskReport report = new WesTaskReport { TaskName = "securitypanel", IsSuccess = true, Subreports = new List<WesTaskReport>() };

			// One connection is shared by the three writes below through the overload that takes a
			// connection; the 2 passed here differs from the 3 used elsewhere.
			using (var conn = SnmpConfig.GetSnmpConnection(
                TimeSpan.FromSeconds(10), 
                2))
			{
				if (Sioux.IsInfo) Sioux.Info($"{(lockFeatures? "Enabling": "Disabling")} feature access control on Xerox Device at {DeviceHost}");

				// The OV value is "secure" when locking and "non-secure" when not; for example
				// lockFeatures=false gives "OI=...137.13:OV=non-secure:".
				var featureControlReport = await SetServiceMgmtDataAsync(
					adminPwd,
					$@"OI=1.3.6.1.4.1.253.8.74.6.2.1.9.6.101.137.13:OV={(lockFeatures?string.Empty:"non-")}secure:",
					conn,
					"feataccessctrl",
					ct);

				// Each sub-report is added whatever its result, so the caller sees all three
				// outcomes in order: features, job status, machine status.
				report.IsSuccess &= featureControlReport.IsSuccess;
				report.Subreports.Add(featureControlReport);

				if (Sioux.IsInfo) Sioux.Info($"{(lockJobStatus ? "Enabling" : "Disabling")} job Status access control on Xerox Device at {DeviceHost}");

				var jobStatusControlReport = await SetServiceMgmtDataAsync(
					adminPwd,
					$@"OI=1.3.6.1.4.1.253.8.74.6.2.1.9.6.101.137.14:OV={(lockJobStatus ? string.Empty : "non-")}secure:",
					conn,
					"jobstatusaccessctrl",
					ct);

				report.IsSuccess &= jobStatusControlReport.IsSuccess;
				report.Subreports.Add(jobStatusControlReport);

				if (Sioux.IsInfo) Sioux.Info($"{(lockMachineStatus ? "Enabling" : "Disabling")} machine Status access control on Xerox Device at {DeviceHost}");

				var machineStatusControlReport = await SetServiceMgmtDataAsync(
					adminPwd,
					$@"OI=1.3.6.1.4.1.253.8.74.6.2.1.9.6.101.137.15:OV={(lockMachineStatus ? string.Empty : "non-")}secure:",
					conn,
					"machinestatusaccessctrl",
					ct);

				report.IsSuccess &= machineStatusControlReport.IsSuccess;
				report.Subreports.Add(machineStatusControlReport);
			}

			return report;
		}
		/// <summary>
		/// Set service managment data
		/// </summary>
		/// <param name="adminPwd"></param>
		/// <param name="value"></param>
		/// <param name="moduleName"></param>
		/// <param name="ct"></param>
		/// <returns></returns>

		protected async Task<WesTaskReport> SetServiceMgmtDataAsync(string adminPwd, string value, string moduleName, CancellationToken ct)
		{
			// Empty or null arguments are rejected here, before any connection is opened; the
			// overload it calls checks them again.
			Contract.NotNullOrEmpty(adminPwd, nameof(adminPwd));
			Contract.NotNullOrEmpty(value, nameof(value));

			WesTaskReport report;
			// The connection lives only for this single write and is disposed before the report is
			// returned.
			using (var conn = SnmpConfig.GetSnmpConnection(TimeSpan.FromSeconds(10), 3))
			{
				report = await SetServiceMgmtDataAsync(adminPwd, value, conn, moduleName, ct);
			}
			return report;
		}

		protected async Task<WesTaskReport> SetServiceMgmtDataAsync(string adminPwd, string value, ISnmpConnection conn, string moduleName, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(adminPwd, nameof(adminPwd));
			Contract.NotNullOrEmpty(value, nameof(value));

			// The write itself is done by the overload below, which never opens or disposes a
			// connection of its own.
			if (Sioux.IsInfo) Sioux.Info($"Setting xcmSvcMonServiceMgmtData.6 to {value} on Xerox Device at {DeviceHost}");

			// The three varbinds are operation, data and admin password, all on instance .6; the
			// ErrorIndex switch below relies on exactly this order.
			SnmpDataBlock [] packet =
			{
				SnmpDataBlock.CreateInteger(Oid.FromOid("1.3.6.1.4.1.253.8.74.7.2.1.1.6"), 2225), // SET
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.4.1.253.8.74.7.2.1.2.6"), value),
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.4.1.253.8.74.7.2.1.8.6"), adminPwd)
			};

			try
			{
				// All three values go in a single SET, so the device applies or rejects them
				// together and reports the first failing varbind by its 1-based index.
				var responsePacket = await conn.SetAsync(packet, ct);

				// An invalid response whose ErrorStatus still reads "noError" is treated as
				// success and falls through to the success path.
				if (!responsePacket.IsValid)
				{
					// +hack - in some devices, all 3 requests do not give error
					// we can ignore in this case
					if (string.Equals(responsePacket.ErrorStatus.ToString(), "noError"))
					{
						//ignore
					}
					else
					{
						// Stays empty if ErrorIndex is outside 1-3, and the log then names no
						// field.
						string failedOperation = "";
						switch (responsePacket.ErrorIndex)
						{
							case 1:
								failedOperation = "xcmSvcMonServiceMgmtOperation.6";
								break;

							case 2:
								failedOperation = "xcmSvcMonServiceMgmtData.6";
								break;

							case 3:
								failedOperation = "xcmSvcMonServiceMgmtAdminPassword.6";
								break;
						}
						if (Sioux.IsError) Sioux.Error($"Could not set value={value} xcmSvcMonServiceMgmtData on Xerox Device at {DeviceHost} request to set " + failedOperation + " failed for module " + moduleName);
						Logger.Logger.Error($"Could not set value={value} xcmSvcMonServiceMgmtData : request to set " + failedOperation + " failed for module " + moduleName);
						// Failure reports use the data string as TaskName, but the success report
						// below uses moduleName.
						return new WesTaskReport { TaskName = value, IsSuccess = false, Message = responsePacket.ErrorStatus.ToString() };
					}
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error($"Exception while trying to set xcmSvcMonServiceMgmtData on Xerox Device at {DeviceHost} for module " + moduleName, ex);
                Logger.Logger.Error("Exception while trying to set xcmSvcMonServiceMgmtData for module " + moduleName, ex);
				// Exceptions, including cancellation through ct, become a failed report and are
				// not rethrown.
				return new WesTaskReport { TaskName = value, IsSuccess = false, Message = ex.Message };
			}
			if (Sioux.IsInfo) Sioux.Info($"xcmSvcMonServiceMgmtData successfully set on Xerox Device at {DeviceHost}");
			Logger.Logger.Info("xcmSvcMonServiceMgmtData successfully set for module " + moduleName + ": value=" + value);
			// Reached both after a valid response and after the "noError" case above.
			return new WesTaskReport { TaskName = moduleName, IsSuccess = true };
		}

		#endregion

		#region Web services management

		/// <summary>
		/// Check if Xerox Extensible Service Registration web service is enables
		/// </summary>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<bool> IsRegistrationWsEnabledAsync(CancellationToken ct)
		{
			// Each check/enable pair below passes a display name and one of the OID constants to
			// the shared private helpers.
			return IsWebServiceEnabledAsync("Extensible Service Registration", OID_WS_REGISTRATION, ct);
		}

		/// <summary>
		/// Activate the WS "Extensible Service Registration". Mandatory for using an authentication provider (gadget)
		/// </summary>
		/// <param name="adminPwd"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<WesTaskReport> EnableRegistrationWebServiceAsync(string adminPwd, CancellationToken ct)
		{
			return EnableWebServiceAsync("Extensible Service Registration", adminPwd, OID_WS_REGISTRATION, ct);
		}

		/// <summary>
		/// Check if the "Access Management" is enabled
		/// </summary>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<bool> IsAccessConfigWsEnabledAsync(CancellationToken ct)
		{
			return IsWebServiceEnabledAsync("Access config", OID_WS_ACCESSCONFIG, ct);
		}

		/// <summary>
		/// Activate the WS "Access Management" (to check rights before a print to PMv2). NOT Mandatory.
		/// </summary>
		/// <param name="adminPwd"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<WesTaskReport> EnableAccessConfigWebServiceAsync(string adminPwd, CancellationToken ct)
		{
			return EnableWebServiceAsync("Access config", adminPwd, OID_WS_ACCESSCONFIG, ct);
		}

		/// <summary>
		/// Check if the WS "User Attributes" (to check printing rights of the user before print) is enabled or not
		/// </summary>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<bool> IsJobLimitsWsEnabledAsync(CancellationToken ct)
		{
			return IsWebServiceEnabledAsync("Job limits", OID_WS_JOBLIMIT, ct);
		}

		/// <summary>
		/// Activate the WS "User Attributes" (to check printing rights of the user before print). NOT Mandatory.
		/// </summary>
		/// <param name="adminPwd"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<WesTaskReport> EnableJobLimitsWebServiceAsync(string adminPwd, CancellationToken ct)
		{
			return EnableWebServiceAsync("Job limits", adminPwd, OID_WS_JOBLIMIT, ct);
		}

		/// <summary>
		/// Check if the WS "Xerox Secure Access" (XSA, redirect to the login prompt and LDAP) is enabled or not
		/// </summary>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<bool> IsXsaWebServiceEnabledAsync(CancellationToken ct)
		{
			return IsWebServiceEnabledAsync("Xerox Secure Access", OID_WS_XSA, ct);
		}

		/// <summary>
		/// Activate the WS "Xerox Secure Access" (XSA, redirect to the login prompt and LDAP). Mandatory for XSA.
		/// </summary>
		/// <param name="adminPwd"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<WesTaskReport> EnableXsaWebServiceAsync(string adminPwd, CancellationToken ct)
		{
			return EnableWebServiceAsync("Xerox Secure Access", adminPwd, OID_WS_XSA, ct);
		}

		/// <summary>
		/// Check if the "Card Reader" webservice is enabled or not
		/// </summary>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<bool> IsCardReaderWsEnabledAsync(CancellationToken ct)
		{
			return IsWebServiceEnabledAsync("Card reader access", OID_WS_CARDREADER, ct);
		}

		/// <summary>
		/// Activate the WS "Card Reader" (Activation of the USB Port for using a Card Reader). NOT mandatory.
		/// </summary>
		/// <param name="adminPwd"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<WesTaskReport> EnableCardReaderWebServiceAsync(string adminPwd, CancellationToken ct)
		{
			return EnableWebServiceAsync("Card reader access", adminPwd, OID_WS_CARDREADER, ct);
		}


		private async Task<bool> IsWebServiceEnabledAsync(string wsName, string oid, CancellationToken ct)
		{
			// Returns true only for a valid reply whose first value is 1; every other outcome
			// returns false.
			if (Sioux.IsInfo) Sioux.Info($"Checking {wsName} web service status on Xerox Device at {DeviceHost}");

			Logger.Logger.Info("Checking status of service " + wsName);

			Oid oidOb = Oid.FromOid(oid);

			using (var conn = SnmpConfig.GetSnmpConnection(TimeSpan.FromSeconds(10), 3))
			{
				ISnmpPacket response;
				try
				{
					response = await conn.GetAsync(oidOb, ct);
				}
				catch (Exception ex)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Exception while getting service {wsName} status on Xerox Device at {DeviceHost}", ex);
                    Logger.Logger.Error("Exception while getting service " + wsName + " status", ex);
					return false;
				}

				// Checked before IsValid so that a missing OID gets its own log line; the result
				// is false either way.
				if (response.ErrorStatus == SnmpError.noSuchName)
				{
					if (Sioux.IsWarning) Sioux.Warning($"WS OID does not exists on Xerox Device at {DeviceHost}, please check the mfp configuration.");
                    Logger.Logger.Error("OID " + oid + " not found : service " + wsName);
					return false;
				}

				// A caller cannot tell "disabled" from "unreachable" or "rejected", since all of
				// them return false.
				if (!response.IsValid)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Invalid response: {response.ErrorStatus.ToString()}");
					Logger.Logger.Error($"Invalid response for service {wsName} : {response.ErrorStatus}");
					return false;
				}

				// Only the integer 1 counts as enabled; for example 0 or 2 both give false.
				var isEnabled = response[0].IntData == 1;

				if (Sioux.IsDebug) Sioux.Debug($"{wsName} web Service is {(isEnabled ? "enabled" : "disabled")}");
                Logger.Logger.Info("Service " + wsName + " is " + (isEnabled ? "enabled" : "disabled"));
				return isEnabled;
			}
		}

		private async Task<WesTaskReport> EnableWebServiceAsync(string wsName, string adminPwd, string oid, CancellationToken ct)
		{
            // Checked before any logging or connection, so a missing password fails at once.
            Contract.NotNullOrEmpty(adminPwd, nameof(adminPwd));
            Contract.NotNullOrEmpty(oid, nameof(oid));

			if (Sioux.IsInfo) Sioux.Info($"Enabling web service '{wsName}' on Xerox Device at {DeviceHost} ...");

			// For example, OID_WS_XSA gives "OI=1.3.6.1.4.1.253.8.74.6.2.1.7.31.101.143.9:OV=1:".
			string value = $"OI={oid}:OV=1:";

			// Uses instance .31 and the order operation, password, data, which differs from the .6
			// packet above. The ErrorIndex switch below follows this order, so reordering the
			// array means updating the switch.
			SnmpDataBlock [] packet =
			{
				SnmpDataBlock.CreateInteger(Oid.FromOid("1.3.6.1.4.1.253.8.74.7.2.1.1.31"), 2225),
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.4.1.253.8.74.7.2.1.8.31"), adminPwd),
				SnmpDataBlock.CreateString(Oid.FromOid("1.3.6.1.4.1.253.8.74.7.2.1.2.31"), value)
			};

			using (var conn = SnmpConfig.GetSnmpConnection(TimeSpan.FromSeconds(10), 3))
			{
				ISnmpPacket response;

				try
				{
					// There is no disable path: the value written always ends in OV=1.
					response = await conn.SetAsync(packet, ct);
				}
				catch(Exception ex)
				{
					if (Sioux.IsError) Sioux.Error($"Exception while configuring web service '{wsName}' on Xerox Device at {DeviceHost}", ex);
                    Logger.Logger.Error("Exception while setting service " + wsName + " on oid " + oid, ex);
					return new WesTaskReport
					{
						TaskName = wsName,
						IsSuccess = false,
						Message = "Exception while activating Web Service " + wsName + " : " + ex.Message
					};
				}

				// As in SetServiceMgmtDataAsync, an invalid response whose status text is
				// "noError" is counted as success.
				if (!response.IsValid)
				{
					// +hack - in some devices, all 3 requests do not give error
					// we can ignore in this case
					if (string.Equals(response.ErrorStatus.ToString(), "noError"))
					{
						//ignore
					}
					else
					{
						// Index 2 maps to the password field here, matching this packet's order.
						string failedOperation = "";
						switch (response.ErrorIndex)
						{
							case 1:
								failedOperation = "xcmSvcMonServiceMgmtOperation.31";
								break;
							case 2:
								failedOperation = "xcmSvcMonServiceMgmtAdminPassword.31";
								break;
							case 3:
								failedOperation = "xcmSvcMonServiceMgmtData.31";
								break;
						}
						if (Sioux.IsError) Sioux.Error($"Could not enable web service '{wsName}' on Xerox Device at {DeviceHost}: request to '{failedOperation}' failed");
						Logger.Logger.Error("Error while setting service " + wsName + " on oid " + oid + " : " + failedOperation);
						return new WesTaskReport
						{
							TaskName = wsName,
							IsSuccess = false,
							Message = "Cannot activate Web Service " + wsName + " : " + response.ErrorStatus.ToString()
						};
					}
				}
			}


			// The success report carries the service name in both TaskName and Message.
			if (Sioux.IsInfo) Sioux.Info($"xcmSvcMonServiceMgmtData successfully set on Xerox Device at {DeviceHost}");
			Logger.Logger.Info("xcmSvcMonServiceMgmtData successfully set for service " + wsName + " on oid " + oid);
			return new WesTaskReport { TaskName = wsName, IsSuccess = true, Message = "Service " + wsName + " successfully activated." };
		}

		#endregion


		#region Configurations with HTTP Post
		/// <summary>
		/// Set Configs with HTTP post request
		/// </summary>
		/// <param name="secureProtocols"></param>
		/// <param name="config"></param>
		/// <param name="adminPwd"></param>
		/// <param name="server"></param>
		/// <param name="path"></param>
		/// <param name="title"></param>
		/// <param name="prompt"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> SetCasWithHttp(SslProtocols secureProtocols, EipSecurityConfig config, string adminPwd,
			WesServerEndPoint server, string path, string title, string prompt, CancellationToken ct)
		{

			// The aggregate starts as success and is ANDed with each sub-report in the order they
			// run.
			WesTaskReport report = new WesTaskReport { TaskName = "SecureSettings", IsSuccess = true, Subreports = new List<WesTaskReport>() };

			// The Basic credential is "admin:" plus adminPwd, encoded with Encoding.Default; the
			// same settings object is reused by every POST below.
			DspSettings.Post settings = new DspSettings.Post
			{
				Headers = new HttpHeaderCollection
							{
								{ "Connection", "Keep-Alive" },
								{ "Authorization", "Basic " + Base64Encoding.ToBase64String(System.Text.Encoding.Default.GetBytes($"admin:{adminPwd}")) }
							},
				ContentType = "application/x-www-form-urlencoded"
			};

			// The XSA settings, auth mode and panel lock steps run one after another even if an
			// earlier one failed. None of these helpers catches exceptions, so a thrown error ends
			// this method without a report.
			var xsaResult = await SetXsaSettingsWithHttp(settings, secureProtocols, server, path, title, prompt, ct);
			report.Subreports.Add(xsaResult);
			report.IsSuccess &= xsaResult.IsSuccess;

			var authResult = await SetAuthModeWithHttp(settings, secureProtocols, ct);
			report.Subreports.Add(authResult);
			report.IsSuccess &= authResult.IsSuccess;

			// config decides which panel features are set to 1 in the lock form.
			var servicesResult = await LockPanelAndServicesWithHttp(
				config,
				settings,
				secureProtocols,
				ct);

			report.Subreports.Add(servicesResult);
			report.IsSuccess &= servicesResult.IsSuccess;

			// The reboot runs only when the panel lock succeeded, so a failed lock leaves no
			// reboot sub-report.
			if (servicesResult.IsSuccess)
			{
				var rebootResult = await RebootDeviceWithHttp(settings, secureProtocols, ct);
				report.Subreports.Add(rebootResult);
				report.IsSuccess &= rebootResult.IsSuccess;
			}

			return report;
		}

		/// <summary>
		/// Set XSA settings with a post request
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="secureProtocols"></param>
		/// <param name="server"></param>
		/// <param name="path"></param>
		/// <param name="title"></param>
		/// <param name="prompt"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> SetXsaSettingsWithHttp(DspSettings.Post settings, SslProtocols secureProtocols,
			WesServerEndPoint server, string path, string title, string prompt, CancellationToken ct)
		{
			// Each helper opens its own client to DeviceHost on port 443 with the third flag true,
			// and disposes it when it returns.
			using (var client = DspWebClient.Create(DeviceHost, 443,true, secureProtocols))
			{
				string host;
				int port;
				if (server != null)
				{
					host = server.Address;
					port = server.Ports.FirstOrDefault(p => p.Secure).Port;
				}
				else
				{
					host = string.Empty;
					port = 80;
				}

				WesTaskReport report = new WesTaskReport { TaskName = "XsaSettings", IsSuccess = true };

				// Port comes from the first Secure port of server; a null server gives an empty
				// host with port 80, which is how UnsetCaswithHttp clears the settings.
				string value = string.Format(XSA_SETTINGS, host, port, path, title, prompt);

				var query = await client.PostAsync("/setting/setcasetup.htm", value, settings, ct);

				// The query is dumped at API trace level before its status is checked, so failed
				// posts are traced too.
				Logger?.DumpDspQuery(WesTraceLevel.API, query);

				// Only an exact 200 OK counts as success; any other status code is put into the
				// message.
				if (query.Response.StatusCode != HttpStatusCode.OK)
				{
					report.IsSuccess = false;
					report.Message = query.Response.StatusCode.ToString();
				}

				return report;
			}
		}

		/// <summary>
		/// Set Authentication mode
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="secureProtocols"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> SetAuthModeWithHttp(DspSettings.Post settings, SslProtocols secureProtocols, CancellationToken ct)
		{
			using (var client = DspWebClient.Create(DeviceHost, 443, true, secureProtocols))
			{
				WesTaskReport report = new WesTaskReport { TaskName = "authsystem", IsSuccess = true };

				// AUTH_SYSTEM has no placeholders, so this step does not depend on any caller
				// input except the credentials in settings.
				var query = await client.PostAsync("/setting/setauthsys.htm", AUTH_SYSTEM, settings, ct);

				Logger?.DumpDspQuery(WesTraceLevel.API, query);

				if (query.Response.StatusCode != HttpStatusCode.OK)
				{
					report.IsSuccess = false;
					report.Message = query.Response.StatusCode.ToString();
				}

				return report;
			}
		}
		/// <summary>
		///  Manage features availability
		/// </summary>
		/// <param name="config"></param>
		/// <param name="settings"></param>
		/// <param name="secureProtocols"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> LockPanelAndServicesWithHttp(EipSecurityConfig config, DspSettings.Post settings, SslProtocols secureProtocols, CancellationToken ct)
		{
			using (var client = DspWebClient.Create(DeviceHost, 443,true, secureProtocols))
			{
				WesTaskReport report = new WesTaskReport { TaskName = "serviceslock", IsSuccess = true };

				// Placeholder mapping: {0} and {9} Copy, {1} ScanToMail, {2} EmbeddedFax, {3}-{5}
				// ScanToFile, {6} ScanToUsb, {7} ReprintSavedJob, {8} ServerFax.
				string installed = string.Format(PANEL_AND_SERVICES_LOCK,
					config.Copy ? "1" : "0",
					config.ScanToMail ? "1" : "0",
					config.EmbeddedFax ? "1" : "0",
					config.ScanToFile ? "1" : "0",
					config.ScanToFile ? "1" : "0",
					config.ScanToFile ? "1" : "0",
					config.ScanToUsb ? "1" : "0",
					config.ReprintSavedJob ? "1" : "0",
					config.ServerFax ? "1" : "0",
					config.Copy ? "1" : "0"
				);

				// Posted to the same page as the reboot command; both go through the panel form
				// handler.
				var query = await client.PostAsync("/printer/prtpanel.htm", installed, settings, ct);

				Logger?.DumpDspQuery(WesTraceLevel.API, query);

				if (query.Response.StatusCode != HttpStatusCode.OK)
				{
					report.IsSuccess = false;
					report.Message = query.Response.StatusCode.ToString();
				}

				return report;
			}
		}

		/// <summary>
		/// Restart the device
		/// </summary>
		/// <param name="secureProtocols"></param>
		/// <param name="adminPwd"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<WesTaskReport> RebootDeviceWithHttp(SslProtocols secureProtocols, string adminPwd, CancellationToken ct)
		{
			// Builds the same Basic "admin:<password>" settings as SetCasWithHttp, then hands off
			// to the overload that takes settings.
			DspSettings.Post settings = new DspSettings.Post
			{
				Headers = new HttpHeaderCollection
							{
								{ "Connection", "Keep-Alive" },
								{ "Authorization", "Basic " + Base64Encoding.ToBase64String(System.Text.Encoding.Default.GetBytes($"admin:{adminPwd}")) }
							},
				ContentType = "application/x-www-form-urlencoded"
			};

			return RebootDeviceWithHttp(settings, secureProtocols, ct);
		}

		/// <summary>
		/// Restart the device
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="secureProtocols"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> RebootDeviceWithHttp(DspSettings.Post settings, SslProtocols secureProtocols, CancellationToken ct)
		{
			using (var client = DspWebClient.Create(DeviceHost, 443,true, secureProtocols))
			{
				WesTaskReport report = new WesTaskReport { TaskName = "reboot", IsSuccess = true };

				// A non-200 answer gives a fixed message asking for a manual restart rather than
				// the status code.
				var query = await client.PostAsync("/printer/prtpanel.htm", REBOOT_DEVICE, settings, ct);

				Logger?.DumpDspQuery(WesTraceLevel.API, query);

				if (query.Response.StatusCode != HttpStatusCode.OK)
				{
					report.IsSuccess = false;
					report.Message = "Failed to restart device. Please do it manually.";
				}

				return report;
			}
		}

		/// <summary>
		/// Unset all configs with a post request
		/// </summary>
		/// <param name="secureProtocols"></param>
		/// <param name="adminPwd"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> UnsetCaswithHttp(SslProtocols secureProtocols, string adminPwd, CancellationToken ct)
		{
			// Undoes the setup in the order XSA settings, panel unlock, reboot. Unlike
			// SetCasWithHttp, the reboot here runs whatever the earlier results were.
			WesTaskReport report = new WesTaskReport { TaskName = "SecureSettings", IsSuccess = true, Subreports = new List<WesTaskReport>()};

			HttpHeaderCollection headers = new HttpHeaderCollection
										   {{"Connection", "Keep-Alive"},
											   { "Authorization", "Basic " + Base64Encoding.ToBase64String(System.Text.Encoding.Default.GetBytes($"admin:{adminPwd}")) }
										   };
			DspSettings.Post settings = new DspSettings.Post
			{
				Headers = headers,
				ContentType = "application/x-www-form-urlencoded",
			};

			// A null server and empty strings make SetXsaSettingsWithHttp post an empty host, port
			// 80, and empty path, title and prompt.
			var xsaResult = await SetXsaSettingsWithHttp(settings, secureProtocols, null, string.Empty, string.Empty, string.Empty, ct);
			report.Subreports.Add(xsaResult);
			report.IsSuccess &= xsaResult.IsSuccess;

			// adminPwd is passed on, but the request itself is authenticated only by the header in
			// settings.
			var servicesResult = await UnlockPanelAndServicesWithHttp(
				adminPwd,
				settings,
				secureProtocols,
				ct);

			report.Subreports.Add(servicesResult);
			report.IsSuccess &= servicesResult.IsSuccess;

			// The aggregate is still ANDed with the reboot result, so a failed restart marks the
			// whole unset as failed.
			var rebootResult = await RebootDeviceWithHttp(settings, secureProtocols, ct);
			report.Subreports.Add(rebootResult);
			report.IsSuccess &= rebootResult.IsSuccess;

			return report;
		}

		/// <summary>
		/// Unlock panel and services
		/// </summary>
		/// <param name="adminPwd"></param>
		/// <param name="settings"></param>
		/// <param name="secureProtocols"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> UnlockPanelAndServicesWithHttp(string adminPwd, DspSettings.Post settings, SslProtocols secureProtocols, CancellationToken ct)
		{
			using (var client = DspWebClient.Create(DeviceHost, 443,true, secureProtocols))
			{
				WesTaskReport report = new WesTaskReport { TaskName = "serviceslock", IsSuccess = true };

				var query = await client.PostAsync("/printer/prtpanel.htm", PANEL_AND_SERVICES_UNLOCK, settings, ct);

				Logger?.DumpDspQuery(WesTraceLevel.API, query);

				if (query.Response.StatusCode != HttpStatusCode.OK)
				{
					report.IsSuccess = false;
					report.Message = query.Response.StatusCode.ToString();
				}

				return report;
			}
		}
		/// <summary>
		///  Restart fuji device
		/// </summary>
		/// <param name="adminPwd"></param>
		/// <param name="secureProtocols"></param>
		/// <param name="ct"></param>
		/// <param name="port"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> RebootFujiDeviceWithHttp(SslProtocols secureProtocols,  CancellationToken ct, string adminPwd = "1111", int port = 443)
		{
			// The third argument is true for every port except 80, so the default 443 and any
			// other port use the secure client setting.
			using (var client = DspWebClient.Create(DeviceHost, port, port!=80, secureProtocols))
			{
				WesTaskReport report = new WesTaskReport { TaskName = "reboot", IsSuccess = true };

				DspSettings.Post settings = new DspSettings.Post
				{
					Headers = new HttpHeaderCollection
							{
								{ "Connection", "Keep-Alive" },
								{ "Authorization", "Basic " + Base64Encoding.ToBase64String(System.Text.Encoding.Default.GetBytes($"admin:{adminPwd}")) }
							},
					ContentType = "application/x-www-form-urlencoded"
				};
				// Unlike the other HTTP helpers, this one catches exceptions from the post and
				// turns them into a failed report.
				try
				{
					var query = await client.PostAsync("/DEVCTRL.cmd", "OPR=REBOOT", settings, ct);

					Logger?.DumpDspQuery(WesTraceLevel.API, query);

					if (query.Response.StatusCode != HttpStatusCode.OK)
					{
						report.IsSuccess = false;
						report.Message = "Failed to restart device. Please do it manually.";
					}
				}
				catch (Exception ex)
				{
					report.IsSuccess = false;
					report.Message = ex.Message;
				}
				return report;
			}
		}

		/// <summary>
		/// Restart Versalink device with SOAP
		/// </summary>
		/// <param name="logger"></param>
		/// <param name="secureProtocols"></param>
		/// <param name="ct"></param>
		/// <param name="adminPwd"></param>
		/// <param name="sslEnabled"></param>
		/// <returns></returns>
		public async Task<WesTaskReport> RebootVersalinkDeviceWithHttp(WesLogger logger, SslProtocols secureProtocols, CancellationToken ct, string adminPwd = "1111", bool sslEnabled = false)
		{
			WesTaskReport report = new WesTaskReport { TaskName = "reboot", IsSuccess = true };
			string url = (sslEnabled ? "https" : "http") + "://" + DeviceHost + "/";
			string soapAction = "/ssm/Management/ServiceState";

			// The 10-second timeout and the Basic "admin:<password>" header are set only on this
			// client; the logger argument is used instead of the class's Logger.
			var soapClient = new DspSoapClient(url, soapAction, secureProtocols)
			{
				Timeout = TimeSpan.FromSeconds(10),
				KeepAlive = true,
				RequestHeaders = new Dictionary<string, string>
				{
					{ "Authorization", "Basic " + Base64Encoding.ToBase64String(System.Text.Encoding.Default.GetBytes($"admin:{adminPwd}")) }
				}
			};
			soapClient.WithLogging(logger, WesTraceLevel.API);

			SoapMessageBuilder soapMessage = new SoapMessageBuilder();
			// The header and body XML are written as fixed literals; only the URL, credentials and
			// protocols change between calls.
			soapMessage.Header.Write("<msg:MessageInformation xmlns:msg=\"http://www.fujixerox.co.jp/2014/08/ssm/management/message\"><msg:MessageExchangeType>RequestResponse</msg:MessageExchangeType><msg:MessageType>Request</msg:MessageType><msg:Action>http://www.fujixerox.co.jp/2003/12/ssm/management/state#OperateService</msg:Action><msg:From><msg:Address>http://www.fujixerox.co.jp/2014/08/ssm/management/soap/epr/client</msg:Address><msg:ReferenceParameters/></msg:From></msg:MessageInformation>");
			soapMessage.Body.Write("<sts:OperateService xmlns:sts=\"http://www.fujixerox.co.jp/2003/12/ssm/management/state\"><sts:WaitSeconds>0</sts:WaitSeconds><sts:State>reboot</sts:State></sts:OperateService>");

			// The last argument is the SOAP action sent with the request; there is no try block,
			// so an exception from SendAsync reaches the caller.
			var httpQuery = await soapClient.SendAsync(soapMessage, ct, false, "http://www.fujixerox.co.jp/2003/12/ssm/management/state#OperateService");

			// A transport failure and a SOAP fault both give the same fixed failure message; any
			// other reply counts as a successful reboot.
			if (httpQuery.HasFailed || httpQuery.IsSoapFault)
			{
				report.IsSuccess = false;
				report.Message = "Cannot reboot the device, please do it manually.";
			}
			return report;
		}

		#endregion
	}
}
