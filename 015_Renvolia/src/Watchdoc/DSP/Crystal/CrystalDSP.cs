/*
 * Exposes administrative operations that install, remove, configure, check and fetch logs from the
 * embedded applications behind printer queues' WES profiles, with one group of public methods per
 * device family. Each method that takes a session id passes CheckSecurityIsAdmin on the shared
 * CrystalAWD before it looks up any queue. It then resolves the queue from the WatchdocContext and
 * either the queue's WesInstance or its DeviceSessionHandler. Most families route through a
 * private ExecuteOperation helper that validates those types, builds the family's device or
 * installer object, runs the supplied lambda, logs and rethrows failures. Several methods record
 * status in the queue's ConfigNode and persist it through Config.
 */
using Renvolia.Diagnostics;
using Renvolia.Tools;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Threading.Tasks;
using Renvolia.WES;
using Renvolia.WES.Brother;
using Renvolia.WES.Canon.Meap;
using Renvolia.WES.Epson.Hello;
using Renvolia.WES.HP;
using Renvolia.WES.Java;
using Renvolia.WES.KonicaMinolta;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.WES.KonicaMinolta.OpenAPI.Setup;
using Renvolia.WES.Kyocera.HyPAS;
using Renvolia.WES.Lexmark.eSF;
using Renvolia.WES.Oki.sXP2;
using Renvolia.WES.OpenPlatform;
using Renvolia.WES.Ricoh.Sop;
using Renvolia.WES.Samsung.XOA;
using Renvolia.WES.Sharp.OSA;
using Renvolia.WES.Xerox.EIP;
using Renvolia.WES.Xerox.EIP.Configurators;

namespace Renvolia.Watchdoc.DSP.Crystal
{
	/// <summary>
	/// Each instance wraps one CrystalAWD and reuses its context. The class keeps no mutable state
	/// of its own, so its operations share only the queues and configuration reached through
	/// Context.
	/// </summary>
	public class CrystalDSP
	{

		/// <summary>
		/// Shared by all instances. Each Sioux call in this class is guarded by the matching
		/// IsDebug, IsInfo, IsWarning or IsError flag, so message strings are only built when that
		/// level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "CrystalDSP");

		/// <summary>
		/// Requires a non-null CrystalAWD, since its Context is read immediately; Context and
		/// Crystal stay fixed for the lifetime of the object.
		/// </summary>
		public CrystalDSP(CrystalAWD crystal)
		{
			this.Context = crystal.Context;
			this.Crystal = crystal;
		}

		/// <summary>
		/// Source of queues, WES instances, the DSP configuration and the server id used
		/// throughout; taken from the CrystalAWD at construction.
		/// </summary>
		public WatchdocContext Context { get; }

		/// <summary>
		/// Used for the admin check, CheckSecurityIsAdmin with CrystalProducts.TAKEAWAY, that
		/// precedes each public operation taking a session id.
		/// </summary>
		private CrystalAWD Crystal { get; }

		/// <summary>
		/// Resolves the WES profile bound to a queue through three ordered checks, each with its
		/// own InvalidOperationException: WES enabled on the queue, a non-empty NetPodProfileId,
		/// and a profile with that id known to Context.Instances. It never returns null, so callers
		/// only need to test the concrete type they expect.
		/// </summary>
		private WesInstance GetQueueWesInstance(PrinterQueue queue)
		{
			// Abort early if WES is not activated.
			if (!queue.IsNetPodEnabled)
			{
				// Covers a queue whose WES switch is off, even if a profile id is still stored on
				// it.
				throw new InvalidOperationException("WES is disabled on the queue '" + queue.Id + "'.");
			}

			// Retrieve the instance Id.
			string instanceId = queue.NetPodProfileId;
			// Null and empty ids are both rejected here, before any instance lookup is attempted.
			if (string.IsNullOrEmpty(instanceId))
			{
				throw new InvalidOperationException("WES is enabled, but there is not WES profile defined on queue '" + queue.Id + "'");
			}

			// Retrieve the authentication instance.
			WesInstance instance = this.Context.Instances.GetWesInstance(instanceId);
			if (instance == null)
			{
				throw new InvalidOperationException("The WES profile '" + instanceId + "' defined on queue '" + queue.Id + "' does not exist!");
			}
			return instance;
		}


		/// <summary>
		/// Recherche l'application en fonction de l'id demandé.
		/// </summary>
		public byte[] DownloadApp(string sessionId, string appId, string queueId)
		{
			// Every failure below, including a failed admin check and an unknown appId, leaves
			// through the catch and is rethrown as the exception built by CrystalAWD.ReportError.
			try
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug("WesDownloadApp(" + appId + ")...");
				}
				this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);
				string appName;
				// Maps appId to a file name in the redist folder. The two application ids map to
				// fixed jar names, while the two license ids read the name from the queue's
				// MeapWesInstance configuration; any other id throws.
				switch (appId)
				{
					case "canonAuthApp":
						appName = "WesCanonAuth.jar";
						break;
					case "canonPpApp":
						appName = "WesCanonPullPrint.jar";
						break;
					case "canonAuthLic":
					{
						// Only the license cases need a queue, so queueId is ignored for the two
						// application jars.
						var queue = this.Context.GetQueue(queueId,true);
						var profile=queue.GetWesProfile();
						// The license file names live on the MEAP profile, so a queue whose WES
						// profile is of another type, or which has none, cannot supply one.
						if (!(profile is MeapWesInstance instance))
						{
							throw new InvalidOperationException("Cannot reteive license file for " + queueId + ", no wes instance associated...");
						}

						var node=instance.ConfigNode;
						// If this setting is empty, the combined path below is the redist folder
						// itself. File.Exists returns false for a directory, so the not-found
						// branch throws.
						appName = node.GetString("device/licenses/auth-lic-file");
						break;
					}
					case "canonPpLic":
					{
						var queue = this.Context.GetQueue(queueId,true);
						var profile=queue.GetWesProfile();
						if (!(profile is MeapWesInstance instance))
						{
							throw new InvalidOperationException("Cannot reteive license file for " + queueId + ", no wes instance associated...");
						}

						var node=instance.ConfigNode;
						appName = node.GetString("device/licenses/pp-lic-file");
						break;
					}
					default:
						throw new InvalidOperationException("Unknown WES appId(" + appId + ")");
				}

				// The redist folder comes from web/redist in the DSP configuration, defaulting to
				// ./redist/, and is mapped by PathEnv.MapPath before the file name is appended.
				// For example, canonAuthApp with the default resolves to the mapped ./redist/
				// folder plus WesCanonAuth.jar.
				var filePath = Path.Combine(PathEnv.MapPath(this.Context.ConfigDsp.GetString("web/redist", "./redist/")), appName);
				// A missing file is both logged as a warning and thrown, so the caller receives
				// the full resolved path in the error.
				if (!File.Exists(filePath))
				{
                    if (Sioux.IsWarning)
                    {
                        Sioux.Warning("WES app file not found " + filePath + "...");
                    }
                    throw new InvalidOperationException("WES app file not found " + filePath + "...");
				}
				if (Sioux.IsDebug)
				{
					Sioux.Debug("App[" + appId + "] aliased to " + filePath + ", returning the content of the file...");
				}
				// The whole file is read into memory and returned as the method's result.
				return File.ReadAllBytes(filePath);
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("DownloadApp", ex);
			}
		}
		
		/// <summary>
		/// Turns the device session handler's debug logging on or off for one queue, then saves the
		/// configuration. queue_id is validated before the try, so an empty id fails with the
		/// Contract exception rather than one built by ReportError.
		/// </summary>
		public bool EnabledLog(string session_id, string queue_id, string enable, CancellationToken ct)
		{
            Contract.NotNullOrEmpty(queue_id, "queue_id");
            try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo)
                {
                    Sioux.Info($"CrystalDSP.EnabledLog({queue_id}) by {token}");
                }

                var queue = this.Context.GetQueue(queue_id, false);
                if (queue == null)
                {
                    throw new ArgumentException($"Queue '{queue_id}' does not exist on this server", nameof(queue_id));
                }
				
                // bool.Parse accepts only true or false in any letter case, with surrounding
                // whitespace allowed; any other text, or null, throws and is reported through
                // ReportError. Parsing happens before the session handler check, so a bad flag
                // fails even on a queue without a handler.
                bool IsMode = bool.Parse(enable);
                var sessionHandler = queue.DeviceSessionHandler;
                // A queue with no DeviceSessionHandler has no DSP running, so there is nothing to
                // switch.
                if (sessionHandler == null)
                {
                    throw new ArgumentException($"Dsp not active on this queue '{queue_id}'", nameof(queue_id));
                }
				
				// The cancellation token is passed only to this call; the rest of the method runs
				// regardless of it.
				sessionHandler.SetDebugLogs(IsMode,ct);

				// Config.Save runs only after SetDebugLogs succeeds. The method only ever returns
				// true; failures surface as exceptions.
				Config.Save();
				return true;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("EnabledLog," + queue_id + "," + enable + "," + session_id, ex);
			}
		}
		
		/// <summary>
		/// Collects the log files of a queue's device session handler and returns the bytes
		/// produced by the handler's GetLogs. As in EnabledLog, the id check sits outside the try,
		/// and everything after it is wrapped by ReportError.
		/// </summary>
		public byte[] WesDownloadLogs(string session_id, string queue_id, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queue_id, "queue_id");
			try
            {
                var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
                if (Sioux.IsInfo)
                {
                    Sioux.Info($"CrystalDSP.WesDownloadLogs({queue_id}) by {token}");
                }

                var queue = this.Context.GetQueue(queue_id, false);
				if (queue == null)
				{
					throw new ArgumentException($"Queue '{queue_id}' does not exist on this server", nameof(queue_id));
				}

				var sessionHandler = queue.DeviceSessionHandler;
				if (sessionHandler == null)
				{
					throw new ArgumentException($"Dsp not active on this queue '{queue_id}'", nameof(queue_id));
				}

				// Recuperer les log files

				var logPath = sessionHandler.Logger.Logger.RootPath;
				// The folder is the RootPath of the handler's logger. A missing folder is not an
				// error: it yields an empty file list, which GetLogs still receives.
				string[] filesPath;
				if (!Directory.Exists(logPath))
				{
					if(Sioux.IsWarning)
						Sioux.Warning($"The {logPath} folder does not exist.");
					filesPath = Array.Empty<string>();
				}
				else
				{
					// Directory.GetFiles without a pattern returns only the files directly in the
					// folder, not those in subfolders.
					filesPath = Directory.GetFiles(logPath);
				}
				// An empty list is only warned about; the call to GetLogs below still happens.
				if(filesPath.Length==0)
					if(Sioux.IsWarning)
						Sioux.Warning($"No files found in the folder: {logPath}");

				// GetAwaiter().GetResult() blocks until GetLogs finishes and rethrows its
				// exception directly rather than wrapped in an AggregateException, so the catch
				// reports the original error.
				byte[] vDekBuffer = sessionHandler.GetLogs(filesPath,ct).GetAwaiter().GetResult();

				return vDekBuffer;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("WesDownloadLogs," + queue_id+", "+session_id, ex);
			}
		}

		#region -- Xerox Methods --

		/// <summary>
		/// Synchronous template for EIP operations: admin check, queue lookup, then the queue's WES
		/// profile must be an EipWesInstance. A new XeroxEipWesInstaller is built for the queue and
		/// profile and handed to action, and action's result is returned. Failures inside action
		/// are logged with the device address and rethrown unchanged; failures in the checks before
		/// it are thrown without that log.
		/// </summary>
		private TResult WesXeroxExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<XeroxEipWesInstaller, TResult> action)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("WesXeroxExecuteOperation(" + queue_id + ", " + label + ")...");
			}
			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				throw new ArgumentException("Printer queue '" + queue_id + "' does not exist", nameof(queue_id));
			}

			// GetQueueWesInstance already throws for a missing profile, so null here means the
			// profile exists but is not an EipWesInstance.
			var instance = this.GetQueueWesInstance(queue) as EipWesInstance;
			if (instance == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Wrong instance type for instance on queue '" + queue_id + "'");
				}
				throw new InvalidOperationException("Wrong instance type for queue '" + queue_id + "'");
			}
			if (Sioux.IsInfo)
			{
				Sioux.Info("Executing operation '" + label + "' on Xerox device '" + queue.Id + "' (" + queue.IpAddress + ") with " + instance.Name + "...");
			}

			var installer = new XeroxEipWesInstaller(queue, instance);
			try
			{
				TResult result = action(installer);
				if (Sioux.IsInfo)
				{
					Sioux.Info("Completed operation '" + label + "' on Xerox device '" + queue.Id + "' (" + queue.IpAddress + ") with " + instance.Name);
				}
				return result;
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Failed to execute operation " + label + " on Xerox device '" + queue.Id + "' (" + queue.IpAddress + ") with " + instance.Name, ex);
				}
				// throw; keeps the original exception and its stack trace for the caller.
				throw;
			}
		}

		/// <summary>
		/// Runs InstallApplicationAsync through the helper. The cancellation token reaches only the
		/// installer call, not the checks done in the helper.
		/// </summary>
		public bool XeroxEIPRegisterWES(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesXeroxExecuteOperation(session_id, queue_id, "Install Application", installer =>
			{
				return installer.InstallApplicationAsync(ct).AwaitResult();
			});
		}
		
		/// <summary>
		/// Follows the same path as XeroxEIPRegisterWES, with UninstallApplicationAsync as the
		/// action.
		/// </summary>
		public bool XeroxEIPUnregisterWES(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesXeroxExecuteOperation(session_id, queue_id, "Uninstall application", installer =>
			{
				return installer.UninstallApplicationAsync(ct).AwaitResult();
			});
		}

		#endregion -- Xerox Methods --

		#region -- KonicaMinolta OpenAPi methods --
		
		/// <summary>
		/// Reads the setting through KmOpenAPIGetParamString with a null default, then converts it
		/// with ToBoolean. defaultValue goes to the conversion instead of to the lookup.
		/// </summary>
		public static bool KmOpenAPIGetParamBool(PrinterQueue queue, WesInstance instance, string param, bool defaultValue)
		{
			var value = KmOpenAPIGetParamString(queue, instance, param, null);
			return value.ToBoolean(defaultValue);
		}
		
		/// <summary>
		/// Works like KmOpenAPIGetParamBool for integers, converting with ToInt32 and passing
		/// defaultValue to it.
		/// </summary>
		public static int KmOpenAPIGetParamInt(PrinterQueue queue, WesInstance instance, string param, int defaultValue)
		{
			var value = KmOpenAPIGetParamString(queue, instance, param, null);
			return value.ToInt32(defaultValue);
		}

		/// <summary>
		/// Chooses where a setting comes from. When the queue's overrides element has an attribute
		/// named after param set to true, the queue's netpod/km/openapi/param value is used;
		/// otherwise the profile's device/param value is used. For example, param port with the
		/// override on reads netpod/km/openapi/port from the queue, and with the override off or
		/// absent it reads device/port from the instance.
		/// </summary>
		public static string KmOpenAPIGetParamString(PrinterQueue queue, WesInstance instance, string param, string defaultValue)
		{
			var useQueueParams = queue.ConfigNode.GetBoolean("netpod/km/openapi/overrides/@" + param, false);
			// The two secret parameters, admin-key and openapi-pwd, come from the same chosen node
			// but go through queue.Context.SecureConfig.GetEncryptedString instead of a plain
			// string read.
			if (param == "admin-key" || param == "openapi-pwd")
			{
				return queue.Context.SecureConfig.GetEncryptedString(useQueueParams ? queue.ConfigNode.SelectSingleNode("netpod/km/openapi/" + param) : instance.ConfigNode.SelectSingleNode("device/" + param), defaultValue);
			}

			if (useQueueParams)
			{
				return queue.ConfigNode.GetString("netpod/km/openapi/" + param, defaultValue);
			}
			return instance.ConfigNode.GetString("device/" + param, defaultValue);
		}
		
		/// <summary>
		/// Cree l'enregistrement WATCHDOC pour le scan et le pull-print
		/// </summary>
		public void KmOpenAPICreateOrUpdateRegistration(string session_id, string queue_id, string app_type)
		{
			// Registers one OpenAPI application type on the queue's device. The switch maps
			// app_type to a status key for error recording and to the KmAppType passed to
			// KMOpenApiRegisterApp. Every failure, including the contract checks, is rethrown
			// through ReportError.
			try
			{
				Contract.NotNullOrEmpty(queue_id, "queue_id");
				Contract.NotNullOrEmpty(app_type, "app_type");
				
				var token=this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				if (Sioux.IsInfo)
				{
					Sioux.Info($"CrystalDSP.KmOpenAPICreateOrUpdateRegistration({queue_id}, {app_type}) by {token}");
				}

				string statusKey;
				KmAppType appType;
				// WATCHDOC and WATCHDOC-WEB share the status-pp key, and the two AUTH variants
				// share status-auth, so the web and non-web variants of a type report into the
				// same place. TEST is not accepted here, unlike in KmOpenAPIDeleteRegistration.
				switch (app_type)
				{
					case "WATCHDOC":
					{
						statusKey = "netpod/km/openapi/status-pp";
						appType = KmAppType.pullPrint;
						break;
					}
					case "WATCHDOC-WEB":
					{
						statusKey = "netpod/km/openapi/status-pp";
						appType = KmAppType.pullPrintWeb;
						break;
					}
					case "SCAN":
					{
						statusKey = "netpod/km/openapi/status-scan";
						appType = KmAppType.scan;
						break;
					}
					case "WATCHDOC-AUTH":
					{
						statusKey = "netpod/km/openapi/status-auth";
						appType = KmAppType.auth;
						break;
                    }
					case "WATCHDOC-AUTH-WEB":
					{
						statusKey = "netpod/km/openapi/status-auth";
						appType = KmAppType.authWeb;
						break;
					}
					case "WATCHDOC-JOBMGNT":
					{
						statusKey = "netpod/km/openapi/status-jobmgnt";
						appType = KmAppType.jobManagement;
						break;
					}
					default:
					{
						throw new ArgumentException("Unsupported OpenAPI application type '" + app_type + "'", nameof(app_type));
					}
				}

				var queue = this.Context.GetQueue(queue_id, false);
				if (queue == null)
				{
					throw new ArgumentException("Printer queue '" + queue_id + "' does not exist", nameof(queue_id));
				}

				// Unlike the other failures, a wrong profile type is also written to
				// statusKey/registration-error on the queue before throwing, which is why the
				// status key must be resolved first.
				if (!(this.GetQueueWesInstance(queue) is KMWesInstance instance))
				{
					var error = new InvalidOperationException("The Wes instance type is incorrect!");
					queue.ConfigNode.SetString(statusKey + "/registration-error", error.Message);
					throw error;
				}
				
				// Scan registration first drops the scan handler's cached supported values. The
				// null-conditional calls skip this when the queue has no session handler or no
				// scan handler. KmOpenAPIFillScanSupportedValue is what refills that cache.
				if(appType==KmAppType.scan)
					queue.DeviceSessionHandler?.WesScanHandler?.ClearSupporedValuesCache();

				// KmOpenApiWesSetup is built over the queue's session handler and disposed by
				// using. The finally closes its Device even when registration throws, and does so
				// before disposal.
				using (var wesSetup = new KmOpenApiWesSetup(queue.DeviceSessionHandler))
				{
					try
					{
						// CancellationToken.None is used, so the caller cannot cancel registration
						// or the close.
						wesSetup.KMOpenApiRegisterApp(queue, instance, appType, CancellationToken.None).AwaitCompletion();
					}
					finally
					{
						wesSetup.Device.CloseAsync(CancellationToken.None).AwaitCompletion();
					}
				}
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDSP.KmOpenAPICreateOrUpdateRegistration," + queue_id + "," + app_type, ex);
			}
		}

		/// <summary>
		/// Delete OpenAPI Wes registration
		/// </summary>
		public bool KmOpenAPIDeleteRegistration(string session_id, string queue_id, string app_type)
		{
			// Removes one OpenAPI application from the queue's device and, on success, resets its
			// status under statusKey and saves the configuration. The contract checks sit outside
			// the try, so they throw without ReportError.
			Contract.NotNullOrEmpty(queue_id, "queue_id");
			Contract.NotNullOrEmpty(app_type, "app_type");

			try
			{
				var token=this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				if (Sioux.IsInfo)
				{
					Sioux.Info($"CrystalDSP.KmOpenAPIDeleteRegistration({queue_id}, {app_type}) by {token}");
				}

				// Only the two AUTH types set this to true. It is passed to
				// DeleteRegistrationAsync along with a flag that is true only for
				// WATCHDOC-JOBMGNT.
				var killAuthentications = false;

				string statusKey;
				string appName;
				switch (app_type)
				{
					case "WATCHDOC":
					case "WATCHDOC-WEB":
					{
						statusKey = "netpod/km/openapi/status-pp";
						appName = Oem.Wes.OpenApi.PrintAppName;
						break;
					}
					case "WATCHDOC-AUTH-WEB":
					case "WATCHDOC-AUTH":
					{
						statusKey = "netpod/km/openapi/status-auth";
						appName = Oem.Wes.OpenApi.AuthAppName;
						killAuthentications = true;
						break;
					}
					case "SCAN":
					{
						statusKey = "netpod/km/openapi/status-scan";
						appName = Oem.Wes.OpenApi.ScanAppName;
						killAuthentications = false;
						break;
					}
					// TEST exists only on this delete path and uses its own status-test key and a
					// fixed app name.
					case "TEST":
					{
						statusKey = "netpod/km/openapi/status-test";
						appName = "Watchdoc-Test";
						break;
                    }
					case "WATCHDOC-JOBMGNT":
					{
						statusKey = "netpod/km/openapi/status-jobmgnt";
						appName = OpenApiConsts.DefaultJobMgntAppName;
						break;
					}
					default:
					{
						throw new ArgumentException("Unsupported OpenAPI application type '" + app_type + "'", nameof(app_type));
					}
				}

				var queue = this.Context.GetQueue(queue_id, false);
				if (queue == null)
				{
					throw new ArgumentException("Printer queue '" + queue_id + "' does not exist", nameof(queue_id));
				}

				// GetQueueWesInstance runs here for its checks, so a queue without an enabled,
				// existing WES profile throws before anything is deleted.
				var instance = this.GetQueueWesInstance(queue) as KMWesInstance;

				//Process register specific app
				if (queue.ConfigNode.GetBoolean("netpod/km/openapi/register-specific-app", false))
				{
					// When register-specific-app is on, the name is suffixed with @ and the server
					// id. For example, an app name A on server S is deleted as A@S.
					appName = appName + "@" + this.Context.ServerId;
				}

				if (Sioux.IsInfo)
				{
					Sioux.Info("Deleting OpenAPI application '" + appName + "' on the queue '" + queue_id + "' (" + queue.IpAddress + ") ...");
				}

				bool retValue;
				using (var wesSetup = new KmOpenApiWesSetup(queue.DeviceSessionHandler))
				{
					try
					{
						// The last argument is true only for WATCHDOC-JOBMGNT.
						retValue = wesSetup.DeleteRegistrationAsync(appName, killAuthentications, app_type == "WATCHDOC-JOBMGNT", CancellationToken.None).AwaitResult();
					}
					catch (Exception ex)
					{
						// A failed delete records its message under statusKey/registration-error
						// and rethrows, so the status reset below is skipped.
						queue.ConfigNode.SetString(statusKey + "/registration-error", ex.Message);
						throw;
					}
					finally
					{
						// CloseAsync on the device is called on every path, before the using
						// disposes the setup.
						wesSetup.Device.CloseAsync(CancellationToken.None);
					}
				}

				//clear statusKey
				var configNode = queue.ConfigNode;
				configNode.SetBoolean(statusKey + "/registration-done", false);
				configNode.SetString(statusKey + "/registration-last-action", "REMOVED");
				configNode.SetDate(statusKey + "/registration-date", DateTime.Now);
				configNode.SetString(statusKey + "/registration-instance", null);
				configNode.SetString(statusKey + "/registration-error", null);
				Config.Save();
				
				return retValue;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDSP.KmOpenAPIDeleteRegistration," + queue_id + "," + app_type, ex);
			}
		}

		/// <summary>
		/// Queries the device for its OpenAPI version and device info, parses the supported scan
		/// values with KmScanSettings.ParseDeviceSupportedValues, and stores them in the scan
		/// handler's cache, the same cache that scan registration clears. The admin check runs
		/// before the try. Failures in the try are written to the console and rethrown unwrapped
		/// rather than passed through ReportError.
		/// </summary>
		public void KmOpenAPIFillScanSupportedValue(string session_id, string queueId)
		{
			var token=this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			if (Sioux.IsInfo)
			{
				Sioux.Info($"CrystalDSP.KmOpenAPIFillScanSupportedValue({queueId}) by {token}");
			}
			try
			{
				var queue = this.Context.GetQueue(queueId, false);
				if (queue == null)
				{
					throw new ArgumentException("Printer queue '" + queueId + "' does not exist", nameof(queueId));
				}

				// The queue's handler is cast with as to KmOpenApiSessionHandler; its
				// WesScanHandler receives the parsed values, and its WesInstance supplies the
				// profile for the new KmOpenApiDevice.
				var sessionHandler = queue.DeviceSessionHandler as KmOpenApiSessionHandler;
				var wesScanHandler = sessionHandler.WesScanHandler;

				var instance = sessionHandler.WesInstance as KMWesInstance;
				var device = new KmOpenApiDevice(queue, instance);

				// Item2 of the version lookup's tuple is the argument GetDeviceInfoAsync takes, so
				// the device-info request depends on this first call.
				var firstVersion = device.GetOpenAPIVersionAsync(CancellationToken.None).AwaitResult();
				var deviceInfo = device.GetDeviceInfoAsync(firstVersion.Item2, CancellationToken.None).AwaitResult();

				var supportedValues = KmScanSettings.ParseDeviceSupportedValues(deviceInfo);

				wesScanHandler.SetSupportedValuesCache(supportedValues);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				throw;
			}
		}

		/// <summary>
		/// Settings for log management 
		/// </summary>
		public void KmOpenAPIProcessLogFile(string session_id, string queue_id)
		{
			// Asks the device to create its log file through ExtCreateLogFile, with
			// KmFunctionVersion.Empty and the queue's KmOpenApiSessionHandler. The device is
			// disposed by using afterwards, and any failure is rethrown through ReportError.
			try
			{
				var token=this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				if (Sioux.IsInfo)
				{
					Sioux.Info($"CrystalDSP.KmOpenAPIProcessLogFile({queue_id}) by {token}");
				}
				var queue = this.Context.GetQueue(queue_id, false);
				if (queue == null)
				{
					throw new ArgumentException("Printer queue '" + queue_id + "' does not exist", nameof(queue_id));
				}

				var sessionHandler = queue.DeviceSessionHandler as KmOpenApiSessionHandler;

				var instance = sessionHandler.WesInstance as KMWesInstance;
				using (var device = new KmOpenApiDevice(queue, instance))
				{
					device.ExtCreateLogFile(KmFunctionVersion.Empty, sessionHandler, CancellationToken.None).AwaitCompletion();
				}
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDSP.KmOpenAPIProcessLogFile," + queue_id, ex);
			}
		}
		
		#endregion -- KonicaMinolta OpenAPi methods --

		#region -- Samsung methods --
		
		/// <summary>
		/// Async template for SamsungDevice operations: admin check, queue lookup, and a WES
		/// profile that must be a WesJavaInstance. A new SamsungDevice is built from the queue and
		/// profile, action is awaited, and the elapsed time is logged on both success and failure.
		/// Exceptions from the device or action are logged and rethrown unchanged; those from the
		/// checks are neither timed nor logged here.
		/// </summary>
		private async Task<TResult> WesSamsungExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<SamsungDevice, Task<TResult>> action)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("WesSamsungExecuteOperation(" + queue_id + ", " + label + ")...");
			}
			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Invalid queue id '" + queue_id + "' for WES operation '" + label + "'");
				}
				throw new InvalidOperationException($"Queue '{queue_id}' does not exist on this server");
			}

			var instance = this.GetQueueWesInstance(queue);
			if (!(instance is WesJavaInstance javaInstance))
			{
				if(Sioux.IsError)
					Sioux.Error($"Unsupported Samsung WES instance type on {queue}");
				throw new InvalidOperationException("Unsupported Samsung WES instance type for queue '" + queue_id + "'");
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Executing WES operation '{label}' with profile '{instance.Name}' on Samsung device {queue}");
			}

			// The stopwatch starts only after all checks pass, so the logged time covers device
			// construction and action alone. The N3 format prints seconds with three decimals, for
			// example 2.5 seconds as 2.500 (separators depend on culture).
			var sw = Stopwatch.StartNew();
			try
			{
				var device = new SamsungDevice(queue, javaInstance);

				var result = await action.Invoke(device);

				sw.Stop();
				if (Sioux.IsInfo)
				{
					Sioux.Info($@"Completed WES operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec with profile '{instance.Name}' on Samsung device {queue}");
				}
				return result;
			}
			catch (Exception e)
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute WES operation {label} after {sw.Elapsed.TotalSeconds:N3} sec with profile '{instance.Name}' on Samsung device {queue}", e);
				}
				throw;
			}
		}

		/// <summary>
		/// Each public SamsungDevice wrapper below passes one device call as action. ct reaches
		/// only that call, and the label appears in the log lines.
		/// </summary>
		public bool WesSamsungUpdateConfig(string session_id, string queue_id, CancellationToken ct)
		{
			return WesSamsungExecuteOperation(session_id, queue_id, "UpdateConfig", device =>
			{
				return device.UpdateConfigAsync(ct);
			}).AwaitResult();
		}
		
		public bool WesSamsungChangePassword(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesSamsungExecuteOperation(session_id, queue_id, "ChangePassword", device =>
			{
				return device.ChangePasswordAsync(ct);
			}).AwaitResult();
		}
		public bool WesSamsungPushApp(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesSamsungExecuteOperation(session_id, queue_id, "PushApplication", device =>
			{
				return device.InstallApplicationAsync(ct);
			}).AwaitResult();
		}
		/// <summary>
		/// The status returned by the device is written into the queue's ConfigNode through
		/// FillConfigNodeWithAppStatus. The method returns nothing, so the lambda's true only
		/// satisfies the helper's result type.
		/// </summary>
		public void WesSamsungCheckStatus(string session_id, string queue_id, CancellationToken ct)
		{
			this.WesSamsungExecuteOperation(session_id, queue_id, "CheckStatus", async device =>
			{
				var status = await device.CheckStatusAsync(ct);
				device.FillConfigNodeWithAppStatus(device.Queue.ConfigNode, status);
				return true;
			}).AwaitCompletion();
		}

		public bool WesSamsungUninstallApp(string session_id, string queue_id, CancellationToken ct)
		{
			return WesSamsungExecuteOperation(session_id, queue_id, "UninstallApplication", device =>
			{
				return device.UninstallApplicationAsync(ct);
			}).AwaitResult();
		}
		
		/// <summary>
		/// The resource name is passed to DeleteResourceAsync and also appended to the log label.
		/// </summary>
		public bool WesSamsungDeleteResource(string session_id, string queue_id, string ressource, CancellationToken ct)
		{
			return WesSamsungExecuteOperation(session_id, queue_id, "DeleteRessource : " + ressource, device =>
			{
				return device.DeleteResourceAsync(ressource, ct);
			}).AwaitResult();
		}

		/// <summary>
		/// Returns whatever bytes DownloadLogsAsync produces.
		/// </summary>
		public byte[] WesSamsungDownloadLogs(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesSamsungExecuteOperation(session_id, queue_id, "DownloadLogs", device =>
			{
				return device.DownloadLogsAsync(ct);
			}).AwaitResult();
		}

		public bool WesSamsungForceRefresh(string session_id, string queue_id, CancellationToken ct)
		{
			return WesSamsungExecuteOperation(session_id, queue_id, "ForceRefresh", device =>
			{
				return device.ForceRefreshAsync(ct);
			}).AwaitResult();
		}
		#endregion -- Samsung methods --

		#region -- Lexmark methods --
		
		/// <summary>
		/// Same shape as WesSamsungExecuteOperation, with one extra check inside the timed block:
		/// the profile's device/app-type setting must be WEB, LIST or TOUCHSCREEN.
		/// </summary>
		private async Task<TResult> WesLexmarkExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<LexmarkDevice, Task<TResult>> action)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("WesLexmarkExecuteOperation(" + queue_id + ", " + label + ")...");
			}
			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Invalid queue id '" + queue_id + "' for WES operation '" + label + "'");
				}
				throw new InvalidOperationException($"Queue '{queue_id}' does not exist on this server");
			}

			var instance = this.GetQueueWesInstance(queue);
			if (!(instance is WesJavaInstance javaInstance))
			{
				if(Sioux.IsError)
					Sioux.Error($"Unsupported Lexmark WES instance type for {queue})");
				throw new InvalidOperationException("Unsupported Lexmark WES instance type for queue '" + queue_id + "'");
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Executing WES operation '{label}' with profile '{instance.Name}' on Lexmark device {queue}");
			}

			var sw = Stopwatch.StartNew();
			try
			{
				// The setting defaults to WEB when unset and is compared upper-cased, so values
				// such as touchscreen or Web pass; all three accepted values build the same
				// LexmarkDevice. Any other value throws NotSupportedException inside the try, so
				// the catch below logs it with its elapsed time.
				var appType = instance.ConfigNode.GetString("device/app-type", "WEB");
				LexmarkDevice device;
				switch (appType.ToUpperInvariant())
				{
					case "WEB":
					case "LIST":
					case "TOUCHSCREEN":
						{
							device = new LexmarkDevice(queue, javaInstance);
							break;
						}
					default:
						{
							if (Sioux.IsError)
							{
								Sioux.Error($"Unsupported Lexmark WES application type '{appType}' for {queue}");
							}
							throw new NotSupportedException("Unsupported Lexmark WES application type '" + appType + "' for queue '" + queue_id + "'");
						}
				}

				var result = await action.Invoke(device);

				sw.Stop();
				if (Sioux.IsInfo)
				{
					Sioux.Info($@"Completed WES operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec  with profile '{instance.Name}' on Lexmark device '{queue}'");
				}
				return result;
			}
			catch (Exception e)
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute WES operation {label} after {sw.Elapsed.TotalSeconds:N3} sec with profile '{instance.Name}' on Lexmark device '{queue}'", e);
				}
				throw;
			}
		}

		public bool WesLexmarkUpdateConfig(string session_id, string queue_id, CancellationToken ct)
		{
			return WesLexmarkExecuteOperation(session_id, queue_id, "UpdateConfig", device =>
			{
				return device.UpdateConfigAsync(ct);
			}).AwaitResult();
		}

		public bool WesLexmarkPushApp(string session_id, string queue_id, CancellationToken ct)
		{
			return WesLexmarkExecuteOperation(session_id, queue_id, "PushApp", device =>
			{
				return device.InstallApplicationAsync(ct);
			}).AwaitResult();
		}

		public bool WesLexmarkForceRefresh(string session_id, string queue_id, CancellationToken ct)
		{
			return WesLexmarkExecuteOperation(session_id, queue_id, "ForceRefresh", device =>
			{
				return device.ForceRefreshAsync(ct);
			}).AwaitResult();
		}

		/// <summary>
		/// Status is written into the queue's ConfigNode only when the device reports AppType
		/// TOUCHSCREEN; for other types it is fetched and not stored.
		/// </summary>
		public void WesLexmarkCheckStatus(string session_id, string queue_id, CancellationToken ct)
		{
			this.WesLexmarkExecuteOperation(session_id, queue_id, "CheckStatus", async device =>
			{
				var status = await device.CheckStatusAsync(ct);
				if (device.AppType == LexmarkAppType.TOUCHSCREEN)
				{
					device.FillConfigNodeWithAppStatus(device.Queue.ConfigNode, status);
				}
				return true;
			}).AwaitResult();
		}

		public bool WesLexmarkDeleteResource(string session_id, string queue_id, string resource, CancellationToken ct)
		{
			return WesLexmarkExecuteOperation(session_id, queue_id, "DeleteResource : " + resource, device =>
			{
				return device.DeleteResourceAsync(resource, ct);
			}).AwaitResult();
		}

		public byte[] WesLexmarkDownloadLogs(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesLexmarkExecuteOperation(session_id, queue_id, "DownloadLogs", device =>
			{
				return device.DownloadLogsAsync(ct);
			}).AwaitResult();
		}
		
		public bool WesLexmarkUninstallApp(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesLexmarkExecuteOperation(session_id, queue_id, "UninstallApp", device =>
			{
				return device.UninstallApplicationAsync(ct);
			}).AwaitResult();
		}

		public bool WesLexmarkChangePassword(string session_id, string queue_id, CancellationToken ct)
		{
			return WesLexmarkExecuteOperation(session_id, queue_id, "ChangePassword", device =>
			{
				return device.ChangePasswordAsync(ct);
			}).AwaitResult();
		}
		#endregion -- Lexmark methods --

		/// <summary>
		/// Instead of calling GetQueueWesInstance, this template requires the queue's
		/// DeviceSessionHandler to be a RicohSopSessionHandler, so a queue with no handler fails
		/// the same way as one with a different handler. The device is built from that handler, and
		/// ct is handed to action as its second parameter rather than captured by the wrappers.
		/// </summary>
		private async Task<TResult> WesRicohSopExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<RicohSopDevice, CancellationToken, Task<TResult>> action, CancellationToken ct)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("WesRicohSopExecuteOperation(" + queue_id + ", " + label + ")...");
			}

			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				throw new ArgumentException("Queue '" + queue_id + "' does not exist on this server", nameof(queue_id));
			}

			if (!(queue.DeviceSessionHandler is RicohSopSessionHandler sessionHandler))
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Wrong Ricoh instance type on queue '" + queue_id + "'");
				}
				throw new InvalidOperationException($"Wrong instance type for queue '{queue_id}'");
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Executing operation '{label}' with profile '{sessionHandler.WesInstance.Name}' on Ricoh device {queue}");
			}

			var sw = Stopwatch.StartNew();
			try
			{
				var device = new RicohSopDevice(sessionHandler, null);
				var result = await action.Invoke(device, ct);

				sw.Stop();
				if (Sioux.IsInfo)
				{
					Sioux.Info($@"Completed operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec with profile '{sessionHandler.WesInstance.Name}' on Ricoh device {queue}");
				}
				return result;
			}
			catch (Exception e)
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute operation {label} after {sw.Elapsed.TotalSeconds:N3} sec with profile '{sessionHandler.WesInstance.Name}'on Ricoh device {queue}", e);
				}
				throw;
			}
		}

		/// <summary>
		/// Each SOP wrapper uses the token c received from the helper, which is the ct given to the
		/// wrapper.
		/// </summary>
		public bool WesRicohSopUpdateConfig(string session_id, string queue_id, CancellationToken ct)
		{
			return WesRicohSopExecuteOperation(session_id, queue_id, "UpdateConfig", (dev, c) =>
			{
				return dev.UpdateConfigAsync(c);
			}, ct).AwaitResult();
		}

		/// <summary>
		/// After CheckStatusAsync, the status is written to the queue's ConfigNode and true is
		/// returned.
		/// </summary>
		public bool WesRicohSopCheckStatus(string session_id, string queue_id, CancellationToken ct)
		{
			return WesRicohSopExecuteOperation(session_id, queue_id, "CheckStatus", async (dev, c) =>
			{
				var status = await dev.CheckStatusAsync(c);
				dev.FillConfigNodeWithAppStatus(dev.Queue.ConfigNode, status);
				return true;
			}, ct).AwaitResult();
		}

		public bool WesRicohSopDeleteResource(string session_id, string queue_id, string resource, CancellationToken ct)
		{
			return WesRicohSopExecuteOperation(session_id, queue_id, "DeleteResource", (dev, c) =>
			{
				return dev.DeleteResourceAsync(resource, c);
			}, ct).AwaitResult();
		}

		public byte[] WesRicohSopDownloadLogs(string session_id, string queue_id, CancellationToken ct)
		{
			return WesRicohSopExecuteOperation(session_id, queue_id, "DlLogs", (dev, c) =>
			{
				return dev.DownloadLogsAsync(c);
			}, ct).AwaitResult();
		}

		public bool WesRicohSopForceRefresh(string session_id, string queue_id, CancellationToken ct)
		{
			return WesRicohSopExecuteOperation(session_id, queue_id, "ForceRefresh", (dev, c) =>
			{
				return dev.ForceRefreshAsync(c);
			}, ct).AwaitResult();
		}
		
		/// <summary>
		/// Runs ProcessAccounting through the same template and returns its result.
		/// </summary>
		public bool WesRicohSopRetrieveAccounting(string session_id, string queue_id, CancellationToken ct)
		{
			return WesRicohSopExecuteOperation(session_id, queue_id, "RetrieveAccounting", (dev, c) =>
			{
				return dev.ProcessAccounting(c);
			}, ct).AwaitResult();
		}


		/// <summary>
		/// Applies the same checks as WesSamsungExecuteOperation, building a CanonDevice. The
		/// lambdas below capture ct themselves.
		/// </summary>
		private async Task<TResult> WesCanonExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<CanonDevice, Task<TResult>> action)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("WesCanonExecuteOperation(" + queue_id + ", " + label + ")...");
			}

			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				throw new ArgumentException("Queue '" + queue_id + "' does not exist on this server", nameof(queue_id));
			}

			var instance = this.GetQueueWesInstance(queue);
			if (!(instance is WesJavaInstance javaInstance))
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Wrong Canon instance type on queue '" + queue_id + "'");
				}
				throw new InvalidOperationException($"Wrong instance type for queue '{queue_id}'");
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Executing operation '{label}' with profile '{instance.Name}' on Canon device {queue}");
			}

			var sw = Stopwatch.StartNew();
			try
			{
				var device = new CanonDevice(queue, javaInstance);
				var result = await action(device);

				sw.Stop();
				if(Sioux.IsInfo)
					Sioux.Info($@"Completed operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec with profile '{instance.Name}' on Canon device {queue})");
				return result;
			}
			catch (Exception e)
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec with profile '{instance.Name}' on Canon device {queue})", e);
				}
				throw;
			}
		}

		public bool WesCanonForceRefresh(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesCanonExecuteOperation(session_id, queue_id, "ForceRefresh", async dev =>
			{
				return await dev.ForceRefreshAsync(ct);
			}).AwaitResult();
		}

		public bool WesCanonUpdateConfig(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesCanonExecuteOperation(session_id, queue_id, "UpdateConfig", async dev =>
			{
				return await dev.UpdateConfigAsync(ct);
			}).AwaitResult();
		}

		public bool WesCanonCheckStatus(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesCanonExecuteOperation(session_id, queue_id, "CheckStatus", async dev =>
			{
				var status = await dev.CheckStatusAsync(ct);
				dev.FillConfigNodeWithAppStatus(dev.Queue.ConfigNode, status);
				return true;
			}).AwaitResult();
		}

		public bool WesCanonDeleteResource(string session_id, string queue_id, string ressource, CancellationToken ct)
		{
			return this.WesCanonExecuteOperation(session_id, queue_id, "DeleteRessource : " + ressource, device =>
			{
				return device.DeleteResourceAsync(ressource, ct);
			}).AwaitResult();
		}

		public byte[] WesCanonDlLogs(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesCanonExecuteOperation(session_id, queue_id, "DownloadLogs", device =>
			{
				return device.DownloadLogsAsync(ct);
			}).AwaitResult();
		}

		/// <summary>
		/// Reads the device UUID and stores it as netpod/box-id, marking the association done. The
		/// id check, admin check and queue lookup run before the try, so their failures leave no
		/// trace in the queue's configuration. Failures inside the try set app-error, clear
		/// association-done and store the message in app-report before going through ReportError.
		/// </summary>
		public void DSPSharpOsaAssociateDeviceId(string session_id, string queue_id)
		{
			Contract.NotNullOrEmpty(queue_id, "queue_id");

			var token=this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			if (Sioux.IsInfo)
			{
				Sioux.Info($"CrystalDSP.DSPSharpOsaAssociateDeviceId({queue_id}) by {token}");
			}
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				throw new ArgumentException("Queue '" + queue_id + "' does not exist on this server", nameof(queue_id));
			}

			var configNode = queue.ConfigNode;
			try
			{
				// The action type and date are written before the device is contacted, so they are
				// updated on failure as well.
				configNode.SetString("netpod/wes/app-action-type", "association");
				configNode.SetDate("netpod/wes/app-date", DateTime.Now);
				
				var instance=queue.GetWesProfile() as OsaWesInstance;
				// SSL comes from the profile unless the queue sets the use-ssl override attribute
				// or has no OsaWesInstance. The profile setting defaults to false, the queue's own
				// setting to true, and the initial true is overwritten on both branches.
				bool useSsl = true;
				if (instance!=null && !configNode.GetBoolean("netpod/wes/overrides/@use-ssl", false))
				{
					useSsl=instance.ConfigNode.GetBoolean("device/ssl/use-ssl", false);
				}
				else
				{
					useSsl=configNode.GetBoolean("netpod/wes/use-ssl", true);
				}
				
				// The port follows the same override rule, with a default that depends on the SSL
				// choice. For example, a profile without overrides and no ssl setting gives useSsl
				// false and device/mfpport or 80; a queue without an OsaWesInstance and no
				// settings gives true and 443.
				int port;
				if (instance!=null && !configNode.GetBoolean("netpod/wes/overrides/@soap-port", false))
				{
					port=instance.ConfigNode.GetInt("device/mfpport", useSsl ? 443 : 80);
				}
				else
				{
					port=configNode.GetInt("netpod/wes/soap-port", useSsl ? 443 : 80);
				}

				// The session handler is passed when the queue has a SharpOsaSessionHandler; for
				// any other handler the as cast passes null.
				var device = new SharpOsaDevice(queue.Context, queue.IpAddress, port, useSsl, null, queue.DeviceSessionHandler as SharpOsaSessionHandler);
				string value = device.GetUuidFromDeviceAsync(CancellationToken.None).AwaitResult();
				configNode.SetString("netpod/box-id", value);
				configNode.SetBoolean("netpod/wes/app-error", false);
				configNode.SetBoolean("netpod/wes/association-done", true);
				configNode.SetString("netpod/wes/app-report", null);

				Config.SaveLater();
			}
			catch (Exception ex2)
			{
				configNode.SetBoolean("netpod/wes/app-error", true);
				configNode.SetBoolean("netpod/wes/association-done", false);
				configNode.SetString("netpod/wes/app-report", ex2.Message);
				throw CrystalAWD.ReportError("CrystalDSP.DSPSharpOsaAssociateDeviceId,"+queue_id, ex2);
			}
		}

		/// <summary>
		/// Sets the stored device id to an empty string, marks the association undone and records a
		/// dissociation action with the current time, then saves. The device itself is not
		/// contacted. The method returns true after the try, so it never returns false; failures
		/// are thrown through ReportError.
		/// </summary>
		public bool DSPSharpOsaDisassociateDeviceId(string session_id, string queue_id)
		{
			try
			{
				Contract.NotNullOrEmpty(queue_id, "queue_id");
				
				var token=this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
				if (Sioux.IsInfo)
				{
					Sioux.Info($"CrystalDSP.DSPSharpOsaDisassociateDeviceId({queue_id}) by {token}");
				}
				var queue = this.Context.GetQueue(queue_id, false);
				if (queue == null)
				{
					throw new ArgumentException("Printer queue '" + queue_id + "' does not exist", nameof(queue_id));
				}

				var configNode = queue.ConfigNode;
				configNode.SetString("netpod/box-id", string.Empty);
				configNode.SetBoolean("netpod/wes/association-done", false);
				configNode.SetString("netpod/wes/app-action-type", "dissociation");
				configNode.SetDate("netpod/wes/app-date", DateTime.Now);

				Config.Save();
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDSP.DSPSharpOsaDisassociateDeviceId," + queue_id, ex);
			}
			return true;
		}

		/// <summary>
		/// After the admin check and queue lookup, this template accepts any WES profile that
		/// GetQueueWesInstance returns, without a type test. It builds a SharpWesInstaller from the
		/// queue and profile and passes it to action.
		/// </summary>
		private async Task<TResult> WesSharpExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<SharpWesInstaller, Task<TResult>> action)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("WesSharpExecuteOperation(" + queue_id + ", " + label + ")...");
			}
			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				throw new ArgumentException("Printer queue '" + queue_id + "' does not exist", nameof(queue_id));
			}
			var instance = this.GetQueueWesInstance(queue);
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Executing operation '{label}' with profile '{instance.Name}' on Sharp device {queue}");
			}

			var sw = Stopwatch.StartNew();
			try
			{
				var configurator = new SharpWesInstaller(queue, instance);
				var result = await action.Invoke(configurator);

				sw.Stop();
				if (Sioux.IsInfo)
				{
					Sioux.Info($@"Completed operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec with profile '{instance.Name}' on Sharp device {queue}");
				}
				return result;
			}
			catch (Exception e)
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute operation '{label}' after {sw.Elapsed.TotalSeconds:N3} sec with profile '{instance.Name}' on Sharp device {queue}", e);
				}
				throw;
			}
		}

		public bool WesSharpPushApp(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesSharpExecuteOperation(session_id, queue_id, "InstallApplication", device_ =>
			{
				return device_.InstallApplicationAsync(ct);
			}).AwaitResult();
		}
		
		public bool WesSharpUninstallApp(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesSharpExecuteOperation(session_id, queue_id, "UninstallApplication", device_ =>
			{
				return device_.UninstallApplicationAsync(ct);
			}).AwaitResult();
		}
		
		/// <summary>
		/// The HP OXPd wrappers pass the helper's session handler and configurator to a single
		/// HPDeviceConfigurator call. This check-status variant returns true once the call
		/// completes.
		/// </summary>
		public bool HPOXPdCheckStatus(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesHPOXPdExecuteOperation(session_id, queue_id, "check status", async (HPSessionHandler session, HPDeviceConfigurator configuration, CancellationToken cancel) =>
			{
				await configuration.CheckStatusAsync(session, cancel);
				return true;
			}, ct).AwaitResult();
		}

		public bool HPOXPdRegisterWES(string session_id, string queue_id, CancellationToken cancellation)
		{
			return this.WesHPOXPdExecuteOperation(session_id, queue_id, "Install Application", (session, configuration, ct) =>
			{
				return configuration.InstallAsync(session, ct);
			}, cancellation).AwaitResult();
		}

		public bool HPOXPdUnregisterWES(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesHPOXPdExecuteOperation(session_id, queue_id, "Uninstall application", (session, configuration, cancellation) =>
			{
				return configuration.UninstallAsync(session, cancellation);
			}, ct).AwaitResult();
		}

		/// <summary>
		/// certSubject is optional and passed unchanged to ClearServerCertificateAsync; it must
		/// come after ct because C# requires optional parameters to be last.
		/// </summary>
		public bool HPOXPdClearServerCertificates(string session_id, string queue_id, CancellationToken ct, string certSubject = null)
		{
			return this.WesHPOXPdExecuteOperation(session_id, queue_id, "Clear certificates", (session, configuration, cancellation) =>
			{
				return configuration.ClearServerCertificateAsync(session, cancellation, certSubject);
			}, ct).AwaitResult();
		}

		/// <summary>
		/// Works from the queue's DeviceSessionHandler rather than from GetQueueWesInstance; the
		/// configurator and the action both receive that handler.
		/// </summary>
		private async Task<TResult> WesHPOXPdExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<HPSessionHandler, HPDeviceConfigurator, CancellationToken, Task<TResult>> action, CancellationToken ct)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("WesHPOXPdExecuteOperation(" + queue_id + ", " + label + ")...");
			}
			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				throw new ArgumentException("Printer queue '" + queue_id + "' does not exist", nameof(queue_id));
			}
			// The direct cast throws InvalidCastException for a handler of another type, while a
			// missing handler passes as null and is rejected just below.
			var session = (HPSessionHandler)queue.DeviceSessionHandler;
			if (session == null)
			{
				throw new ArgumentException($"Cannot instanciate sessionHandler for queue '{queue_id}'", nameof(queue_id));
			}

			var device = new HPDeviceConfigurator(session);

			if (Sioux.IsInfo)
			{
				// WesInstance is read with ?. in each log line here, so a handler without a
				// profile logs an empty name.
				Sioux.Info($"Executing operation '{label}' with profile '{session.WesInstance?.Name}' on HP OXPd device {queue}");
			}

			var sw = Stopwatch.StartNew();
			try
			{
				var result = await action.Invoke(session, device, ct);
				sw.Stop();
				if (Sioux.IsInfo)
				{
					Sioux.Info($@"Completed operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec with profile '{session.WesInstance?.Name}' on HP OXPd  device {queue}");
				}
				return result;
			}
			catch (Exception e)
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute operation '{label}' after {sw.Elapsed.TotalSeconds:N3} sec with profile '{session.WesInstance?.Name}' on HP OXPd device {queue}", e);
				}
				throw;
			}
		}

		/// <summary>
		/// Unlike the other public methods, this one is async and returns its task. It checks admin
		/// rights, obtains the session handler through BrotherHelper.TryGetSessionHandler, then
		/// runs PrepareInstallHelp. Every failure is rethrown through ReportError.
		/// </summary>
		public async Task<bool> BrotherBsiRegisterWES(string sessionId, string queueId, CancellationToken ct)
		{
			try
			{
				this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);

				var (session, error) = await BrotherHelper.TryGetSessionHandler(this.Context, queueId, ct);
				// Either a null handler or a non-null error aborts, and the error text is passed
				// as the message of the thrown exception.
				if (session == null || error != null)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Queue[" + queueId + "] could not retrieve sessionHandler due to " + error);
					}
					throw new InvalidOperationException(error);
				}

				await BrotherHelper.PrepareInstallHelp(session, ct);
				return true;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("CrystalDSP.BrotherBsiRegisterWES,"+queueId, ex);
			}
		}

		/// <summary>
		/// OkisXP2CheckStatus returns the bool from CheckStatusAsync directly, whereas
		/// HPOXPdCheckStatus, OkiOPCheckStatus and ToshibaOPCheckStatus return true after awaiting.
		/// </summary>
		public bool OkisXP2CheckStatus(string session_id, string queue_id, CancellationToken ct)
		{
			return WesOkisXP2ExecuteOperation(session_id, queue_id, "check status", (session, configuration, cancel) =>
			{
				return configuration.CheckStatusAsync(session, cancel);
			}, ct).AwaitResult();
		}

		public bool OkisXP2RegisterWES(string session_id, string queue_id, CancellationToken ct)
		{
			return WesOkisXP2ExecuteOperation(session_id, queue_id, "Install Application", (session, configuration, cancel) =>
			{
				return configuration.InstallApplicationAsync(session, cancel);
			}, ct).AwaitResult();
		}

		public bool OkisXP2UnregisterWES(string session_id, string queue_id, CancellationToken ct)
		{
			return WesOkisXP2ExecuteOperation(session_id, queue_id, "Uninstall application", (session, configuration, cancel) =>
			{
				return configuration.UninstallApplicationAsync(session, cancel);
			}, ct).AwaitResult();
		}

		/// <summary>
		/// Logs the operation at info level before the admin check, then gets the handler from
		/// OkisXP2Helper.GetSessionHandler and builds an OkiSXP2Configurator over its
		/// SoapProcessor. The handler and the configurator are both passed to action.
		/// </summary>
		private async Task<TResult> WesOkisXP2ExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<OkisXP2SessionHandler, OkiSXP2Configurator, CancellationToken, Task<TResult>> action, CancellationToken ct)
		{
			if(Sioux.IsInfo)
				Sioux.Info("Executing operation " + label + " on queue " + queue_id + "...");
			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				throw new ArgumentException("Printer queue '" + queue_id + "' does not exist" ,nameof(queue_id));
			}
			var session = OkisXP2Helper.GetSessionHandler(queue);

			var device = new OkiSXP2Configurator(session.SoapProcessor);

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Executing operation '{label}' with profile '{session.WesInstance.Name}' on Oki XP2 device {queue}");
			}

			var sw = Stopwatch.StartNew();
			try
			{
				var result = await action(session, device, ct);
				sw.Stop();
				if (Sioux.IsInfo)
				{
					Sioux.Info($@"Completed operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec with profile '{session.WesInstance.Name}' on Oki XP2 device {queue}");
				}
				return result;
			}
			catch (Exception e)
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute operation '{label}' after {sw.Elapsed.TotalSeconds:N3} sec with profile '{session.WesInstance.Name}' on Oki XP2 device {queue}", e);
				}
				throw;
			}
		}

		public bool OkiOPCheckStatus(string session_id, string queue_id, CancellationToken ct)
		{
			return WesOkiOPExecuteOperation(session_id, queue_id, "check status", async (session, configuration, cancellation) =>
			{
				await configuration.CheckStatusAsync(session, cancellation);
				return true;
			}, ct).AwaitResult();
		}

		/// <summary>
		/// Install and uninstall return the WesActionReport from the installer instead of a bool.
		/// </summary>
		public WesActionReport OkiOPRegisterWES(string session_id, string queue_id, CancellationToken ct)
		{
			return WesOkiOPExecuteOperation(session_id, queue_id, "Install Application", (session, configuration, cancellation) =>
			{
				return configuration.InstallApplicationAsync(session, cancellation);
			}, ct).AwaitResult();
		}

		public WesActionReport OkiOPUnregisterWES(string session_id, string queue_id, CancellationToken ct)
		{
			return WesOkiOPExecuteOperation(session_id, queue_id, "Uninstall application", (session, configuration, cancellation) =>
			{
				return configuration.UninstallApplicationAsync(session, cancellation);
			}, ct).AwaitResult();
		}

		/// <summary>
		/// The handler comes from OpenPlatformHelper.TryGetSessionHandler, and only a null handler
		/// aborts, with the returned error as the message. Before action runs, the handler creates
		/// its local admin token and, if missing, its device. The installer is built from the
		/// handler's Context.
		/// </summary>
		private async Task<TResult> WesOkiOPExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<OpenPlatformSessionHandler, OpenPlatformInstaller, CancellationToken, Task<TResult>> action, CancellationToken ct)
		{
			if(Sioux.IsInfo)
				Sioux.Info("Executing operation " + label + " on queue " + queue_id + "...");
			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				throw new ArgumentException($"Queue '{queue_id}' does not exist on this server", nameof(queue_id));
			}

			var (session, error) = await OpenPlatformHelper.TryGetSessionHandler(this.Context, queue_id, ct);
			if (session == null)
			{
				if(Sioux.IsWarning)
					Sioux.Warning($"Cannot create DeviceSessionHandler for queue {queue_id}: {error}");
				throw new InvalidOperationException(error);
			}

			//force creation of App (if not exists)
			session.CreateLocalAdminToken();
			// The explicit cast throws InvalidCastException if the helper returned a handler of
			// another type.
			var sessionOkiOp = (OpenPlatformSessionHandler)session;
			sessionOkiOp.CreateDeviceIfMissing();

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Executing operation '{label}' with profile '{session.WesInstance.Name}' on Oki OP device {queue}");
			}
			
			var sw = Stopwatch.StartNew();
			try
			{
				var device = new OpenPlatformInstaller(session.Context);

				var result = await action(sessionOkiOp, device, ct);
				sw.Stop();
				if (Sioux.IsInfo)
				{
					Sioux.Info($@"Completed operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec with profile '{session.WesInstance.Name}' on Oki OP device {queue}");
				}
				return result;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute operation '{label}' after {sw.Elapsed.TotalSeconds:N3} sec with profile '{session.WesInstance.Name}' on Oki OP device {queue}", e);
				}
				throw;
			}
		}

		public bool ToshibaOPCheckStatus(string session_id, string queue_id, CancellationToken ct)
		{
			return WesToshibaOPExecuteOperation(session_id, queue_id, "check status", async (session, configuration, cancellation) =>
			{
				await configuration.CheckStatusAsync(session, cancellation);
				return true;
			}, ct).AwaitResult();
		}

		public WesActionReport ToshibaOPRegisterWES(string session_id, string queue_id, CancellationToken ct)
		{
			return WesToshibaOPExecuteOperation(session_id, queue_id, "Install Application", (session, configuration, cancellation) =>
			{
				return configuration.InstallApplicationAsync(session, cancellation);
			}, ct).AwaitResult();
		}

		public WesActionReport ToshibaOPUnregisterWES(string session_id, string queue_id, CancellationToken ct)
		{
			return WesToshibaOPExecuteOperation(session_id, queue_id, "Uninstall application", (session, configuration, cancellation) =>
			{
				return configuration.UninstallApplicationAsync(session, cancellation);
			}, ct).AwaitResult();
		}

		/// <summary>
		/// Follows the same sequence as WesOkiOPExecuteOperation, differing only in a debug-level
		/// entry log and in the wording of its messages.
		/// </summary>
		private async Task<TResult> WesToshibaOPExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<OpenPlatformSessionHandler, OpenPlatformInstaller, CancellationToken, Task<TResult>> action, CancellationToken ct)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("WesToshibaOPExecuteOperation(" + queue_id + ", " + label + ")...");
			}
			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				throw new ArgumentException("Printer queue '" + queue_id + "' does not exist", nameof(queue_id));
			}

			var (session, error) = await OpenPlatformHelper.TryGetSessionHandler(this.Context, queue_id, ct);
			if (session == null)
			{
				if(Sioux.IsWarning)
					Sioux.Warning($"Cannot create DeviceSessionHandler for queue {queue_id}: {error}");
				throw new InvalidOperationException(error);
			}

			//force creation of App (if not exists)
			session.CreateLocalAdminToken();
			var sessionOkiOp = (OpenPlatformSessionHandler)session;
			sessionOkiOp.CreateDeviceIfMissing();
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Executing operation '{label}' with profile '{session.WesInstance.Name}' on Toshiba OP device {queue}");
			}

			var sw = Stopwatch.StartNew();
			try
			{
				var device = new OpenPlatformInstaller(session.Context);

				var result = await action(sessionOkiOp, device, ct);
				sw.Stop();
				if (Sioux.IsInfo)
				{
					Sioux.Info($@"Completed operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec with profile '{session.WesInstance.Name}' on Toshiba OP device {queue}");
				}
				return result;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute operation '{label}' after {sw.Elapsed.TotalSeconds:N3} sec with profile '{session.WesInstance.Name}' on Toshiba OP device {queue}", e);
				}
				throw;
			}
		}

		/// <summary>
		/// Uses the WesJavaInstance check and builds a KyoceraDevice. Unlike the other templates,
		/// it handles ArgumentException from the device or action separately: it logs it, then
		/// throws the exception built by ReportError with the label, queue id and session id as
		/// context.
		/// </summary>
		private async Task<TResult> WesKyoceraExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<KyoceraDevice, Task<TResult>> action)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("WesKyoceraExecuteOperation(" + queue_id + ", " + label + ") ...");
			}
			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				throw new ArgumentException("Printer queue '" + queue_id + "' does not exist", nameof(queue_id));
			}

			if (!(this.GetQueueWesInstance(queue) is WesJavaInstance instance))
			{
				if (Sioux.IsError)
				{
					Sioux.Error("Wrong instance type for instance on queue '" + queue_id + "'");
				}
				throw new InvalidOperationException("Wrong instance type for queue '" + queue.Id + "'");
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($@"Executing operation '{label}' with profile '{instance.Name}' on Kyocera device {queue}");
			}

			var sw = Stopwatch.StartNew();
			try
			{
				var device = new KyoceraDevice(queue, instance);
				TResult result = await action.Invoke(device);
				sw.Stop();
				if (Sioux.IsInfo)
				{
					Sioux.Info($@"Completed operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec with profile '{instance.Name}' on Kyocera device {queue}");
				}
				return result;
			}
			catch (ArgumentException e1)
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute operation '{label}' after {sw.Elapsed.TotalSeconds:N3} sec with profile '{instance.Name}' on Kyocera device {queue}", e1);
				}
				throw CrystalAWD.ReportError(label + "," + queue_id + "," + session_id, e1);
			}
			catch (Exception e2)
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute operation '{label}' after {sw.Elapsed.TotalSeconds:N3} sec with profile '{instance.Name}' on Kyocera device {queue}", e2);
				}
				throw;
			}
		}

		public bool WesKyoceraUpdateConfig(string session_id, string queue_id, CancellationToken ct)
		{
			return WesKyoceraExecuteOperation(session_id, queue_id, "UpdateConfig", device =>
			{
				return device.UpdateConfigAsync(ct);
			}).AwaitResult();
		}

		public bool WesKyoceraChangePassword(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesKyoceraExecuteOperation(session_id, queue_id, "ChangePassword", device =>
			{
				return device.ChangePasswordAsync(ct);
			}).AwaitResult();
		}
		
		public bool WesKyoceraPushApp(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesKyoceraExecuteOperation(session_id, queue_id, "PushApplication", device =>
			{
				return device.InstallApplicationAsync(ct);
			}).AwaitResult();
		}
		
		/// <summary>
		/// Writes the fetched status into the queue's ConfigNode; the method returns nothing.
		/// </summary>
		public void WesKyoceraCheckStatus(string session_id, string queue_id, CancellationToken ct)
		{
			this.WesKyoceraExecuteOperation(session_id, queue_id, "CheckStatus", async device =>
			{
				var status = await device.CheckStatusAsync(ct);
				device.FillConfigNodeWithAppStatus(device.Queue.ConfigNode, status);
				return true;
			}).AwaitCompletion();
		}

		public bool WesKyoceraUninstallApp(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesKyoceraExecuteOperation(session_id, queue_id, "UninstallApplication", device =>
			{
				return device.UninstallApplicationAsync(ct);
			}).AwaitResult();
		}
		
		public bool WesKyoceraDeleteResource(string session_id, string queue_id, string ressource, CancellationToken ct)
		{
			return WesKyoceraExecuteOperation(session_id, queue_id, "DeleteRessource : " + ressource, device =>
			{
				return device.DeleteResourceAsync(ressource, ct);
			}).AwaitResult();
		}

		public byte[] WesKyoceraDownloadLogs(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesKyoceraExecuteOperation(session_id, queue_id, "DownloadLogs", device =>
			{
				return device.DownloadLogsAsync(ct);
			}).AwaitResult();
		}

		public bool WesKyoceraForceRefresh(string session_id, string queue_id, CancellationToken ct)
		{
			return WesKyoceraExecuteOperation(session_id, queue_id, "ForceRefresh", device =>
			{
				return device.ForceRefreshAsync(ct);
			}).AwaitResult();
		}

		/// <summary>
		/// Both wrappers return the bool produced by the configuration's install or uninstall call.
		/// </summary>
		public bool EpsonHelloRegisterWES(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesEpsonHelloExecuteOperation(session_id, queue_id, "Install Application", (session, configuration, cancellation) =>
			{
				return configuration.InstallApplicationAsync(session, cancellation);
			}, ct).AwaitResult();
		}

		public bool EpsonHelloUnregisterWES(string session_id, string queue_id, CancellationToken ct)
		{
			return this.WesEpsonHelloExecuteOperation(session_id, queue_id, "Uninstall application", (session, configuration, cancellation) =>
			{
				return configuration.UninstallApplicationAsync(session, cancellation);
			}, ct).AwaitResult();
		}
		
		/// <summary>
		/// The session handler comes from EpsonHelloHelper.GetSessionHandler for the queue's id,
		/// and a null handler is rejected. A new parameterless EpsonConfiguration is passed to
		/// action together with the handler and ct.
		/// </summary>
		private async Task<TResult> WesEpsonHelloExecuteOperation<TResult>(string session_id, string queue_id, string label, Func<EpsonSessionHandler, EpsonConfiguration, CancellationToken, Task<TResult>> action, CancellationToken ct)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("WesEpsonHelloExecuteOperation(" + queue_id + ", " + label + ")...");
			}
			this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);
			var queue = this.Context.GetQueue(queue_id, false);
			if (queue == null)
			{
				throw new ArgumentException("Printer queue '" + queue_id + "' does not exist", nameof(queue_id));
			}

			var session = await EpsonHelloHelper.GetSessionHandler(this.Context, queue.Id, ct);
			if (session == null)
			{
				throw new InvalidOperationException("Unsupported WES session handler type for Epson device " + queue);
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Executing operation '{label}' with profile '{session.WesInstance.Name}' on Epson Hello device {queue}");
			}
			var sw = Stopwatch.StartNew();
			try
			{
				var device = new EpsonConfiguration();

				var result = await action(session, device, ct);
				sw.Stop();
				if (Sioux.IsInfo)
				{
					Sioux.Info($@"Completed operation '{label}' in {sw.Elapsed.TotalSeconds:N3} sec with profile '{session.WesInstance.Name}' on Epson Hello device {queue}");
				}
				return result;
			}
			catch (Exception e)
			{
				sw.Stop();
				if (Sioux.IsError)
				{
					Sioux.Error($@"Failed to execute operation '{label}' after {sw.Elapsed.TotalSeconds:N3} sec with profile '{session.WesInstance.Name}' on Epson Hello device {queue}", e);
				}
				throw;
			}
		}
	}
}
