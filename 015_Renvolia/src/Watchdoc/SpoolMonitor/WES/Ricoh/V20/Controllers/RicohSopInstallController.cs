/*
 * Serves the HTTPS endpoints used to install and configure the Ricoh SOP WES app. They are a login
 * that issues a token in a response header, a list of Ricoh SOP queues with live status and device
 * credentials, downloads of the app and servlets packages from the redist folder, a status check
 * for one queue, and a bulk config push. OnBeforeAction runs ahead of every action and rejects
 * plain HTTP. Device work goes through a RicohSopDevice built around each queue's
 * RicohSopSessionHandler. The push spreads queues over a shared concurrent queue, drained by up to
 * MAX_NB_WORKERS workers that all write into one results dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Collections;
using Renvolia.Collections.Caching;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Logging;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Scheduling;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Web.Client;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES;
using Renvolia.WES.Models;
using Renvolia.WES.Ricoh.Sop;
using NodaTime;
using Net = System.Net;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Ricoh.V20.Controllers
{
	public class RicohSopInstallController : MvcController
	{

		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(RicohSopInstallController));

		/// <summary>
		/// Upper bound on parallel workers in PushConfig; the real count is the smaller of this and
		/// the number of queues, so 40 queues use 15 workers and 3 queues use 3.
		/// </summary>
		public const int MAX_NB_WORKERS = 15;

		protected WatchdocContext Watchdoc { get; }

		protected IClock Clock { get; }

		public RicohSopInstallController(WatchdocContext context, IClock clock = null)
		{
			this.Watchdoc = context;
			// Falls back to the system clock when none is injected; the clock is passed to each
			// RicohSopDevice created in CheckConfig and PushConfig.
			this.Clock = clock ?? SystemClock.Instance;
		}

		protected override DspResult OnBeforeAction(object[] args)
		{
			Contract.NotNull(this.Request);
			// A request not on a secure connection gets 401 with an AccessDenied error, and the
			// requested action never runs.
			if (!this.Request.IsSecureConnection)
			{
				this.Response.StatusCode = Net.HttpStatusCode.Unauthorized;
				return this.Json(new { Error = WesError.AccessDenied("Use SSL") }, this.JsonSettings);
			}
			return base.OnBeforeAction(args);
		}

		[HttpPost("~/3.0/login")]
		public DspResult Login()
		{
			var request = this.Request.GetBodyAsJson().AsObject();
			string login = request.Get<string>("Login");
			string password = request.Get<string>("Password");
			string domain = request.Get<string>("Domain");
			// The token is bound to the "$admin" instance before Login checks the credentials
			// against it.
			var token = Token.Create();
			token.Instance = "$admin";
			if (!this.Watchdoc.Authentication.Login(token, LoginOptions.Token, login, domain, password))
			{
				this.Response.StatusCode = Net.HttpStatusCode.Unauthorized;
				return this.Json(new { Error = WesError.AccessDenied("Bad credentials") });
			}

			// The |= keeps any admin flag Login already set and only adds admin when the user
			// holds $ROLE_ADMIN; it never clears it.
			token.IsAdmin |= this.Watchdoc.Filters.CheckRole(token, "$ROLE_ADMIN");
			this.Watchdoc.Authentication.RegisterToken(token);
			// The client sends this key back on later calls; it only works because the token was
			// registered on the line before.
			this.Response.Headers.Add("X-WDAuth", token.Key);
			return this.Success();
		}

		[HttpGet("~/3.0/queues")]
		public async Task<DspResult> GetRicohQueues()
		{
			var queues = this.Watchdoc.SelectPrinterQueues<JobQueue>();
			var res = new List<(WesStatusResponse, JobQueue)>();
			foreach (var queue in queues)
			{
				// Only queues whose session handler is of type WesRicohSop are listed; other
				// queues, and queues where no handler is found, are skipped.
				if (queue.TryGetDeviceSessionHandler(out WesDeviceSessionHandler deviceSessionHandler, false) && deviceSessionHandler.Type == InstanceType.WesRicohSop)
				{
					var device = new RicohSopDevice((RicohSopSessionHandler)deviceSessionHandler);

					try
					{
						// Devices are checked one after another, so the response time grows with
						// the number of Ricoh queues.
						var status = await device.CheckStatusAsync(this.Cancellation).ConfigureAwait(false);
						res.Add((status, queue));
					}
					catch (DspWebException)
					{
						// An unreachable device still appears in the list with this text as its
						// status; other exception types are not caught and fail the whole request.
						res.Add((new WesStatusResponse { Error = "Device not reachable"}, queue));
					}
				}
			}

			return this.Json(res.ToList(t => {
				var queueConfigNode = t.Item2.ConfigNode;
				var wesProfileConfigNode = t.Item2.GetWesProfile().ConfigNode;

				// Each credential comes from the queue's own config only when its override flag is
				// set, otherwise from the queue's WES profile, and defaults to "admin" in either
				// source.
				string deviceLogin = queueConfigNode.GetBoolean("netpod/wes/overrides/@device-login", false) ? queueConfigNode.GetString("netpod/wes/device-login", "admin") : wesProfileConfigNode.GetString("device/login", "admin");
				string devicePassword = queueConfigNode.GetBoolean("netpod/wes/overrides/@device-password", false) ? queueConfigNode.GetEncryptedString(this.Watchdoc.SecureConfig, "netpod/wes/device-password", "admin") : wesProfileConfigNode.GetEncryptedString(this.Watchdoc.SecureConfig, "device/password", "admin");

				// Status reads "Installed" when the device reports itself initialized, otherwise
				// the device's error text.
				return new
				{
					t.Item2.IpAddress,
					t.Item2.Id,
					t.Item2.Name,
					Status = t.Item1.Initialized ? "Installed" : t.Item1.Error,
					DeviceLogin = deviceLogin,
					DevicePassword = devicePassword,
					t.Item2.NetPodBoxId
				};
			}));
		}

		[HttpGet("~/3.0/app_binary")]
		public async Task<DspResult> GetAppBinary()
		{
			var appFile = await GetAppFile("wes_app").ConfigureAwait(false);
			// GetAppFile returns a null key and null bytes when no package matches, and that
			// becomes a 404.
			if (String.IsNullOrEmpty(appFile.Key) || appFile.Value == null)
			{
				return this.NotFound();
			}

			// X-AppId carries the id taken from the package file name, so the client knows which
			// package it received.
			this.Response.Headers.Add("X-AppId", appFile.Key);
			return DspResult.AsBinary(appFile.Value);
		}

		[HttpGet("~/3.0/servlets_binary")]
		public async Task<DspResult> GetServletsBinary()
		{
			var appFile = await this.GetAppFile("servlets").ConfigureAwait(false);
			if (String.IsNullOrEmpty(appFile.Key) || appFile.Value == null)
			{
				return this.NotFound();
			}

			this.Response.Headers.Add("X-AppId", appFile.Key);
			return DspResult.AsBinary(appFile.Value);
		}

		[HttpPost("~/3.0/check_config")]
		public async Task<DspResult> CheckConfig()
		{
			var o = this.Request.GetBodyAsJson().AsObject(false);
			string queueId = o?.Get<string>("QueueId");
			// With no body or no QueueId the call succeeds without contacting any device.
			if (String.IsNullOrEmpty(queueId))
			{
				return this.Success();
			}

			// The handler is null when the queue is unknown or is not a Ricoh SOP queue, and it is
			// passed to RicohSopDevice as is.
			var sessionHandler = this.Watchdoc.GetQueue(queueId)?.DeviceSessionHandler as RicohSopSessionHandler;

			if (Sioux.IsInfo)
			{
				Sioux.Info("Processing check config on " + queueId + "...");
			}

			var device = new RicohSopDevice(sessionHandler, this.Clock);

			try
			{
				var status = await device.CheckStatusAsync(this.Cancellation).ConfigureAwait(false);
				return this.Json(status);
			}
			catch (Exception ex)
			{
				// Any failure comes back as a status object with Error set rather than as an HTTP
				// error, so callers get a WesStatusResponse in both cases.
				if (Sioux.IsWarning)
				{
					Sioux.Warning("exception caught while pushing config on device[" + queueId + "], " + ex.Message);
				}
				return this.Json(new WesStatusResponse { Error = "Could not check status : " + ex.Message });
			}
		}

		[HttpPost("~/3.0/push_config")]
		public async Task<DspResult> PushConfig()
		{
			var o = this.BodyAsJsonObject(false);
			var queueIds = o?.GetArray("QueueIds");
			// A missing body or a missing QueueIds array returns plain success with no results.
			if (queueIds == null)
			{
				return this.Success();
			}

			// Ids are resolved up front; an unknown or non-Ricoh-SOP queue pairs its id with a
			// null handler, so a worker can record it as failed.
			IEnumerable<(string QueueId, RicohSopSessionHandler SessionHandler)> queues = queueIds.Select(id => (id.As<string>(), this.Watchdoc.GetQueue(id.As<string>())?.DeviceSessionHandler as RicohSopSessionHandler));
			// Workers share this queue, and each TryDequeue hands an entry to exactly one worker,
			// so no device is pushed twice.
			var sessionHandlersQueue = new ConcurrentQueue<(string QueueId, RicohSopSessionHandler SessionHandler)>(queues);

			var results = new ConcurrentDictionary<string, bool>();

			bool hasError = false;
			// With zero ids no worker starts, Task.WhenAll completes at once, and the response has
			// HasError false and empty results.
			int nbWorkers = Math.Min(MAX_NB_WORKERS, sessionHandlersQueue.Count);
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Processing push config on {queueIds.Count} devices using {nbWorkers} parallel workers...");
			}

			await Task.WhenAll(Enumerable.Range(0, nbWorkers) .Select(async workerId =>
			{
				for (;;)
				{
					// A worker stops only when the queue is empty.
					if (!sessionHandlersQueue.TryDequeue(out (string queueId, RicohSopSessionHandler sessionHandler) sessionHandlerInfo))
					{
						break;
					}

					if (Sioux.IsInfo)
					{
						Sioux.Info($"Worker[{workerId}] Pushing wes config on queue[{sessionHandlerInfo.queueId}]");
					}

					if (sessionHandlerInfo.sessionHandler == null)
					{
						// An empty id cannot be a results key, so it only raises hasError.
						if (!String.IsNullOrEmpty(sessionHandlerInfo.queueId))
						{
							results[sessionHandlerInfo.queueId] = false;
						}
						hasError = true;
						continue;
					}

					var device = new RicohSopDevice(sessionHandlerInfo.sessionHandler, this.Clock);
					try
					{
						int retry = 0;
						// Polls until a status with no Error comes back, for up to 25 attempts. It
						// waits 1 s after an ordinary failure and 5 s after a network exception,
						// so one device can wait about 125 s before it is marked failed.
						while (retry < 25)
						{
							int timeToWait = 1000;
							WesStatusResponse status;
							try
							{
								status = await device.CheckStatusAsync(this.Cancellation).ConfigureAwait(false);
							}
							catch (DspWebException)
							{
								// wait a bit more
								status = null;
								timeToWait = 5000;
							}

							if (status != null && String.IsNullOrEmpty(status.Error))
							{
								break;
							}

							if (Sioux.IsInfo)
							{
								Sioux.Info($"device not yet ready, will wait {timeToWait}ms nb retries is {retry}");
							}

							await Task.Delay(timeToWait, this.Cancellation).ConfigureAwait(false);
							retry++;
						}

						// The retry count only reaches 25 when every check failed, because a ready
						// status breaks out before the increment.
						if (retry >= 25)
						{
							results[device.QueueId] = false;
							hasError = true;
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Could not send config to device, device is not ready or servlets are not installed");
							}
							continue;
						}

						// Config is pushed only to a device that answered ready; a false result
						// marks it failed and skips the accounting and browser steps.
						bool updateConfig = await device.UpdateConfigAsync(this.Cancellation).ConfigureAwait(false);

						if (!updateConfig)
						{
							results[device.QueueId] = false;
							hasError = true;
							continue;
						}

						results[device.QueueId] = true;
						// Success is recorded before the follow-up steps; an exception in those
						// steps overwrites it with false in the catch below.
						string accountingId = await this.Watchdoc.JsonDbQueues.GetAsync<string>($"{sessionHandlerInfo.queueId}:AccountingId", null, this.Cancellation).ConfigureAwait(false);
						if (String.IsNullOrEmpty(accountingId))
						{
							// get joblog to init the accounting id
							TaskHelpers.Observed(Task.Run(async () =>
							{
								// The job log fetch runs detached from the request with
								// CancellationToken.None, so the response does not wait for it and
								// request cancellation does not stop it; its key is stored as the
								// queue's AccountingId.
								var ct = CancellationToken.None;
								var res = await device.GetJobLog(ct).ConfigureAwait(false);
								await this.Watchdoc.JsonDbQueues.SetAsync($"{sessionHandlerInfo.queueId}:AccountingId", res.Key, ct).ConfigureAwait(false);
							}));
						}

						await device.PushBrowserNXSettings(this.Cancellation);
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						// Fatal errors are left to the when filter and leave through Task.WhenAll;
						// any other failure marks this device failed, and the worker moves on to
						// the next entry.
						if (Sioux.IsWarning)
						{
							Sioux.Warning("exception caught while pushing config on device[" + sessionHandlerInfo.queueId + "], " + ex.Message);
						}
						results[device.QueueId] = false;
						hasError = true;
					}
				}
			})).ConfigureAwait(false);

			// Results maps each queue id to true or false; HasError is true if any entry failed,
			// including entries with no id.
			return this.Json(new { HasError = hasError, Results = results });
		}

		/// <summary>
		/// Finds the package in the configured redist folder, ./redist/ by default, by file name
		/// pattern: "wes_app" selects WesRicoh_ files and any other key selects ServletsRicoh_
		/// files.
		/// </summary>
		public async Task<KeyValuePair<string, byte[]>> GetAppFile(string appKey)
		{
			string redistPath = this.Watchdoc.ConfigDsp.GetString("web/redist", "./redist/");

			string appPrefix = appKey == "wes_app" ? "WesRicoh_std_*" : "ServletsRicoh_std_*";
			// For an OEM build the OEM-named package is used only if such a file exists; otherwise
			// the std package is used.
			if (Oem.IsOem)
			{
				string oemAppPrefix = appKey == "wes_app" ? ("WesRicoh_" + Oem.Wes.Ricoh.AppName + "_*") : ("ServletsRicoh_" + Oem.Wes.Ricoh.AppName + "_*");
				if (System.IO.Directory.GetFiles(redistPath, oemAppPrefix).Length > 0)
				{
					appPrefix = oemAppPrefix;
				}
			}

			var appFilePaths = System.IO.Directory.GetFiles(redistPath, appPrefix);

			if (appFilePaths.Length == 0)
			{
				return KeyValuePair.Create(default(string), default(byte[]));
			}

			// When several files match, the first one in the directory listing is used.
			var appFilePath = appFilePaths.First();

			// The id is the third underscore-separated part of the file name without extension, so
			// WesRicoh_std_abc.bin gives abc.
			string appId = System.IO.Path.GetFileNameWithoutExtension(appFilePath)?.Split('_')[2];
			byte[] app;
			using (var fs = System.IO.File.OpenRead(appFilePath))
			{
				// The size is checked because the byte array length and the read count are
				// int-sized.
				if (fs.Length > int.MaxValue)
				{
					throw new InvalidOperationException($"Ricoh App file is too large {appFilePath} | {fs.Length}b");
				}
				app = new byte[fs.Length];
				await fs.ReadAsync(app, 0, (int)fs.Length).ConfigureAwait(false);
			}

			return KeyValuePair.Create(appId, app);
		}

	}

}
