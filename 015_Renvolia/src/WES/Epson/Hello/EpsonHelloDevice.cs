using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Runtime;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Networking;
using Renvolia.Networking.Snmp.Networking.SNMP;
using Renvolia.Networking.Snmp;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using NodaTime;

namespace Renvolia.WES.Epson.Hello
{
	[DebuggerDisplay("{Host}:{Port}")]
	public sealed class EpsonHelloDevice
	{
		private static readonly SiouxSink Sioux = new("WESEPSON", "EpsonHelloDevice");

		#region Constructors...

		public EpsonHelloDevice(WatchdocContext context, string host, string? password = null, bool sslEnabled = true, int connectionTimeout = 10, int requestTimeout = 30, int? port = null, string? serialNumber = null)
		{
			// host must be non-empty; it is used for HTTP, SNMP and the queue lookup.
			Contract.NotNullOrEmpty(host);
			
			this.Host = host;
			this.AdminPwd = password;
			// Without an explicit port, 443 is used with SSL and 80 without.
			this.Port = port ?? (sslEnabled ? 443 : 80);
			this.SslEnabled = sslEnabled;
			// Both timeouts are given in seconds.
			this.ConnectionTimeout = TimeSpan.FromSeconds(connectionTimeout);
			this.RequestTimeout = TimeSpan.FromSeconds(requestTimeout);
			this.SerialNumber = serialNumber;
			// The queue is found by the host string. With no match, QueueId and m_logger stay null
			// and the default SNMP read community is kept.
			var printerQueue = context.GetQueueByIpAddress(this.Host);
			if (printerQueue != null)
			{
				this.m_logger = new WesLogger(context, printerQueue.Id, WesTraceLevel.All);
				this.QueueId = printerQueue.Id;
				this.SnmpCommunity = printerQueue.ConfigNode.GetString("device-infos/device-snmp-read-community", CommonSnmpConnection.DefaultReadCommunity);
			}
		}

		#endregion

		#region Properties...

		public string QueueId { get; }

		public string Host { get; }

		public int Port { get; }

		public bool SslEnabled { get; }

		public string? AdminPwd { get; }

		public TimeSpan ConnectionTimeout { get; }

		public TimeSpan RequestTimeout { get; }

		public string? AccessToken { get; set; } = null;

		public int SnmpPort { get; set; } = CommonSnmpConnection.DefaultSnmpPort;

		public string SnmpCommunity { get; set; } = CommonSnmpConnection.DefaultReadCommunity;

		public string? SerialNumber { get; set; }

		public string? CurrentScreen { get; private set; }

		/// <summary>
		/// A new settings object is built on each access.
		/// </summary>
		public CrystalJsonSettings JsonSettings => CrystalJsonSettings.Json.FlattenDuplicateFields();

		#endregion
		
		private const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;
		/// <summary>
		/// Holds the last configuration read successfully; it is filled and read only by GetConfig.
		/// </summary>
		private JsonObject? m_lastConfig;
		private readonly WesLogger m_logger;

		#region Types...

		/// <summary>
		/// These classes mirror the device's configuration JSON. Property names are the JSON keys
		/// read by Get&lt;T&gt;, so renaming one changes what is read or written.
		/// </summary>
		public sealed class AdminNameSettings
		{
			public string? Name { get; set; }
		}

		public sealed class AdminSettings
		{
			public string? Password { get; set; }

			public AdminNameSettings? AdminName { get; set; }
		}

		public sealed class DateAndTimeSettings
		{
			public int DateFormat { get; set; }
			public int TimeFormat { get; set; }
			public int TimeDifference { get; set; }
			public int UseTimeServer { get; set; }
			public string? TimeServerAddr { get; set; }
			public int UpdateInterval { get; set; }
		}

		public sealed class PowerSavingSettings
		{
			public int SleepTimer { get; set; }
			public int PowerOffTimer { get; set; }
		}

		public sealed class ControlPanelSettings
		{
			public int OperationTimeoutSet { get; set; }
			public int OperationTimeout { get; set; }
			public string Language { get; set; }
		}

		public sealed class ExternalInterfaceSettings
		{
			public int MemoryDevice { get; set; }
			public int PCConnectionViaUSB { get; set; }
		}

		public sealed class CardReaderSettings
		{
			public string VendorID { get; set; }
			public string ProductID { get; set; }
			public string OperationalParameter { get; set; }
		}

		public sealed class SystemSettings
		{
			public DateAndTimeSettings DateAndTime { get; set; }
			public PowerSavingSettings PowerSaving { get; set; }
			public ControlPanelSettings ControlPanel { get; set; }
			public ExternalInterfaceSettings ExternalInterfaceSettings { get; set; }
			public CardReaderSettings CardReader { get; set; }
		}

		public sealed class AccessControlUserSettings
		{
			public string UserName { get; set; }
			public string Password { get; set; }
			public string[] FuncControlFlag { get; set; }
		}

		public sealed class AccessControlSettings
		{
			public int AccessControlBasic { get; set; }
			public AccessControlUserSettings[] AccessControlUserSetting { get; set; }
		}

		public sealed class ProductKeySettings
		{
			public string Key { get; set; }
		}

		public sealed class ServerSettings
		{
			public string InitialWebPageURL { get; set; }
			public string RepresentativeWebPageURL { get; set; }
			public string AccessToken { get; set; }
			public string NotificationURL { get; set; }
			public int NotificationTimeout { get; set; }
		}

		public sealed class ServerConnectionSettings
		{
			public ServerSettings[] ServerSettings { get; set; }
			public int VerifyCertForBrowser { get; set; }
			public int EnableQuotaManagement { get; set; }
			public string DeviceConfigTag { get; set; }
			public int LogLimitOperation { get; set; }
		}

		public sealed class OpenPlatformSettings
		{
			public ProductKeySettings ProductKey { get; set; }
			public ServerConnectionSettings ServerConnection { get; set; }
		}

		/// <summary>
		/// Snake-case property names match the keys inside the getdevicedata response sections.
		/// </summary>
		public sealed class DeviceCapabilities
		{
			public string device_id { get; set; }
			public string config_tag { get; set; }
			public string? platform_version { get; set; }
			public string? firmware_version { get; set; }
			public string? setting_language { get; set; }
			public int screen_horizontal_pixel { get; set; }
			public int screen_vertical_pixel { get; set; }
			public int screen_horizontal_microns { get; set; }
			public int screen_vertical_microns { get; set; }
			public string[]? supporting_functions { get; set; }
		}

		public sealed class DeviceState
		{
			public string? printer { get; set; }
			public string? scanner { get; set; }
			public string? screen { get; set; }
			public string? selected_server { get; set; }
			public string? system { get; set; }
		}

		public sealed class AuthorizationState
		{
			public string? state { get; set; }
			public string? user_id { get; set; }
			public string? sso_user_id { get; set; }
			public string? logged_in_server { get; set; }
			public string[]? available_functions { get; set; }
		}

		public sealed class SurfaceCount
		{
			public string? paper_size { get; set; }
			public bool two_sided { get; set; }
			public bool color { get; set; }
			public int num_surfaces { get; set; }
		}

		public sealed class SheetCount
		{
			public string? paper_size { get; set; }
			public int num_sheets { get; set; }
		}

		public sealed class PrintInformation
		{
			public string? document_name { get; set; }
			public string? document_username { get; set; }
		}

		public sealed class ScanInformation
		{
			public string? destination { get; set; }
			public string? fax_to { get; set; }
			public string? email_to { get; set; }
			public string? folder_to { get; set; }
		}

		public sealed class JobLog
		{
			public int sequential_number { get; set; }
			public string? job_id { get; set; }
			public string? user_id { get; set; }
			public string? sso_user_id { get; set; }
			public string? logged_in_server { get; set; }
			public string? start_time { get; set; }
			public string? state { get; set; }
			public string? aborted_reason { get; set; }
			public string? job_type { get; set; }
			public SurfaceCount[]? surfaces { get; set; }
			public int num_sheets { get; set; }
			public SheetCount[]? sheets { get; set; }
			public int num_impressions { get; set; }
			public string? last_page_size { get; set; }
			public PrintInformation? print_info { get; set; }
			public ScanInformation? scan_info { get; set; }
			public string? job_tag { get; set; }
		}

		public sealed class JobState
		{
			public int job_id { get; set; }
			public string? user_id { get; set; }
			public string? sso_user_id { get; set; }
			public string? logged_in_server { get; set; }
			public string? state { get; set; }
			public string? job_type { get; set; }
			public SurfaceCount[]? surfaces { get; set; }
			public int num_sheets { get; set; }
			public SheetCount[]? sheets { get; set; }
			public int num_impressions { get; set; }
			public PrintInformation? print_info { get; set; }
			public ScanInformation? scan_info { get; set; }
			public string? job_tag { get; set; }
		}

		public sealed class IdCardState
		{
			public int touch_count { get; set; }
			public string? card_value { get; set; }

		}

		public sealed class PrintingInfo
		{
			public SurfaceCount[]? surfaces { get; set; }
		}
		
		public sealed class QueryOperation
		{
			public string? scan_query { get; set; }
		}

		public sealed class DeviceData
		{
			public DeviceCapabilities? device_capabilities { get; set; }
			public DeviceState? device_state { get; set; }
			public AuthorizationState? autorization { get; set; }
			public JobLog[]? job_log { get; set; }
			public JobState[]? job_state { get; set; }
			public IdCardState? idcard_state { get; set; }
			public PrintingInfo? printing_info { get; set; }
			public QueryOperation? query_operation { get; set; }

			/// <summary>
			/// Member names are sent verbatim as section names and are also the keys used to read
			/// the response back. Renaming one breaks both the request and the lookup.
			/// </summary>
			public enum SectionsName
			{
				device_capabilities,
				device_state,
				authorization,
				job_log,
				job_state,
				idcard_state,
				printing_info,
				query_operation
			}
		}

		/// <summary>
		/// Names are sent as the "action" value, so they must stay lower case.
		/// </summary>
		public enum AutorizeActions
		{
			login,
			logout
		}

		public enum ChangeScreenActions
		{
			browse,
			native
		}

		/// <summary>
		/// Outcome of LogUser and LogOut. LogOut only ever returns Ok.
		/// </summary>
		public enum LogResult
		{
			Ok,
			NullToken,
			Unauthorize,
			Failed
		}

		#endregion

		#region Public Methods...
		#region Configuration...
		/// <summary>
		/// Retrieves the configuration of the Epson device.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="refreshFromDevice">If set to true, forces refreshing infos from the device even they've been known.</param>
		/// <returns>Configuration JSON object</returns>
		public async Task<JsonObject?> GetConfig(CancellationToken cancellationToken, bool refreshFromDevice = false)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// The cached configuration is returned as is. SetConfig does not clear it, so pass
			// refreshFromDevice to see a change. A failed refresh returns null but keeps the
			// previous cache.
			if (m_lastConfig != null && !refreshFromDevice) return m_lastConfig;
			JsonObject? result = await ExecuteRequest("getconfig", cancellationToken, addPwd: true) ;
			if (result != null) m_lastConfig = result;
			return result;
		}

		/// <summary>
		/// Configure device settings (like SGPD)
		/// </summary>
		/// <param name="settings">Configuration parameters</param>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="noReboot">Set to true to avoid device to reboot (default is true)</param>
		/// <returns>If the configuration was correctly set</returns>
		public async Task<bool> SetConfig(JsonObject settings, CancellationToken cancellationToken, bool noReboot = true)
		{
			cancellationToken.ThrowIfCancellationRequested();
			JsonObject? result = await ExecuteRequest("configure", cancellationToken, CrystalJson.Dump(settings), addPwd: true, noReboot: noReboot) ;
			if (result == null) return false;
			//Noreboot doesn't work, so the access token is the only way to know everything is ok
			string? newtoken = result.Get<string>("access_token");
			// configure is sent with the admin password, not the token, so success is judged by
			// the device returning the access token already held. If AccessToken has not been
			// computed yet, this is true only when the response carries no access_token.
			return string.Equals(newtoken, AccessToken, StringComparison.Ordinal);
		}
		
		/// <summary>
		/// Application Settings / no update section needed
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="refreshFromDevice">If set to true, forces refreshing infos from the device even they've been known.</param>
		/// <returns>Configuration part concerning Open Platform</returns>
		public async Task<OpenPlatformSettings?> GetOpenPlatformSettings(CancellationToken cancellationToken, bool refreshFromDevice = false)
		{
			JsonObject? config = await GetConfig(cancellationToken ,refreshFromDevice);
			return config?.Get<OpenPlatformSettings>("OpenPlatformSettings");
		}
		
		/// <summary>
		/// System Settings / no update section needed
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="refreshFromDevice">If set to true, forces refreshing infos from the device even they've been known.</param>
		/// <returns>Configuration part concerning System</returns>
		public async Task<SystemSettings?> GetSystemSettings(CancellationToken cancellationToken, bool refreshFromDevice = false)
		{
			JsonObject? config = await GetConfig(cancellationToken, refreshFromDevice);
			return config?.Get<SystemSettings?>("SystemSettings");
		}
		
		/// <summary>
		/// Access Control settings
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="refreshFromDevice">If set to true, forces refreshing infos from the device even they've been known.</param>
		/// <returns>Configuration part concerning Access Controls</returns>
		public async Task<AccessControlSettings?> GetAccessControlSettings(CancellationToken cancellationToken, bool refreshFromDevice = false)
		{
			JsonObject? config = await GetConfig(cancellationToken, refreshFromDevice);
			return config?.Get<AccessControlSettings?>("AccessControlSettings");
		}
		
		/// <summary>
		/// Configure Access Control parameters
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="settings">new values for setings</param>
		/// <returns>true if success</returns>
		public async Task<bool> SetAccessControlSettings(CancellationToken cancellationToken, AccessControlSettings settings)
		{
			JsonObject obj = new();
			// The settings are wrapped under the "AccessControlSettings" key, and SetConfig's
			// default noReboot of true is used.
			obj.Set("AccessControlSettings", settings);
			return await SetConfig(obj, cancellationToken);
		}
		#endregion
		
		/// <summary>
		/// Check if device has new sections available
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>table of sections names or null if error</returns>
		public async Task<string[]?> CheckForUpdate(CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();
			JsonObject? result = await ExecuteRequest("checkforupdate", cancellationToken, addToken: true);
			if (result == null)
			{
				if (Sioux.IsError) { Sioux.Error("Communication problem with the device. Please rebbot the device or push again the configuration."); }
				return null;
			}
			// Returns the names of the sections reported under "changed_section". Null means the
			// request failed.
			return result.Get<string[]>("changed_section");
		}
		
		/// <summary>
		/// get sections available
		/// </summary>
		/// <param name="sections">names of sections to retrieve</param>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="sequentialNumber">sequential number to filter logs (default is 0 so all logs will be retrieved)</param>
		/// <returns>JSON object of the response or null if error</returns>
		public async Task<JsonObject?> GetDeviceData(DeviceData.SectionsName[] sections, CancellationToken cancellationToken, int sequentialNumber = 0)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// i is the 1-based position of each section, so the last name is written without a
			// trailing comma. For [device_state, job_log] and sequentialNumber 0 the body is
			// {"section": ["device_state","job_log"],"sequential_number":0}. An empty array yields
			// {"section": []}.
			int i = 1;
			var body = new StringBuilder("{\"section\": [", sections.Length + 2);
			foreach (DeviceData.SectionsName section in sections)
			{
				body.Append("\"").Append(section.ToString()).Append(i == sections.Length ? "\"" : "\",");
				i++;
			}
			// sequential_number is sent only when job_log is among the sections. With the default
			// 0 all logs are requested.
			if (sections.Contains(DeviceData.SectionsName.job_log))
			{
				//We're in a provilege way to ask a start sequential number for log
				body.Append("],\"sequential_number\":").Append(sequentialNumber).Append("}");
			}
			else
			{
				body.Append("]}");
			}

			return await ExecuteRequest("getdevicedata", cancellationToken, body.ToString(), addToken: true);
		}
		
		/// <summary>
		/// Retrieves the capabilities of the Epson device.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>Capabilities object</returns>
		public async Task<DeviceCapabilities?> GetCapabilities(CancellationToken cancellationToken)
		{
			JsonObject? capabilitiesPart = await GetDeviceData(new[] { DeviceData.SectionsName.device_capabilities }, cancellationToken);
			if (capabilitiesPart == null)
			{
				if (Sioux.IsError) { Sioux.Error("Cannot retrieve device capabilities. Check log and traces for more information."); }
				return null;                
			}
			if (Sioux.IsProfile) { Sioux.Profile("New device capabilities for " + QueueId + " (" + Host + ") : " + capabilitiesPart.ToJson(CrystalJsonSettings.JsonCompact)); }
			return capabilitiesPart.Get<DeviceCapabilities>(DeviceData.SectionsName.device_capabilities.ToString());
		}

		/// <summary>
		/// Retrieves the state of the Epson device.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>State object</returns>
		public async Task<DeviceState?> GetState(CancellationToken cancellationToken = default)
		{
			JsonObject? statePart = await GetDeviceData(new[] { DeviceData.SectionsName.device_state }, cancellationToken);
			if (statePart == null)
			{
				if (Sioux.IsError) { Sioux.Error("Cannot retrieve device state. Check log and traces for more information."); }
				return null;                
			}
			if (Sioux.IsProfile) { Sioux.Profile("New device state for " + QueueId + " (" + Host + ") : " + statePart.ToJson(CrystalJsonSettings.JsonCompact)); }
			var result = statePart.Get<DeviceState>(DeviceData.SectionsName.device_state.ToString());
			// Side effect: CurrentScreen is updated on every successful state read.
			CurrentScreen = result.screen;
			return result;
		}
		/// <summary>
		/// Test if Epson Printing Service is running and ready to print
		/// </summary>
		/// <param name="initialDelayMs">delay to wait the step before retry (default to 5000)</param>
		/// <param name="printerOKCallback">action to perform if Printing Service is ok</param>
		/// <param name="printerKOCallback">action to perform if Printing Service is not running 'stopped'</param>
		/// <param name="ct">cancellation token for requests</param>
		/// <returns>true if printing service is not in 'stopped' state</returns>
		public async Task<bool> IsDevicePrinterReady(int initialDelayMs, Func<Task>? printerOKCallback, Func<Task>? printerKOCallback, CancellationToken ct)
		{
			//Check laser status
			if (Sioux.IsInfo) { Sioux.Info("Queue[" + QueueId + "] trying to get printing system status"); }
			var state = await GetState(ct);
			var printerstate = state == null ? "stopped" : state.printer;
			if (Sioux.IsInfo) { Sioux.Info("Queue[" + QueueId + "] printing system status is " + printerstate); }
			var delay = initialDelayMs;
			var nbRetry = 0;
			//15 times max to get a stopping status, meaning printing is definitely not possible
			while (printerstate == "processing" && nbRetry < 15)
			{
				//Laser is printing, we wait and try again
				if (Sioux.IsDebug) { Sioux.Debug($"Queue[{QueueId}] device is printing, will wait {delay}ms and retry..."); }
				await Task.Delay(delay, ct);
				delay += initialDelayMs;
				//We get the status again
				state = await GetState(ct);
				printerstate = state == null ? "stopped" : state.printer;
				if (Sioux.IsInfo) { Sioux.Info("Queue[" + QueueId + "] printing system status is " + printerstate); }
				nbRetry++;
			}
			//laser can print or not print but is ready (100% sure is stopped)
			if (printerstate == "stopped")
			{
				if (printerKOCallback != null) await printerKOCallback();
				return false;
			}
			if (printerOKCallback != null) await printerOKCallback();
			return true;
		}
		
		/// <summary>
		/// Retrieves the Autorization State of the Epson device.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>State object</returns>
		public async Task<AuthorizationState?> GetAutorizationState(CancellationToken cancellationToken)
		{
			JsonObject? statePart = await GetDeviceData(new[] { DeviceData.SectionsName.authorization }, cancellationToken);
			if (statePart == null)
			{
				if (Sioux.IsError) { Sioux.Error("Cannot retrieve device autorization state. Check log and traces for more information."); }
				return null;                
			}

			if (Sioux.IsProfile) { Sioux.Profile("New autorization state for " + QueueId + " (" + Host + ") : " + statePart.ToJson(CrystalJsonSettings.JsonCompact)); }
			return statePart.Get<AuthorizationState>(DeviceData.SectionsName.authorization.ToString());
		}
		
		/// <summary>
		/// Retrieves the ID Card State of the Epson device.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>State object</returns>
		public async Task<IdCardState?> GetIdCardState(CancellationToken cancellationToken)
		{
			JsonObject? idCardPart = await GetDeviceData(new[] { DeviceData.SectionsName.idcard_state }, cancellationToken);
			if (idCardPart == null)
			{
				if (Sioux.IsError) { Sioux.Error("Cannot retrieve device ID Card state. Check log and traces for more information."); }
				return null;                
			}
			if (Sioux.IsProfile) { Sioux.Profile("New idcard state for " + QueueId + " (" + Host + ") : " + idCardPart.ToJson(CrystalJsonSettings.JsonCompact)); }
			return idCardPart.Get<IdCardState>(DeviceData.SectionsName.idcard_state.ToString());
		}
		
		/// <summary>
		/// Retrieves the printing Infos (document names) on the device.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>State object</returns>
		public async Task<PrintInformation?> GetPrintingInfo(CancellationToken cancellationToken)
		{
			JsonObject? printInfoPart = await GetDeviceData(new[] { DeviceData.SectionsName.printing_info }, cancellationToken);
			if (printInfoPart == null)
			{
				if (Sioux.IsError) { Sioux.Error("Cannot retrieve printing info. Check log and traces for more information."); }
				return null;                
			}
			if (Sioux.IsProfile) { Sioux.Profile("New printing infos for " + QueueId + " (" + Host + ") : " + printInfoPart.ToJson(CrystalJsonSettings.JsonCompact)); }
			return printInfoPart.Get<PrintInformation>(DeviceData.SectionsName.printing_info.ToString());
		}
		
		/// <summary>
		/// Retrieves the job state on the device.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>State object</returns>
		public async Task<JsonValue?> GetJobState(CancellationToken cancellationToken)
		{
			JsonObject? printInfoPart = await GetDeviceData(new[] { DeviceData.SectionsName.job_state }, cancellationToken);
			if (printInfoPart == null)
			{
				if (Sioux.IsError) { Sioux.Error("Cannot retrieve printing info. Check log and traces for more information."); }
				return null;                
			}
			if (Sioux.IsProfile) { Sioux.Profile("New printing infos for " + QueueId + " (" + Host + ") : " + printInfoPart.ToJson(CrystalJsonSettings.JsonCompact)); }
			// Returns the raw job_state value rather than a typed array.
			return printInfoPart.GetValue(DeviceData.SectionsName.job_state.ToString());
		}
		
		/// <summary>
		/// Retrieves the query operation system (scans in AP database) on the device.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>State object</returns>
		public async Task<QueryOperation?> GetQueryOperation(CancellationToken cancellationToken)
		{
			JsonObject? queryPart = await GetDeviceData(new[] { DeviceData.SectionsName.query_operation }, cancellationToken);
			if (queryPart == null)
			{
				if (Sioux.IsError) { Sioux.Error("Cannot retrieve printing info. Check log and traces for more information."); }
				return null;                
			}
			if (Sioux.IsProfile) { Sioux.Profile("New printing infos for " + QueueId + " (" + Host + ") : " + queryPart.ToJson(CrystalJsonSettings.JsonCompact)); }
			return queryPart.Get<QueryOperation>(DeviceData.SectionsName.query_operation.ToString());
		}
		
		/// <summary>
		/// Retrieves the complete job log on the device.
		/// </summary>
		/// <param name="sequentialNumber">Sequential number of the log request (Defined by Device)</param>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>Job log object</returns>
		public async Task<JobLog[]?> GetJobLog(int sequentialNumber, CancellationToken cancellationToken)
		{
			JsonObject? jobLogPart = await GetDeviceData(new[] { DeviceData.SectionsName.job_log }, cancellationToken, sequentialNumber: sequentialNumber);
			if (jobLogPart == null)
			{
				if (Sioux.IsError) { Sioux.Error("Cannot retrieve device job log. Check log and traces for more information."); }
				return null;                
			}
			if (Sioux.IsProfile) { Sioux.Profile("New jobslog for " + QueueId + " (" + Host + ") : " + jobLogPart.ToJson(CrystalJsonSettings.JsonCompact)); }
			return jobLogPart.Get<JobLog[]>(DeviceData.SectionsName.job_log.ToString());
		}

		/// <summary>
		/// Change instantly the remote ui on the device.
		/// </summary>
		/// <param name="action">Nature of the change (Browse or Native)</param>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="url">Target URL (eligible if action is browse)</param>
		/// <param name="native_screeen">Target native screen (eligible if action is native)</param>
		/// <returns>Raw response value</returns>
		public async Task<JsonObject?> ChangeScreen(ChangeScreenActions action, CancellationToken cancellationToken, string? url = null, string? native_screeen = null)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var stringBuilder = new StringBuilder();
			stringBuilder.Append("{\"action\":");
			stringBuilder.Append("\"");
			// The enum name, "browse" or "native", is the action string the device receives.
			stringBuilder.Append(action);
			stringBuilder.Append("\"");
			// Values are written without JSON escaping, so url and native_screeen must not contain
			// quotes or backslashes. Null or empty values are left out entirely.
			if (!string.IsNullOrEmpty(url))
			{
				stringBuilder.Append(",\"page_url\":\"");
				stringBuilder.Append(url);
				stringBuilder.Append("\"");
			}
			if (!string.IsNullOrEmpty(native_screeen))
			{
				stringBuilder.Append(",\"native_screen\": \"");
				stringBuilder.Append(native_screeen);
				stringBuilder.Append("\"");
			}
			stringBuilder.Append("}");
			if (Sioux.IsProfile) { Sioux.Profile($"Calling ChangeScreen method on device {QueueId} ({Host}) with param : {stringBuilder}"); }
			return await ExecuteRequest("changescreen", cancellationToken, stringBuilder.ToString(), addToken: true);
		}

		/// <summary>
		/// Goes to idle screen (native/home)
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="forbidBackKey">if true, disable back key on device</param>
		/// <param name="url">a specific value for the page_URL instead of "about:invalid" (used if forbiddenBackKey = false)"/></param>
		/// <returns></returns>
		public async Task<bool> GoToHomeScreen(CancellationToken cancellationToken, bool forbidBackKey = true, string? url = null)
		{
			// With forbidBackKey the page_url is "about:invalid". Otherwise url is sent, and a
			// null or empty url omits page_url.
			var response = await ChangeScreen(ChangeScreenActions.native, cancellationToken, forbidBackKey? "about:invalid" : url, native_screeen: "home");
			if (response == null)
			{
				if (Sioux.IsWarning) { Sioux.Warning("Cannot change screen to home screen. Check log and traces for more information."); }
				return false;
			}
			if (response.HasValues)
			{
				if (Sioux.IsProfile) { Sioux.Profile("Home screen call returns " + response.ToJson(CrystalJsonSettings.Json) + " on queue " + QueueId + " (" + Host + ")"); }
				// Success means the device echoes the requested action, compared ignoring case. An
				// empty response object counts as failure.
				return string.Equals(response.Get<string>("action"), ChangeScreenActions.native.ToString(), StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}
		
		/// <summary>
		/// Goes to a specific URL (https://device_address/index.html for instance)
		/// </summary>
		/// <param name="url">URL to show on the device</param>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>true if the screen was changed in the browser</returns>
		public async Task<bool> GoToUrl(string url, CancellationToken cancellationToken)
		{
			var response = await ChangeScreen(ChangeScreenActions.browse, cancellationToken, url);
			if (response == null)
			{
				if (Sioux.IsWarning) { Sioux.Warning($"Cannot change screen to " + url + ". Check log and traces for more information."); }
				return false;
			}
			if (response.HasValues)
			{
				if (Sioux.IsProfile) { Sioux.Profile("URL call returns " + response.ToJson(CrystalJsonSettings.Json) + " on queue " + QueueId + " (" + Host + ")"); }
				// Same rule as the home screen: the echoed action must be "browse".
				return string.Equals(response.Get<string>("action"), ChangeScreenActions.browse.ToString(), StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}

		/// <summary>
		/// Authorize/Lock the device  with a unique login
		/// </summary>
		/// <param name="action">If true, allow exclusive access on the device</param>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="login">name of the user that should lock the device</param>
		/// <param name="rights">List of the allowed features to use</param>
		/// <param name="fullName">Fullname of the user that should lock the device (optional)</param>
		/// <param name="password">password to authenticate in OnEdge (optional)</param>
		/// <param name="email">email of the user (optional, used for notification server)</param>
		/// <returns>Status of the request</returns>
		public async Task<JsonObject?> Authorize(AutorizeActions action, CancellationToken cancellationToken, string? login, EpsonHelloHelper.AvailableFunctions[]? rights,  string fullName = "", string password = "", string? email = null)
		{
			cancellationToken.ThrowIfCancellationRequested();
			JsonObject obj = new()
			{
				//sign in or sign out
				{ "action", action.ToString() },
				//technical login on the device (resetted at each boot in new version)
				{ "user_id", EpsonConfiguration.UserName},
				{ "password", "<device-service-password>"},
				//login of the user
				{ "sso_user_id", login },
				{ "sso_domain", "" },
				{ "sso_password", "" },
				{ "sso_user_name", fullName }
			};
            
			// rights is passed as given; LogOut passes null here.
			obj.Set("available_functions", rights);

			// The sender address is included only when an email is given.
			if (!string.IsNullOrEmpty(email)) obj.Set("sender_email_address", email);
			if (Sioux.IsDebug) { Sioux.Debug($"Calling Autorize on device {QueueId} ({Host}) for user {login} ({action})"); }
			return await ExecuteRequest("authorize", cancellationToken, CrystalJson.Dump(obj), addToken: true);
		}

		/// <summary>
		/// Lock the device with Watchdoc User Token
		/// </summary>
		/// <param name="session">Token of the current user module</param>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns></returns>
		public async Task<LogResult> LogUser(WesDeviceSessionHandler session, CancellationToken cancellationToken)
		{
			// NullToken covers both a missing session and a session without a user token. The
			// Access right is checked before any device call.
			if (session?.UserToken == null) { return LogResult.NullToken; }
			Persona rights = session.UserRights;
			if (!rights.HasRight(Rights.Access)) { return LogResult.Unauthorize; }
			var epsonRights = new List<EpsonHelloHelper.AvailableFunctions>();

			if (rights.HasRight(Rights.Color)) { epsonRights.Add(EpsonHelloHelper.AvailableFunctions.color_print); }
			if (rights.HasRight(Rights.Copy)) { epsonRights.Add(EpsonHelloHelper.AvailableFunctions.copy); }
			if (rights.HasRight(Rights.Scan)) { epsonRights.Add(EpsonHelloHelper.AvailableFunctions.scan); }
			if (rights.HasRight(Rights.Fax)) { epsonRights.Add(EpsonHelloHelper.AvailableFunctions.fax); }
			// The Print right enables both com_print and mem_print.
			if (rights.HasRight(Rights.Print))
			{
				epsonRights.Add(EpsonHelloHelper.AvailableFunctions.com_print);
				epsonRights.Add(EpsonHelloHelper.AvailableFunctions.mem_print);
			}
			var obj = await Authorize(AutorizeActions.login, cancellationToken, session.UserToken.Name, epsonRights.ToArray(),session.UserToken.FullName,email: session.UserToken.EMail);
            
			// Non-null means the device answered without an "error" field. Whether the user exists
			// on the device is not checked.
			if (obj == null)
			{
				// Rights, full name and email are added to the message only when debug logging is
				// on.
				if (Sioux.IsError) { Sioux.Error(Sioux.IsDebug? "Cannot log the user " + session.UserToken.Name + " on device " + QueueId + " (" + Host + "). Check log file and WES traces for more information: rights=" + string.Join("/", epsonRights.ToArray()) + ", fullname=" + session.UserToken.FullName + ", email=" + session.UserToken.EMail : "Cannot log the user " + session.UserToken.Name + " on device " + QueueId + " (" + Host + "). Check log file and WES traces for more information."); }
				return LogResult.Failed;
			}
			//we don't check if user exists in device pwd
			return LogResult.Ok;
		}

		/// <summary>
		/// Release the device
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns></returns>
		public async Task<LogResult> LogOut(CancellationToken cancellationToken)
		{
			// The result of the logout request is ignored, so Ok is returned even when the device
			// call fails.
			await Authorize(AutorizeActions.logout, cancellationToken, null, null, null, null, null);
			return LogResult.Ok;
		}
		#region Base methods...
		/// <summary>
		/// Handle the request to the device
		/// </summary>
		/// <param name="action">Section where to retrieve/set data</param>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="body">payload in body, default to {} if no payload</param>
		/// <param name="addPwd">do we need to add a password to the request</param>
		/// <param name="addToken">do we need to add a the access_token to the request</param>
		/// <param name="noReboot">if true, don't restart the device if configuration is changed</param>
		/// <param name="retry">did we retry to make the request</param>
		/// <returns></returns>
		private async Task<JsonObject?> ExecuteRequest(string action, CancellationToken cancellationToken, string body = "{ }", bool addPwd = false, bool addToken = false, bool? noReboot = null, bool retry = false)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var stringBuilder = new StringBuilder("/epsonhello/");
			stringBuilder.Append(action);
			// The admin password goes into the query only when no token is requested.
			if (addPwd && !addToken) { stringBuilder.Append("?admin_password=").Append(AdminPwd); }
			if (addToken)
			{
				// The token is computed once and then reused. An empty SerialNumber makes
				// ComputeAccessToken read the serial over SNMP. If that fails the token stays
				// null, and the next request that needs a token tries again.
				if (string.IsNullOrEmpty(AccessToken)) { AccessToken = await ComputeAccessToken(cancellationToken, SerialNumber); }
				if (addPwd) { stringBuilder.Append("&access_token=").Append(AccessToken); }
				else { stringBuilder.Append("?access_token=").Append(AccessToken); }
			}
			// This is joined with '&', so it needs a query parameter added above; callers passing
			// noReboot also set addPwd or addToken. bool.ToString gives "True"/"False", hence the
			// lower-casing.
			if (noReboot != null) { stringBuilder.Append("&no_reboot=").Append(noReboot.ToString().ToLowerInvariant()); }
			var uri = UrlEncoding.EncodeUri(stringBuilder.ToString());

			// A new client is made for each request and disposed when this method returns.
			using var client = new DspWebClient(Host, Port, SslEnabled)
			{
				ConnectionTimeout = ConnectionTimeout,
				RequestTimeout = RequestTimeout
			};
			var settings = new DspSettings.Post
			{
				ContentType = "application/json"
			};
			
			var result = await client.PostAsync(uri, body, settings, cancellationToken);
			// m_logger is null when no queue matched the host, so tracing is skipped then.
			m_logger?.DumpDspQuery(WesTraceLevel.API, result);
			if (result.HasFailed)
			{
				if (Sioux.IsWarning) { Sioux.Warning(string.Format("The request {0} failed on device {1} ({2}) with status {3}: {4} ", action, QueueId, Host, result.Response.StatusCode, result.Response.GetBodyAsText())); }
				// A failed response throws only when its body is not JSON. A JSON error body falls
				// through so its "error" field can drive the retries below.
				if (!result.Response.IsJsonBody) { result.ThrowIfFailed(); }
			}
			var resObj = result.ResultAsJsonObject(required: false);
			var error = resObj?.Get<string>("error");
			if (!string.IsNullOrEmpty(error))
			{
				// This warning fires only on the retried attempt. A first-attempt error other than
				// the two retried ones returns null without it.
				if (Sioux.IsWarning & retry) { Sioux.Warning("The request " + action + " failed on device " + QueueId + " (" + Host + ") : " + error + "/" + resObj.Get<string>("reason") + " "); }
				// On invalid_access_token the token is recomputed without passing SerialNumber, so
				// the serial is read again over SNMP. The request is then sent once more with
				// retry set, so a second failure of any kind returns null.
				if (!retry && string.Equals("invalid_access_token", error, StringComparison.Ordinal))
				{
					if (Sioux.IsWarning) { Sioux.Warning("Call " + action + " failed on device " + QueueId + " (" + Host + ") because Access Token was incorrect, retrying..."); }
					AccessToken = await ComputeAccessToken(cancellationToken);
					return await ExecuteRequest(action: action, cancellationToken: cancellationToken, body: body, addPwd: addPwd, addToken: addToken, noReboot: noReboot, retry: true);
				}
				// device_busy gets a single retry after a fixed 5 s wait. The delay observes the
				// token, so cancellation throws instead of returning null.
				if (!retry && string.Equals("device_busy", error, StringComparison.Ordinal))
				{
					//we retry in 5s
					if (Sioux.IsWarning) { Sioux.Warning("Call " + action + " failed on device " + QueueId + " (" + Host + ") because the device is busy, retrying in 5s..."); }
					await Task.Delay(5000, cancellationToken);
					return await ExecuteRequest(action: action, cancellationToken: cancellationToken, body: body, addPwd: addPwd, addToken: addToken, noReboot: noReboot, retry: true);
				}
				// Every other device error yields null, which all callers treat as failure.
				return null;
			}
			return resObj;
		}

		/// <summary>
		/// Compute the access token
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <param name="serial">serial number read on the device (optional as the function reread it if necessary)</param>
		/// <returns>the access_token</returns>
		public async Task<string?> ComputeAccessToken(CancellationToken cancellationToken, string? serial = null)
		{
			// Token = Base64Url(SHA-256(UTF-8 bytes of the serial number)). A null or empty serial
			// argument triggers an SNMP read. If no serial is obtained, null is returned.
			var serialNumber = string.IsNullOrEmpty(serial) ? await GetSerialNumber(cancellationToken) : serial;
			if (string.IsNullOrEmpty(serialNumber)) { return null; }
			//convert serial number to utf8
			var result = Encoding.UTF8.GetBytes(serialNumber);
			//hash it
			using (var sha = Security.Cryptography.HashAlgorithmHelper.CreateSha256())
			{
				// The digest is always 32 bytes, whatever the length of the serial.
				result = sha.ComputeHash(result);
			}
			//encode it
			return Base64Encoding.ToBase64UrlString(result);
		}
		
		private SnmpConnection GetSnmpConnection()
		{
			// Each SNMP get waits up to 5 s per attempt with 3 retries. A new connection is made
			// for each call and disposed by the caller.
			const int SnmpTimeoutMS = 5000;
			const int SnmpRetries = 3;

			return new SnmpConnection(this.Host, this.SnmpPort, this.SnmpCommunity, null, TimeSpan.FromMilliseconds(SnmpTimeoutMS), SnmpRetries);
		}
		#endregion
		#region Get some SNMP infos
		/// <summary>
		/// Retrieves the serial number of the device.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>The device serial string.</returns>
		public async Task<string?> GetSerialNumber(CancellationToken cancellationToken)
		{
			var oidSerialNumber = Oid.FromOid("1.3.6.1.4.1.1248.1.2.2.1.1.1.5.1");

			using (var conn = GetSnmpConnection())
			{
				var reply = await conn.GetAsync(oidSerialNumber, cancellationToken);
				if (!reply.IsValid)
				{
					if (Sioux.IsError) { Sioux.Error(string.Format("Cannot retrieve device serial number on {0} : {1}", Host, reply.ErrorStatus)); }
					return null;
				}

				// The value is taken from the first variable binding of the reply.
				return reply[0].StringData;
			}
		}
		
		/// <summary>
		/// Retrieves the version of the open platform
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>The version string (#.#.#.#)</returns>
		public async Task<string?> GetOpenPlatformVersionString(CancellationToken cancellationToken)
		{
			var oidOpenPlatformVer = Oid.FromOid("1.3.6.1.4.1.1248.1.8.2.11.1.1.1.1");
			
			using (var conn = GetSnmpConnection())
			{
				var reply = await conn.GetAsync(oidOpenPlatformVer, cancellationToken);
				if (!reply.IsValid)
				{
					if (Sioux.IsError) { Sioux.Error(string.Format("Cannot retrieve OpenPLatform version on {0} : {1}", Host, reply.ErrorStatus)); }
					return null;
				}
				return reply[0].StringData;
			}
		}

		public async Task<Version?> GetOpenPlatformVersion(CancellationToken cancellationToken)
		{
			var v = await GetOpenPlatformVersionString(cancellationToken);
			return string.IsNullOrEmpty(v) || !Version.TryParse(v, out var version) ? null : version;
		}
		
		/// <summary>
		/// Retrieves the registered key of the OpenPlatform
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread.</param>
		/// <returns>The registered key or null if not found (shall be set by CP)</returns>
		public async Task<string?> GetOpenPlatformKey(CancellationToken cancellationToken)
		{
			//Resolution for SNMP OID
			var oidOpenPlatformKey = Oid.FromOid("1.3.6.1.4.1.1248.1.8.2.11.1.1.2.1");
			
			using (var conn = GetSnmpConnection())
			{
				var reply = await conn.GetAsync(oidOpenPlatformKey, cancellationToken);
				if (!reply.IsValid)
				{
					// A missing key is logged only as a warning and returns null.
					if (Sioux.IsWarning) { Sioux.Warning(string.Format("Cannot retrieve OpenPLatform key on {0} : {1}", Host, reply.ErrorStatus)); }
					return null;
				}
				return reply[0].StringData;
			}
		}
		#endregion
		
		/// <summary>
		/// Get the resolution of the screen
		/// </summary>
		/// <param name="cancellationToken">Cancellation token of the calling thread</param>
		/// <returns>an eligible UI for Epson</returns>
		public async Task<string> GetScreenResolution(CancellationToken cancellationToken)
		{
			var response = await GetDeviceData(new[] { DeviceData.SectionsName.device_capabilities }, cancellationToken);
			if (response == null)
			{
				if (Sioux.IsWarning) { Sioux.Warning("Cannot retrieve screen resolution on " + QueueId + " (" + Host + ") : DeviceData call failed"); }
				return "SS";
			}
			var capabilities = response.Get<DeviceCapabilities>(DeviceData.SectionsName.device_capabilities.ToString());
			if (capabilities == null)
			{
				if (Sioux.IsWarning) { Sioux.Warning("Cannot retrieve screen resolution on " + QueueId + " (" + Host + ") : incorrect response from device"); }
				return "SS";
			}
			var width = capabilities.screen_horizontal_pixel;
			var height = capabilities.screen_vertical_pixel;
			
			// Only exact pixel sizes match: 480x272 gives "SS", 1024x496 gives "Large", and any
			// other size gives "Big". Request or parse failures above fall back to "SS".
			if (width == 480 && height == 272) { return "SS"; }
			if (width == 1024 && height == 496) { return "Large"; }
			return "Big";
		}
		#endregion
	}
}
