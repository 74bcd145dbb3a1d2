namespace Renvolia.WES.Java
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Runtime.CompilerServices;
	using System.Security.Cryptography;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.WES.Models;
	using Renvolia.Web;
	using Renvolia.Web.Client;
	using Renvolia.Web.Hosting;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor;

	/// <summary>Generic device for WES/Java-powered devices</summary>
	public abstract class WesJavaDevice
	{
		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		/// <summary>Name of the XML element in the queue containing the device information</summary>
		protected const string WES_XPATH = "netpod/wes";

		#region Protected Members...

		/// <summary>Get the Url used to send authenticated commands to the device</summary>
		/// <returns></returns>
		protected virtual ValueTask<string> GetEntryPointUrl(CancellationToken ct) => throw new NotSupportedException();
		/// <summary>Get the port where HTTP commands should be sent</summary>
		/// <returns></returns>
		protected virtual int GetEntryPointPort() => throw new NotSupportedException();

		/// <summary>A device whose application is not installed from here answers false.</summary>
		public virtual Task<bool> InstallApplicationAsync(CancellationToken ct) => Task.FromResult(false);

		public virtual Task<bool> UninstallApplicationAsync(CancellationToken ct) => Task.FromResult(false);

		#endregion

		protected WesJavaDevice(PrinterQueue queue, WesInstance instance)
		{
			Contract.NotNull(queue);
			Contract.NotNull(instance);

			// The queue constructor requires a device IP in the queue config and fails early
			// without one.
			var ip = queue.ConfigNode.GetString("device-infos/device-ip");
			if (String.IsNullOrEmpty(ip))
			{
				throw new InvalidOperationException($"Missing Device IP address for queue {queue.Id}");
			}

			this.Context = queue.Context;
			this.Queue = queue;

			this.Instance = instance;
			this.DeviceIp = ip;
			this.Logger = new WesLogger(queue.Context, queue);
		}

		/// <summary>Fake device for test locally on a printer</summary>
		/// <param name="context"></param>
		/// <param name="ip"></param>
		protected WesJavaDevice(WatchdocContext context, string ip)
		{
			this.Context = context;
			this.DeviceIp = ip;
			// Logging is turned off for the test device.
			this.Logger = new WesLogger(context, ip, WesTraceLevel.None);
		}

		/// <summary>Queue linked with the device</summary>
		public PrinterQueue Queue { get; }

		/// <summary>Spool Monitor context for logging and ServerURL base</summary>
		public WatchdocContext Context { get; }

		/// <summary>WES/Java Instance linked with the device</summary>
		public WesInstance Instance { get; }

		/// <summary>IP address of the device</summary>
		public string DeviceIp { get; }

		/// <summary>New password that will be forced to the device ADMIN/PIN</summary>
		protected string? NewPassword { get; set; }

		/// <summary>True if a device log is requested after a downloadLog</summary>
		protected bool DownloadDeviceLogs { get; set; } = false;

		/// <summary>True if HTTPS is enforced</summary>
		public bool UseHttps { get; protected set; } = false;

		public WesLogger Logger { get; }

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "WesJavaDevice");

		#region HTTP Client...

		/// <summary>Creates or gets the HTTP client for the driver</summary>
		/// <param name="port">Port of the device to use</param>
		/// <param name="uploadTimeout">Time out ressources upload</param>
		/// <param name="requestTimeout">Server response timeout</param>
		/// <param name="signRequest">True if the request must be unlocked</param>
		/// <param name="keepAlive">True if socket connection must be keep alive between query</param>
		/// <param name="secure"></param>
		/// <returns>HTTP Client already configured</returns>
		protected virtual DspWebClient GetWebClient(int port, int uploadTimeout, int requestTimeout, bool signRequest, bool keepAlive, bool secure)
		{
			// No proxy is set, so requests go straight to the device.
			var baseUrl = Tools.KTL.FormatHttpUrl(this.DeviceIp, secure, port);

			var proxy = default(IWebProxy);
			var webClient = new DspWebClient(baseUrl, proxy)
			{
				UploadTimeout = TimeSpan.FromSeconds(uploadTimeout),
				RequestTimeout = TimeSpan.FromSeconds(requestTimeout),
				UserAgent = AWDSpoolMonitor.MakeHttpUserAgent("WesJava"),
				KeepAlive = keepAlive,
			};

			//Headers
			if (signRequest)
			{
				//message signing
				webClient.AuthenticationHandler = WesMessageSigning.ClientRequestSignHandler;
			}

			return webClient;
		}

		/// <summary>
		/// Post JSON data to the device
		/// </summary>
		/// <typeparam name="TData">Type of the POJO to serialize to JSON and send to the server</typeparam>
		/// <param name="ct"></param>
		/// <param name="signRequest"></param>
		/// <param name="keepAlive"></param>
		/// <param name="secure"></param>
		/// <param name="port"></param>
		/// <param name="url">Url appended to base DeviceIp</param>
		/// <param name="data">POJO to serialize to JSON</param>
		/// <param name="settings">custom settings for the request. Only non-null values override the default values set by the method</param>
		/// <param name="onSuccess">Called when the device returns OK</param>
		/// <param name="onError">Called when the device returns an error (error cb is called before query dispose)</param>
		/// <returns>Request status code</returns>
		protected Task<DspQuery> PostJsonAsync<TData>(string url, TData data, CancellationToken ct, bool signRequest = false, bool keepAlive = false, bool secure = false, int? port = null, DspSettings.PostJson? settings = null, Action<DspQuery>? onSuccess = null, Func<DspQuery, Exception, bool, Exception?>? onError = null)
		{
			return ExecuteQueryAsync(signRequest, keepAlive, secure, port, (webClient, cancel) => webClient.PostJsonAsync(url, data, settings, cancel), onSuccess, onError, ct);
		}

		/// <summary>
		/// Post buffer to the device
		/// </summary>
		/// <param name="ct"></param>
		/// <param name="signRequest"></param>
		/// <param name="keepAlive"></param>
		/// <param name="secure"></param>
		/// <param name="port"></param>
		/// <param name="url">Url appended to base DeviceIp</param>
		/// <param name="body">Buffer to send to the server. Can be null</param>
		/// <param name="settings">custom settings for the request. Only non-null values override the default values set by the method</param>
		/// <param name="onSuccess">Called when the device returns OK</param>
		/// <param name="onError">Called when the device returns an error (error cb is called before query dispose)</param>
		/// <returns>Request status code</returns>
		[Obsolete("Use PostAsync(..., Slice) instead.")]
		protected Task<DspQuery> PostAsync(string url, byte[] body, CancellationToken ct, bool signRequest = false, bool keepAlive = false, bool secure = false, int? port = null, DspSettings.Post? settings = null, Action<DspQuery>? onSuccess = null, Func<DspQuery, Exception, bool, Exception?>? onError = null)
		{
			return ExecuteQueryAsync(signRequest, keepAlive, secure, port, (webClient, cancel) => webClient.PostAsync(url, body.AsSlice(), settings, cancel), onSuccess, onError, ct);
		}

		/// <summary>
		/// Post buffer to the device
		/// </summary>
		/// <param name="ct"></param>
		/// <param name="signRequest"></param>
		/// <param name="keepAlive"></param>
		/// <param name="secure"></param>
		/// <param name="port"></param>
		/// <param name="url">Url appended to base DeviceIp</param>
		/// <param name="body">Buffer to send to the server. Can be null</param>
		/// <param name="settings">custom settings for the request. Only non-null values override the default values set by the method</param>
		/// <param name="onSuccess">Called when the device returns OK</param>
		/// <param name="onError">Called when the device returns an error (error cb is called before query dispose)</param>
		/// <returns>Request status code</returns>
		protected Task<DspQuery> PostAsync(string url, Slice body, CancellationToken ct, bool signRequest = false, bool keepAlive = false, bool secure = false, int? port = null, DspSettings.Post? settings = null, Action<DspQuery>? onSuccess = null, Func<DspQuery, Exception, bool, Exception?>? onError = null)
		{
			return ExecuteQueryAsync(signRequest, keepAlive, secure, port, (webClient, cancel) => webClient.PostAsync(url, body, settings, cancel), onSuccess, onError, ct);
		}

		/// <summary>
		/// Performs a GET request on a WES Java device (ADMIN only)
		/// </summary>
		/// <returns>DspQuery with the request result. The BODY can be null of an empty object if the response does not contains any payload. The result is not checked against the status and must be checked after the request has completed!</returns>
		protected Task<DspQuery> GetAsync(string url, CancellationToken ct, bool signRequest = false, bool keepAlive = false, bool secure = false, int? port = null, DspSettings.Get? settings = null, Action<DspQuery>? onSuccess = null, Func<DspQuery, Exception, bool, Exception?>? onError = null)
		{
			return ExecuteQueryAsync(signRequest, keepAlive, secure, port, (webClient, cancel) => webClient.GetAsync(url, settings, cancel), onSuccess, onError, ct);
		}

		/// <summary>
		/// Performs a Delete request on a WES Java device (ADMIN only)
		/// </summary>
		/// <returns>DspQuery with the request result. The BODY can be null of an empty object if the response does not contains any payload. The result is not checked against the status and must be checked after the request has completed!</returns>
		protected Task<DspQuery> DeleteAsync(string url, CancellationToken ct, bool signRequest = false, bool keepAlive = false, bool secure = false, int? port = null, DspSettings.Delete? settings = null, Action<DspQuery>? onSuccess = null, Func<DspQuery, Exception, bool, Exception?>? onError = null)
		{
			return ExecuteQueryAsync(signRequest, keepAlive, secure, port, (webClient, cancel) => webClient.DeleteAsync(url, settings, cancel), onSuccess, onError, ct);
		}

		[Obsolete("Use 'PutAsync(..., Slice) instead")]
		protected Task<DspQuery> PutAsync(string url, byte[] body, CancellationToken ct, bool signRequest = false, bool keepAlive = false, bool secure = false, int? port = null, DspSettings.Put? settings = null, Action<DspQuery>? onSuccess = null, Func<DspQuery, Exception, bool, Exception?>? onError = null)
		{
			return ExecuteQueryAsync(signRequest, keepAlive, secure, port, (webClient, cancel) => webClient.PutAsync(url, body.AsSlice(), settings, cancel), onSuccess, onError, ct);
		}

		protected Task<DspQuery> PutAsync(string url, Slice body, CancellationToken ct, bool signRequest = false, bool keepAlive = false, bool secure = false, int? port = null, DspSettings.Put? settings = null, Action<DspQuery>? onSuccess = null, Func<DspQuery, Exception, bool, Exception?>? onError = null)
		{
			return ExecuteQueryAsync(signRequest, keepAlive, secure, port, (webClient, cancel) => webClient.PutAsync(url, body, settings, cancel), onSuccess, onError, ct);
		}

		protected async Task<DspQuery> ExecuteQueryAsync(bool signRequest, bool keepAlive, bool useSsl, int? port, Func<DspWebClient, CancellationToken, Task<DspQuery>> execute, Action<DspQuery>? onSuccess, Func<DspQuery, Exception, bool, Exception?>? onError, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// Each call builds and disposes its own client. The port defaults to the subclass
			// entry point. The timeouts are in seconds: 50 for upload and 300 for the response.
			using (var webClient = GetWebClient(port ?? GetEntryPointPort(), uploadTimeout: 50, requestTimeout: 300, signRequest, keepAlive, secure: useSsl))
			{
				DspQuery? query = null;
				Exception? error = null;
				bool errorHandled = false;
				try
				{
					query = await execute(webClient, ct);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					error = ex;
				}

				// With no exception, execute is expected to have returned a query, so HasFailed is
				// read without a null check.
				if (error == null && query!.HasFailed)
				{
					if (query.Response.IsJsonBody)
					{
						try
						{
							var obj = query.ResultAsJsonObject(false);
							var wesError = obj?.Get<WesError>("Error");
							if (wesError != null)
							{
								// Authentication failures are written to the queue config here,
								// and errorHandled is set. Callbacks that see errorHandled skip
								// their own report so the "auth" outcome is not overwritten.
								if (wesError.Code == WesErrorCode.AuthenticationError)
								{
									// Both clock-skew reasons are stored under the same report
									// value and turned into a message asking to check the time on
									// the device and the server.
									if (wesError.Reason == "RequestTooOld" || wesError.Reason == "RequestTooYoung")
									{
										// time issue
										if (this.Queue is not null)
										{
											var cfg = this.Queue.ConfigNode;
											cfg.SetBoolean($"{WES_XPATH}/app-error", true);
											cfg.SetString($"{WES_XPATH}/app-action-type", "auth");
											cfg.SetString($"{WES_XPATH}/app-report", "RequestTooOld");
										}
										error = new InvalidOperationException("Device responded with " + wesError.Reason + ", check time settings on device and server.");
										errorHandled = true;
									}
									else if (wesError.Reason == WesErrorCode.WrongHash.ToString())
									{
										if (this.Queue is not null)
										{
											var cfg = this.Queue.ConfigNode;
											cfg.SetBoolean($"{WES_XPATH}/app-error", true);
											cfg.SetString($"{WES_XPATH}/app-action-type", "auth");
											cfg.SetString($"{WES_XPATH}/app-report", "WrongHash");
										}
										errorHandled = true;
									}
								}
								// Keeps the clock-skew message when one was set. Every other WES
								// error code is converted from the device's error object.
								error ??= wesError.ToDotNetException();
							}
						}
						catch (Exception ex) when (!ex.IsFatalError())
						{
							//sometimes the response is not in json, even when the request succeeded
							//if deviceLogs are requested with Content-Type: application/x-gzip, the response body won't be valid Json!
							if (Sioux.IsWarning) Sioux.Warning("WES Java request to " + this.DeviceIp + " failed, and the response body could not be parsed: [" + ex.GetType().Name + "] " + ex.Message);
						}
					}

					// Fallback when the body is not JSON, has no Error object, or could not be
					// parsed. The message carries the numeric status and reason phrase, e.g.
					// "failed with status 500 Internal Server Error".
					error ??= new InvalidOperationException($"WES Java request to {this.DeviceIp} failed with status {(int) query.Response.StatusCode} {query.Response.ReasonPhrase}");
				}

				if (error != null)
				{
					// onError runs only when a response exists. Its return value replaces the
					// error, so returning null swallows the failure and the query is returned to
					// the caller. Returning an exception makes it thrown. A transport exception
					// with no query is always rethrown.
					if (onError != null && query is not null)
					{
						error = onError(query, error, errorHandled);
					}
					if (this.Logger is not null && query is not null)
					{
						this.Logger.DumpDspQuery(WesTraceLevel.API, query);
					}
					if (error != null || query is null)
					{
						throw error!;
					}
				}
				else
				{
					onSuccess?.Invoke(query!);
				}

				this.Logger?.DumpDspQuery(WesTraceLevel.API, query!);

				return query!;
			}
		}

		#endregion

		#region Init and config app...

		/// <summary>Build the base config object of the device from XML</summary>
		/// <returns>Object containing all base config elements</returns>
		public virtual JavaBaseConfig GetConfigFromXml()
		{
			//build the object
			var localInstance = this.Instance as WesJavaInstance;
			// Only WesJavaInstance provides the server list, the multi-server flag and the
			// emergency ACL used below.
			if (localInstance == null)
			{
				throw new InvalidOperationException($"Device[{this.Queue?.Id}] cannot extract config on not javaInstance...");
			}

			var netServers = new List<WesServerEndPoint>();
			var conModeStr = this.Instance.ConfigNode.GetString("device/connectionmode", "SSLAUTO");
			string offlineMode;
			int pollingInterval;
			int pingRetries;
			AuthenticationMode authenticationMode;
			if (localInstance.IsMultiServerEnabled)
			{
				netServers.AddRange(localInstance.GetServers(this.Queue));
			}
			else
			{
				// "SSLONLY" keeps only secure endpoints and "NOSSL" keeps only plain ones. Any
				// other value, including the default "SSLAUTO", keeps all of them. Ports is null
				// when the context has no HTTP server.
				var ports = conModeStr switch
				{
					"SSLONLY" => this.Context.HttpServer?.EndPoints.Where(ep => ep.Secure).Select(ep => new WesServerPort(ep.PublicPort, ep.Secure)).ToArray(),
					"NOSSL" => this.Context.HttpServer?.EndPoints.Where(ep => !ep.Secure).Select(ep => new WesServerPort(ep.PublicPort, ep.Secure)).ToArray(),
					_ => this.Context.HttpServer?.EndPoints.Select(ep => new WesServerPort(ep.PublicPort, ep.Secure)).ToArray(),
				};

				var serverAddress = this.Instance.ServerAddress;

				// if queue is on cluster, get the corresponding domain instead of cluster
				if (this.Queue?.Type == QueueType.Cluster)
				{
					if (this.Context.Server is MemberServer memberServer)
					{
						var device = memberServer.DomainController.GetById(this.Queue.ServerId);
						if (device != null)
						{
							serverAddress = device.PublicAddress;
						}
					}
				}

				netServers.Add(new WesServerEndPoint
				{
					Address = serverAddress,
					Ports = ports,
					Priority = 0,
				});
			}

			// Defaults apply when the instance config has no value: "Emergency" offline mode,
			// polling interval 120, 2 ping retries and BlockScreen authentication.
			offlineMode = this.Instance.ConfigNode.GetString("failover/offline-mode", "Emergency")!;
			pollingInterval = this.Instance.ConfigNode.GetInt("failover/polling-interval", 120);
			pingRetries = this.Instance.ConfigNode.GetInt("failover/ping-retries", 2);
			authenticationMode = this.Instance.ConfigNode.GetEnum<AuthenticationMode>("misc/authenticationMode", AuthenticationMode.BlockScreen);

			return new JavaBaseConfig
			{
				AuthMode = authenticationMode,
				Configuration = netServers,
				OfflineMode = offlineMode,
				PollingInterval = pollingInterval,
				PingRetries = pingRetries,
				EmergencyAcl = localInstance.ComputeEmergencyAcl(),
			};
		}

		/// <summary>Extract base config from XML and sends it to the device</summary>
		public virtual Task<bool> UpdateConfigAsync(CancellationToken ct)
		{
			if (Sioux.IsInfo) Sioux.Info("Updating WES Java App Config on " + this.DeviceIp);

			var config = GetConfigFromXml();

			return UpdateConfigAsync(config, ct);
		}

		protected virtual void OnConfigUpdateStarting()
		{
			if (this.Queue is null) return;

			this.Queue.ConfigNode.SetString($"{WES_XPATH}/app-action-type", "config");
			// Dates are stored in the server's local time.
			this.Queue.ConfigNode.SetDate($"{WES_XPATH}/app-date", DateTime.Now);
			Config.SaveLater();
		}

		protected virtual void OnConfigUpdateComplete(Exception? error)
		{
			if (this.Queue is null) return;

			if (error is null)
			{
				this.Queue.ConfigNode.SetBoolean($"{WES_XPATH}/app-error", false);
				this.Queue.ConfigNode.SetString($"{WES_XPATH}/app-report", null);
			}
			else
			{
				this.Queue.ConfigNode.SetBoolean($"{WES_XPATH}/app-error", true);
				this.Queue.ConfigNode.SetString($"{WES_XPATH}/app-report", error.Message);
			}
			Config.SaveLater();
		}

		public virtual async Task<bool> UpdateConfigAsync(JavaBaseConfig config, CancellationToken ct)
		{
			bool success = true;
			var settings = new DspSettings.PostJson
			{
				ContentType = "application/json",
				JsonSettings = CrystalJsonSettings.JsonCompact.WithEnumAsStrings(), // The WES Java expects enums to be writen as strings (otherwise we need to modify the annotation in the model)
			};

			OnConfigUpdateStarting();


			var entryPoint = await GetEntryPointUrl(ct);
			// HTTP failures do not throw here, because onError returns null. They make the method
			// return false, while transport exceptions still propagate. success starts true and is
			// cleared only by onError.
			var query = await PostJsonAsync(entryPoint + "?action=save", config, ct, signRequest: true, keepAlive: true, secure: this.UseHttps, settings: settings,
				onSuccess: query =>
				{
					OnConfigUpdateComplete(null);
				},
				onError: (query, error, errorHandled) =>
				{
					success = false;
					// When errorHandled is set, the auth report already written by
					// ExecuteQueryAsync is left in place.
					if (!errorHandled)
					{
						if (Sioux.IsWarning) Sioux.Warning("cannot update config!", error);

						OnConfigUpdateComplete(error);
					}
					return null;
				});
			return success;
		}

		#endregion

		#region Change Password...

		protected virtual void OnChangePasswordStarting()
		{
			if (this.Queue is null) return;

			this.Queue.ConfigNode.SetString($"{WES_XPATH}/change-pass-error", null);
			Config.SaveLater();
		}

		protected virtual void OnChangePasswordEnd(Exception? error)
		{
			if (this.Queue is null) return;

			if (error != null)
			{
				this.Queue.ConfigNode.SetString($"{WES_XPATH}/change-pass_error", error.Message);
			}
			Config.SaveLater();
		}

		public virtual async Task<bool> ChangePasswordAsync(CancellationToken ct)
		{
			// Subclasses must set NewPassword before calling. Both null and empty are rejected
			// before any config is touched.
			if (String.IsNullOrEmpty(this.NewPassword))
			{
				throw new InvalidOperationException("Can't change password, new password is not set!");
			}

			OnChangePasswordStarting();

			bool success = false;

			// The password is sent as a form body "pass=..." through UrlUtility.FormatQuery. It is
			// encoded with Encoding.Default, the system's ANSI code page.
			string body = UrlUtility.FormatQuery("pass={0}", this.NewPassword);
			var settings = new DspSettings.Post
			{
				ContentType = "application/x-www-form-urlencoded",
			};

			var entryPoint = await GetEntryPointUrl(ct);
			// onError returns the error, so any failure is thrown. The method therefore returns
			// true whenever it returns at all.
			var query = await PostAsync(entryPoint + "?action=changepass", Encoding.Default.GetBytes(body), ct, signRequest: true, keepAlive: true, secure: this.UseHttps, settings: settings,
				onSuccess: q =>
				{ // all went well!
					OnChangePasswordEnd(null);
					success = true;
				},
				onError: (q, error, errorHandled) =>
				{
					if (!errorHandled)
					{
						OnChangePasswordEnd(error);
					}
					return error;
				});

			return success;
		}

		#endregion

		#region Status...

		public virtual async Task<WesStatusResponse> CheckStatusAsync(CancellationToken ct)
		{
			if (string.IsNullOrEmpty(this.DeviceIp))
			{
				throw new InvalidOperationException("deviceIp is not set");
			}

			if (Sioux.IsInfo) Sioux.Info("Checking WES App status on " + this.Queue?.Id + " (" + this.DeviceIp + ")");

			//try to get the status
			var wesStatus = new WesStatusResponse();

			var entryPoint = await GetEntryPointUrl(ct);
			try
			{
				// Failures never propagate from here. onError returns null and records the cause
				// on wesStatus, and the catch below maps transport failures to "UnReachable". Any
				// other exception is swallowed and leaves wesStatus as it was.
				await GetAsync(
					entryPoint + "?ressource=status", ct,
					signRequest: false, // on veut pouvoir faire un status même en cas d'erreur de hash
					keepAlive: false, secure: this.UseHttps,
					onSuccess: q =>
					{
						// A response that passes the status check can still be the device's HTML
						// not-found page, which means the application is not installed.
						if (IsLexmark404Response(q))
						{
							wesStatus.Error = "Not-Installed";
							return;
						}

						try
						{
							// Replaces the whole status object. If parsing throws, Error is set on
							// the earlier empty instance instead.
							wesStatus = q.ResultAsJsonObject(true)!.Get<WesStatusResponse>("Result", true)!;
						}
						catch
						{
							wesStatus.Error = "Unknown Response";
						}

						if (String.IsNullOrEmpty(wesStatus.WesVersion))
						{
							//we can't get the version -> the application responded to the "status" of another device!
							wesStatus.Error = "Unknown Response";
						}
					},
					onError: (q, error, errorHandled) =>
					{
						if (q == null)
						{
							wesStatus.Error = error.Message;
						}
						else if (q.Response.StatusCode == HttpStatusCode.NotFound)
						{
							wesStatus.Error = "Not-Installed";
						}
						else
						{
							wesStatus.Error = q.Response.StatusCode.ToString();
						}

						return null;
					}
				);
			}
			catch (Exception ex)
			{
				if (ex is DspWebException)
				{
					wesStatus.Error = "UnReachable";
				}
			}

			return wesStatus;
		}

		public virtual void FillConfigNodeWithAppStatus(ConfigNode configNode, WesStatusResponse? status)
		{
			if (configNode.XPath == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot fill empty config node!");
				return;
			}

			if (status == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Status is empty!");
			}

			configNode.SetString($"{WES_XPATH}/app-action-type", "status");
			configNode.SetDate($"{WES_XPATH}/app-date", DateTime.Now);

			//status is based on success without errors, but when the device is reset, it may respond without any error in status but with enough info to know that it is not correctly configured!
			if (!String.IsNullOrEmpty(status?.Error))
			{
				configNode.SetBoolean($"{WES_XPATH}/app-installed", false);
				configNode.SetBoolean($"{WES_XPATH}/app-error", true);
				configNode.SetString($"{WES_XPATH}/app-report", status!.Error);
			}
			else
			{
				configNode.SetBoolean($"{WES_XPATH}/app-error", false);
				configNode.SetBoolean($"{WES_XPATH}/app-installed", true); //if the error is "Not-Installed", the property needs to be initialized by the driver

				//extract more infos
				if (status != null && status.Initialized)
				{
					//initialized, check if we are the server orchestrator
					var report = String.IsNullOrEmpty(status.ServerId) ? "ConfigOkNoServer" : (String.Equals(status.ServerId, this.Context.ServerId, StringComparison.OrdinalIgnoreCase) ? "ConfigOkMe" : "ConfigOkNotMe");
					configNode.SetString($"{WES_XPATH}/app-report", report);
				}
				else
				{
					configNode.SetString($"{WES_XPATH}/app-report", "ConfigKo");
				}
			}

			// copy the security log parameter for easier use on the HAL
			if (status?.SecurityLogEnabled == false)
			{	//<< keep this notation to detect null
				configNode.SetString($"{WES_XPATH}/securitylog", "Disabled");
			}
			else
			{
				configNode.SetString($"{WES_XPATH}/securitylog", "Enabled");
			}
			Config.SaveLater();
		}

		protected bool IsLexmark404Response(DspQuery query)
		{
			var response = query.Response;
			// Returns false only when the response is not HTML and also comes from that server. In
			// every other case the body is searched, and all four markers must be present to count
			// as the not-found page.
			if (!response.ContentType.StartsWith("text/html", StringComparison.Ordinal) && response.Server.Trim() == "The Knopflerfish HTTP Server")
			{
				return false;
			}

			//Lexmark 404 Not found answer
			var body = response.GetBodyAsText()!;
			return body.Contains("LES Framework") && body.Contains("SE Menu") && body.Contains("Unit Tests") && body.Contains("Web Console");
		}

		#endregion

		#region Delete resource...

		protected void OnBeforeDeleteResource(string resource)
		{
			if (this.Queue is null) return;

			var cfg = this.Queue.ConfigNode;
			cfg.SetString($"{WES_XPATH}/last-delete-error", null);
			cfg.SetDate($"{WES_XPATH}/last-delete-date", DateTime.Now);
			cfg.SetString($"{WES_XPATH}/last-delete", resource);
			Config.SaveLater();
		}

		protected void OnDeleteResourceEnd(Exception? error)
		{
			if (this.Queue is null) return;

			if (error != null)
			{
				this.Queue.ConfigNode.SetString($"{WES_XPATH}/last-delete-error", error.Message);
			}
			Config.SaveLater();
		}

		public virtual async Task<bool> DeleteResourceAsync(string resource, CancellationToken ct)
		{
			#region Delete the resource from the device

			Contract.NotNullOrEmpty(resource);
			ct.ThrowIfCancellationRequested();

			// Records the target and date before the request, so the config shows the attempt even
			// if the call throws.
			OnBeforeDeleteResource(resource);

			bool success = false;

			var entryPoint = await GetEntryPointUrl(ct);
			// The resource is placed into the query string through UrlUtility.FormatQuery, after
			// the entry point.
			var body = UrlUtility.FormatQuery(entryPoint + "?ressource={0}", resource);
			var query = await DeleteAsync(body, ct, signRequest: true, keepAlive: true, secure: this.UseHttps,
				onSuccess: q =>
				{   //res has been deleted
					success = true;
					OnDeleteResourceEnd(null);
				},
				onError: (q, error, errorHandled) =>
				{
					if (!errorHandled)
					{
						OnDeleteResourceEnd(error);
					}

					return error;
				}
			);

			#endregion

			#region Save resource status

			if (this.Queue != null)
			{
				Config.SaveLater();
			}

			#endregion

			return success;
		}

		#endregion

		#region Refresh...

		protected void OnBeforeForceRefresh()
		{
			if (this.Queue is null) return;

			this.Queue.ConfigNode.SetString($"{WES_XPATH}/app-action-type", "refresh");
			this.Queue.ConfigNode.SetDate($"{WES_XPATH}/app-date", DateTime.Now);
			Config.SaveLater();
		}

		protected virtual void OnForceRefreshEnd(Exception? error)
		{
			if (this.Queue is null) return;

			if (error == null)
			{ //all is good
				this.Queue.ConfigNode.SetString($"{WES_XPATH}/app-report", null);
				this.Queue.ConfigNode.SetBoolean($"{WES_XPATH}/app-error", false);
			}
			else
			{ //error
				this.Queue.ConfigNode.SetString($"{WES_XPATH}/app-report", error.Message);
				this.Queue.ConfigNode.SetBoolean($"{WES_XPATH}/app-error", true);
			}
			Config.SaveLater();
		}

		public virtual async Task<bool> ForceRefreshAsync(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			OnBeforeForceRefresh();

			var settings = new DspSettings.Post
			{
				ContentType = "application/x-www-form-urlencoded",
			};

			bool success = false;
			var entryPoint = await GetEntryPointUrl(ct);
			// The refresh is an empty signed form post on a connection that is not kept alive.
			var query = await PostAsync(entryPoint + "?action=refresh", Array.Empty<byte>(), ct, signRequest: true, keepAlive: false, secure: this.UseHttps, settings: settings,
				onSuccess: q =>
				{
					OnForceRefreshEnd(null);
					success = true;
				},
				onError: (q, error, errorHandled) =>
				{
					// Unlike the other operations, the error is recorded even when errorHandled is
					// set. This replaces the auth report written by ExecuteQueryAsync with the
					// exception message.
					OnForceRefreshEnd(error);
					return error;
				});
			return success;
		}

		#endregion

		#region Download logs...

		protected virtual void OnBeforeDownloadLogs()
		{
			if (this.Queue is null) return;

			this.Queue.ConfigNode.SetDate($"{WES_XPATH}/last-download-logs", DateTime.Now);
			Config.SaveLater();
		}

		protected virtual void OnDownloadLogsEnd(Exception? error)
		{
			if (this.Queue is null) return;

			if (error != null)
				this.Queue.ConfigNode.SetString($"{WES_XPATH}/download-logs-error", error.Message);
			Config.SaveLater();
		}

		public virtual async Task<byte[]?> DownloadLogsAsync(CancellationToken ct)
		{
			string queryString = "?ressource=logs";
			// Adds the device's own logs to the archive. The response may then be gzip instead of
			// JSON, which the error path tolerates.
			if (DownloadDeviceLogs)
			{
				queryString += "&deviceLogs=1";
			}

			var entryPoint = await GetEntryPointUrl(ct);
			var query = await GetAsync(entryPoint + queryString, ct, signRequest: true, keepAlive: true, secure: this.UseHttps,
				onSuccess: q =>
				{
					OnDownloadLogsEnd(null);
				},
				onError: (q, error, errorHandled) =>
				{
					if (!errorHandled)
					{
						OnDownloadLogsEnd(error);
					}

					// Returning the error makes any failure throw, so a normal return always
					// carries a successful response body.
					return error;
				});

			return !query.HasFailed ? query.Response.Body.GetBytes() : null;
		}
		#endregion

		#region Get Session...

		public virtual async Task<JsonObject?> GetSessionObjectAsync(CancellationToken ct)
		{
			string queryString = "?ressource=session";

			var entryPoint = await GetEntryPointUrl(ct);
			// Session fetches reuse the download-logs hooks, so their failures are written to
			// download-logs-error.
			var query = await GetAsync(entryPoint + queryString, ct, signRequest: true, keepAlive: true, secure: this.UseHttps, onSuccess: q =>
			 {
				 OnDownloadLogsEnd(null);
			 },
			onError: (q, error, errorHandled) =>
			{
				if (!errorHandled)
				{
					OnDownloadLogsEnd(error);
				}

				return error;
			});

			// Returns null when the device answers without a JSON body.
			if (query.HasFailed || !query.Response.IsJsonBody) return null;

			return query.ResultAsJsonObject(false);
		}

		#endregion
	}
}
