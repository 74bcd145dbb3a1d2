/*
 * Discovers printers on the network and creates print queues for them, locally or across a set of
 * servers. ScanForNewQueuesMasterCommand spreads the work: in mailbox mode it scans here if this
 * server is listed and enqueues one scanning operation for all the others; otherwise it walks the
 * servers, scanning here directly and posting an HTTP scan request to each remote server.
 * ScanOwnNetwork builds IP ranges from override subnets or from the server's GeoSite and its
 * children, wraps them in a Subnet and starts the shared ScanExpertSystem. The scanner's
 * callbacks, PrinterFound and OnFinish, then skip hosts matching existing physical queues, create
 * queues here or through the domain master, and write progress to the operation log keyed by the
 * operation ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.IO.Hashing;
using Renvolia.Logging;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.CoreTypes;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Telemetry.Models;
using Renvolia.Web;
using Renvolia.Web.Client;
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	public class NetworkScanService
	{
		/// <summary>
		/// Static sink shared by every instance; each call site checks the level flag before
		/// building its message string.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("ExpSys", "NetworkScanService");

		/// <summary>
		/// nbScanWorker is passed straight to ScanExpertSystem; the scanner gets
		/// CancellationToken.None, so it is not tied to any caller's token.
		/// </summary>
		public NetworkScanService(WatchdocContext context, int nbScanWorker = 128)
		{
			Watchdoc = context;

			// The same in-memory printer database instance is given to both the IoStateStore and
			// the ScanExpertSystem.
			var printerDb = MemoryPrinterDb.CreateDefault();
			NetworkScanner = new ScanExpertSystem(nbScanWorker,
				new IoManagerStore(TaskScheduler.Default, new IoStateStore(printerDb)), printerDb,
				RulesHelpers.GetDefaultRules(), CancellationToken.None);
		}

		/// <summary>
		/// One scanner per service instance; ScanOwnNetwork refuses to start a new scan unless its
		/// Status is Idle.
		/// </summary>
		public ScanExpertSystem NetworkScanner { get; }
		public WatchdocContext Watchdoc { get; }


		/// <summary>
		/// On normal completion this always returns (operationId, true, null) whatever happened per
		/// server; outcomes are reported only through the operation log. In mailbox mode an
		/// exception from an awaited call is not caught here and propagates to the caller.
		/// </summary>
		public async Task<(Guid, bool, string)> ScanForNewQueuesMasterCommand(Guid operationId,
			ServerDescription[] servers, string[] overrideRanges, string[] ignoredSubnetTags,
			PrintTestPageMode printTestPage, CancellationToken ct,
			string user = "PnP")
		{
			// In mailbox mode remote servers receive work as enqueued operations instead of direct
			// HTTP calls.
			if (Watchdoc.MailBoxService.IsModeMailbox)
			{
				//@ Step 1 - First scan our own network if this Wmps Server ID is in the list
				var server = servers.FirstOrDefault(s => s.Id == Watchdoc.Server.Id);
				// A failed local start is only logged as a warning; the enqueueing for the other
				// servers still happens.
				if (server != null)
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
						$"[{Watchdoc.ServerId}] Starting own network scan...", nameof(ScanForNewQueuesMasterCommand),
						(int)MessageType.Information, ct);

					var (started, reason) =
						await ScanOwnNetwork(operationId, overrideRanges, ignoredSubnetTags, printTestPage, user, ct);
					if (started == false)
					{
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
							$"[{Watchdoc.ServerId}] Scan own network did not start. Reason: '{reason}'",
							nameof(ScanForNewQueuesMasterCommand), (int)MessageType.Warning, ct);
					}
				}

				//@ Setup 2 - Only do the rest, if target servers are other.
				var otherServers = servers.Select(s => s.Id).Where(s => s != Watchdoc.Server.Id).ToArray();

				// With exactly one other server both this message and the count message below are
				// logged, e.g. servers [self, B] gives otherServers [B] and two log lines.
				if (otherServers.Length == 1)
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
						$"Now enqueueing Printers discovery operation for later on server '{otherServers[0]}'...",
						nameof(ScanForNewQueuesMasterCommand), (int)MessageType.Information, ct);
				}

				if (otherServers.Length > 0)
				{
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
							$"Enqueueuing {otherServers.Length} Printers discovery operations...", nameof(ScanForNewQueuesMasterCommand),
							(int)MessageType.Information, ct);
					// A single call enqueues the operation for all other server IDs, using the
					// operation ID as a string, kind Ipp.Scanning, and the same ranges, blacklist
					// tags and test-page mode that ScanOtherNetwork would post over HTTP.
					await Watchdoc.MailBoxService.EnqueueMultiple(
						operationId.ToString(),
						otherServers,
						OperationKind.Ipp.Scanning,
						user,
						JsonObject.FromObject(new OwnNetworkDiscoveryRequest
						{
							BlackList = ignoredSubnetTags,
							PrintTestPageMode = printTestPage,
							Ranges = overrideRanges
						}), ct);
					await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
						$"Successfully enqueued {otherServers.Length} Printers discovery operations.",
						nameof(ScanForNewQueuesMasterCommand),
						(int)MessageType.Information, ct);
				}
			}
			else
			{
				// With fewer than 15 servers an extra log line is written before each remote call;
				// with 15 or more it is left out.
				var isSmall = servers.Length < 15;
				// Servers are handled one after another, and the per-server try/catch keeps one
				// failing server from stopping the loop; the error is logged together with that
				// server's URI.
				foreach (var server in servers)
				{
					try
					{
						if (server.Id == Watchdoc.Server.Id)
						{
							await Watchdoc.WmpsOperationService.WriteLogAsync(operationId, "Scanning own network...",
								nameof(ScanForNewQueuesMasterCommand),
								(int)MessageType.Information, ct);

							// The returned (started, reason) is ignored here because
							// ScanOwnNetwork already logs every failure through its Returns
							// helper.
							await ScanOwnNetwork(operationId, overrideRanges, ignoredSubnetTags, printTestPage, user, ct);
							continue;
						}
						else
						{
							if (isSmall)
							{
								await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
									$"Executing direct call to server '{server.Id}' so it executes its own printer discovery...",
									nameof(ScanForNewQueuesMasterCommand), (int)MessageType.Information, ct);
							}

							await ScanOtherNetwork(operationId, server, overrideRanges, ignoredSubnetTags, printTestPage,
								user, ct);
						}
					}
					catch (Exception ex)
					{
						await Watchdoc.WmpsOperationService.WriteLogAsync(operationId,
							$"An unexpected exception occured while scaning network for server '{server.Id}'. Uri: '{server.Uri}'. Error was: '{ex.Message}'",
							nameof(ScanForNewQueuesMasterCommand), (int)MessageType.Error, ct);
					}
				}
			}

			return (operationId, true, null);
		}

		private (bool, string) IsMasterOrSingle()
		{
			if (!(Watchdoc.Server is MemberServer server))
			{
				return (true, null);
			}

			if (server.IsDomainMaster)
			{
				return (true, null);
			}

			var master = server
				.DomainController
				.Masters[0]
				.Uri
				.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);
			return (false, master.Replace("dummy", "https"));
		}

		/// <summary>
		/// Returns (started, message). Every failure path goes through Returns, which logs a
		/// failure on the operation and yields false, and success goes through ReturnsSuccess.
		/// Success means StartScanningAsync did not throw; discovered printers and the end of the
		/// scan are reported later through the callbacks.
		/// </summary>
		public async Task<(bool, string)> ScanOwnNetwork(Guid operationId, string[] overideRanges,
			string[] ignoredSubnetTags, PrintTestPageMode printTestPage, string user, CancellationToken ct)
		{
			if (NetworkScanner.Status != ScannerStatus.Idle)
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot start new scan, scan is already pending...");
				return await Returns("Cannot start new scan, scan is already running...");
			}

			// The GeoSite lookup happens only when the server has one assigned; otherwise geoSite
			// stays null.
			var geoSite = Watchdoc.Server.GeoSite != null
				? Watchdoc.GeoSitesManager.GetGeoSite(Watchdoc.Server.GeoSite, false)
				: null;
			// Without a GeoSite, a scan is still allowed when override ranges are given; those
			// ranges then carry a null GeoSite.
			if (geoSite == null)
			{
				if (overideRanges == null || overideRanges.Length <= 0)
				{
					return await Returns("Cannot scan network on this server because no GeoSite has been asigned to this server.");
				}
			}

			var operationIdStr = operationId.ToString();

			List<IpRange> ipRanges;
			// Override ranges replace the GeoSite subnets entirely; the GeoSite, if any, only
			// supplies the ID stored in each range's options.
			if (overideRanges != null && overideRanges.Length > 0)
			{
				try
				{
					await Watchdoc.OperationStarterService.LogInfo(operationIdStr,
						$"Calculating subnet from custom subnets '{string.Join(", ", overideRanges)}'",
						ct,
						nameof(ScanOwnNetwork));
					// Each string is parsed by the IpRange constructor, so one malformed entry
					// throws and aborts the whole list, which the catch turns into a failure
					// result.
					ipRanges =
						overideRanges.Select(r =>
								new IpRange(null, r, new RangeOptions {GeoSite = geoSite?.Id}))
							.ToList();
				}
				catch (Exception ex)
				{
					return await Returns(
						$"Could not construct ip ranges from subnets '{string.Join(", ", overideRanges)}'. Error was: '{ex.Message}'");
				}

				if (ipRanges.Count == 0)
				{
					return await Returns($"Could not construct ip ranges from subnets '{string.Join(", ", overideRanges)}'");
				}
			}
			else
			{
				if (geoSite == null)
				{
					return (await Returns("Cannot scan network on this server because no GeoSite has been asigned to this server."));
				}

				ipRanges = new List<IpRange>();
				try
				{
					// The site's own subnets are collected first, then the subnets of each entry
					// in Children, and each kind is added only when the site allows devices.
					var childrens = geoSite.Children.Values;
					var subnetLog = new List<string>();
					//subnets
					if (geoSite.AllowDevices)
					{
						if (geoSite.Subnets?.Length > 0)
						{
							foreach (var siteSubnet in geoSite.Subnets)
							{
								// A subnet is kept when it has no tags or none of its tags appear
								// in ignoredSubnetTags, compared case-insensitively; e.g. tags
								// ["Guest"] with ignored ["guest"] excludes it.
								if (siteSubnet.Item2 == null || !siteSubnet.Item2.Intersect(ignoredSubnetTags, StringComparer.OrdinalIgnoreCase).Any())
								{
									subnetLog.Add(siteSubnet.Value);
									// Each range records the ID of the site that defined it, which
									// GetLocationId later reads back to set the new queue's
									// location.
									ipRanges.Add(new IpRange(null, siteSubnet.Value,
										new RangeOptions {GeoSite = geoSite.Id}));
								}
							}
						}
					}

					foreach (var children in childrens)
					{
						//subnets
						if (children.AllowDevices)
						{
							if (children.Subnets?.Length > 0)
							{
								foreach (var childSubnet in children.Subnets)
								{
									// Children use the same tag filter, and each child's ranges
									// carry the child's own ID rather than the parent's.
									if (childSubnet.Item2 == null || !childSubnet.Item2.Intersect(ignoredSubnetTags, StringComparer.OrdinalIgnoreCase).Any())
									{
										subnetLog.Add(childSubnet.Value);
										ipRanges.Add(new IpRange(null, childSubnet.Value,
											new RangeOptions {GeoSite = children.Id}));
									}
								}
							}
						}
					}

					// subnetLog grows together with ipRanges, so a count of zero means nothing is
					// left to scan after filtering.
					if (subnetLog.Count == 0)
					{
						return (await Returns($"No subnet defined within location '{geoSite.Name}' (id:'{geoSite.Id}') and its {childrens.Count} childrens."));
					}

					await Watchdoc.OperationStarterService.LogInfo(operationIdStr,
						$"Found subnets '{string.Join(", ", subnetLog)}' from location '{geoSite.Name}' (id:'{geoSite.Id}') and its {childrens.Count} childrens.", ct, nameof(ScanOwnNetwork));
				}
				catch (Exception ex)
				{
					return (await Returns(
						$"An unexpected exception occured while trying to construct ipRanges for subnets defined in Location '{geoSite.Name}' (id:'{geoSite.Id}'). Error was: '{ex.Message}'"));
				}
			}

			Subnet subnet;

			try
			{
				// All collected ranges are combined into one Subnet, whose AddressCount appears in
				// the next log message.
				subnet = new Subnet(ipRanges, null);
			}
			catch (Exception ex)
			{
				return (await Returns(
					$"An unexpected exception occured while trying to construct subnet (Server location '{geoSite?.Name}' (id:'{geoSite?.Id}'). Error was: '{ex.Message}'"));
			}


			await Watchdoc.OperationStarterService.LogInfo(operationIdStr,
				$"Subnet identified successfully. Now starting to scan {subnet.AddressCount} addresses in total...", ct,
				nameof(ScanOwnNetwork));

			try
			{
				// The found callback drops the IP argument and forwards the detected values and
				// range ID. The finish callback passes a null error on success, and both callbacks
				// capture the caller's ct for their logging and queue creation.
				await NetworkScanner.StartScanningAsync(
					subnet,
					(ip, values, rangeId) => PrinterFound(operationIdStr, values, rangeId, printTestPage,
						user, ct),
					null,
					false,
					error => OnFinish(operationId.ToString(), error, ct)
				);
				return (await ReturnsSuccess(
					$"Network scan has been started on '{Watchdoc.ServerId}'. Looking for new printers..."));
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("An error occurred while scanning network for new queues. Error was: '" + ex.Message + "'", ex);
				return (await Returns(ex.Message));
			}

			// Local helpers capture operationId and ct so that every exit writes to the same
			// operation log.
			async Task<(bool, string)> Returns(string message)
			{
				await Watchdoc.OperationStarterService.LogFailure(operationId.ToString(), message, ct,
					nameof(ScanOwnNetwork), true);
				return (false, message);
			}

			async Task<(bool, string)> ReturnsSuccess(string message)
			{
				await Watchdoc.OperationStarterService.LogInfo(operationIdStr, message, ct,
					nameof(ScanOwnNetwork));
				return (true, message);
			}
		}

		/// <summary>
		/// Asks a remote server to scan its own network by posting the discovery options to its
		/// scan-own-network endpoint. A non-success status leaves the response null and logs a
		/// failure, and exceptions are caught and logged so the caller's loop continues.
		/// </summary>
		private async Task ScanOtherNetwork(Guid operationId, ServerDescription server,
			string[] overideRanges, string[] ignoredSubnetTags, PrintTestPageMode printTestPage, string user,
			CancellationToken ct)
		{
			var options = new OwnNetworkDiscoveryRequest
			{
				Ranges = overideRanges,
				BlackList = ignoredSubnetTags,
				PrintTestPageMode = printTestPage
			};

			var op = operationId.ToString();
			try
			{
				JsonObject response;

				using (var client =
					Watchdoc.QueueInstallerService.CreateWebClient(server.Uri, 300,
						300, 300))
				{
					var fullUrl = GenerateScanOtherNetworkurl(operationId, user);
					if (Sioux.IsInfo)
						Sioux.Info(
							$"Sending request to server '{server.Id}', in order to scan network locally. url: '{fullUrl}', Verb: 'POST'");

					var result = await client.PostJsonAsync(fullUrl, options, ct);

					if (result.Response.IsSuccessStatusCode)
					{
						if (Sioux.IsInfo)
							Sioux.Debug(
								$"server: '{server.Id}' successfully called to scan network locally.");
						// The body is read as JSON whose "success" and "reason" fields are logged
						// below.
						response = (JsonObject) result.Response.GetBodyAsJson();
					}
					else
					{
						response = null;
						if (Sioux.IsError)
							Sioux.Error(
								$"An error occurred while contacting server: '{server.Id}' in order to scan network locally. Status code is: '{result.Response.StatusCode}' error is: '{result.Response.ReasonPhrase}'");
					}
				}

				if (response != null)
				{
					await Watchdoc.OperationStarterService.LogInfo(op,
						$"Scan started on '{server.Id}': {response.Get<bool>("success")}. {response.Get<string>("reason")}", ct, nameof(ScanOtherNetwork));
				}

				if (response == null)
				{
					await Watchdoc.OperationStarterService.LogFailure(op,
						$"Error: Did not receive any response data from '{server.Id}'",
						ct, nameof(ScanOtherNetwork), true);
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
					Sioux.Error(
						$"An unexpected exception occurred while contacting server: '{server.Id}' in order to scan network locally. Error was: '{ex.Message}'",
						ex);

				await Watchdoc.OperationStarterService.LogFailure(op,
					$"An unexpected exception occurred while contacting server: '{server.Id}' in order to scan network locally. Error was: '{ex.Message}'",
					ct, nameof(ScanOtherNetwork), true);
			}
		}

		public ScannerStatus GetCurrentScanStatus()
		{
			return NetworkScanner.Status;
		}

		/// <summary>
		/// A null error is treated as success; any other value is logged as a failed discovery on
		/// this server.
		/// </summary>
		private async Task OnFinish(string operationId, string error, CancellationToken ct)
		{
			if (error == null)
				await Watchdoc.OperationStarterService.LogInfo(operationId, "PRINTER DISCOVERY COMPLETED SUCCESSFULLY.",
					ct, nameof(ScanOwnNetwork), true);
			else
				await Watchdoc.OperationStarterService.LogFailure(operationId,
					$"Printer discovery failed on server '{Watchdoc.ServerId}'. Error was: '{error}'.",
					ct, nameof(ScanOwnNetwork), true);
		}

		/// <summary>
		/// Runs once per device the scanner reports. It drops hosts that ShouldCreate rejects,
		/// builds a create-queue request targeting this server, and either starts creation locally
		/// (standalone or master) or posts the request to the master.
		/// </summary>
		private async Task PrinterFound(string operationId, DetectedHostValues printer, string rangeId,
			PrintTestPageMode printTestPage, string user, CancellationToken ct)
		{
			if (!ShouldCreate(printer))
			{
				return;
			}

			await Watchdoc.OperationStarterService.LogInfo(operationId,
				$"Printer found [Address:'{printer.Ip}' Model:'{printer.Model}'] - Target install: '{Watchdoc.ServerId}'.", ct,
				nameof(ScanOwnNetwork));

			//@ STEP 1 - Determine if i'm on same server ?
			var (isMasterOrSingle, masterUri) = IsMasterOrSingle();

			// ServerId is this server even when the request goes to the master, so the queue
			// targets this server. The name "PRT" is used with a numeric suffix, and the location
			// comes from the range the printer was found in.
			var printerData = new CreateQueueRequest
			{
				Id = null,
				Ip = printer.Ip,
				Location = GetLocationId(printer),
				WindowsLocation = null,
				Pool = null,
				Group = null,
				WesId = null,
				IsShared = false,
				Tags = new string[0],
				IsVirtual = false,
				Model = printer.Model,
				ConfigFile = null,
				PrinterName = "PRT",
				Seed = null,
				ServerId = Watchdoc.ServerId,
				PrintTestPageMode = printTestPage,
				Protocol = SendSpoolProtocol.RawTCPIP,
				LprName = null,
				IsColor = null,
				IsDuplex = null,
				DataType = null,
				ClientSideRendering = null,
				Comment = null,
				Vendor = printer.Vendor,
				ModelName = printer.Model,
				SerialNumber = printer.SerialNumber,
				MacAddress = printer.MacAddress,
				IsNameWithNumberSuffix = true
			};

			// Local creation takes two steps: StartCreateQueueOperation registers a sub-operation
			// and returns its parameters, and only when no error text comes back does
			// CreateQueueMasterCommand install the queue.
			if (isMasterOrSingle)
			{
				await Watchdoc.OperationStarterService.LogInfo(operationId,
					"Starting Create printer operation locally", ct,
					nameof(ScanOwnNetwork));

				// detected printer is on the same watchdoc server.
				// kind of fast case. We can invoke the API directly
				var (createQueueParams, error) =
					await Watchdoc.QueueInstallerService.StartCreateQueueOperation(
						printerData, ct, user);

				if (string.IsNullOrEmpty(error))
				{
					await Watchdoc.OperationStarterService.LogInfo(operationId,
						$"Sub-operation created successfully. See create printer operation for printer '{createQueueParams.Printer.PrinterName}' for specific informations. (op: {createQueueParams.OperationId}')",
						ct, nameof(ScanOwnNetwork));

					// Actually install queues
					await Watchdoc.QueueInstallerService.CreateQueueMasterCommand(createQueueParams, ct);
				}
				else
				{
					await Watchdoc.OperationStarterService.LogFailure(operationId,
						$"Could not start create operation for printer '{printer.Model}'. Error was: '{error}'",
						ct,
						nameof(ScanOwnNetwork));
				}
			}
			else
			{
				//@ STEP 2 - Send request to master
				try
				{
					JsonObject response;
					// Declared outside the using block so the status code is still available for
					// the failure message after the client is disposed.
					HttpStatusCode statusCode;
					using (var client =
						Watchdoc.QueueInstallerService.CreateWebClient(masterUri, 300,
							300, 300))
					{
						var fullUrl = GenerateCreatePrinterMasterCommandUrl(user);
						if (Sioux.IsInfo)
							Sioux.Info(
								$"Sending request to master, in order to create operation (on Master) and create queue locally (on '{Watchdoc.ServerId}'). Master Uri: '{masterUri}', url: '{fullUrl}', Verb: 'POST'");

						var result =
							await client.PostJsonAsync(fullUrl, printerData, ct);

						statusCode = result.Response.StatusCode;
						if (result.Response.IsSuccessStatusCode)
						{
							if (Sioux.IsInfo)
								Sioux.Debug(
									$"server: '{masterUri}' successfully called to start create printer operation.");
							response = (JsonObject) result.Response.GetBodyAsJson();
						}
						else
						{
							response = null;
							if (Sioux.IsError)
								Sioux.Error(
									$"An error occurred while contacting server: '{masterUri}' in order to create operation (on Master) and create queue locally (on '{Watchdoc.ServerId}'). Status code is: '{result.Response.StatusCode}' error is: '{result.Response.ReasonPhrase}'");
						}
					}

					// The master's JSON reply is expected to hold "TaskId" and "Error"; both stay
					// null when the call failed.
					var subOperation = response?.Get<string>("TaskId");
					var error = response?.Get<string>("Error");

					// The three checks are independent, so a reply with an Error and no TaskId
					// logs two failures, while success is logged only when a TaskId is present and
					// Error is null.
					if (error != null)
					{
						await Watchdoc.OperationStarterService.LogFailure(operationId,
							$"🖨+ Create printing queue operation failed [Address:'{printer.Ip}' Model:'{printer.Model}'] - Reason: '{error}'",
							ct, nameof(ScanOwnNetwork));
					}

					if (response == null || subOperation == null)
					{
						await Watchdoc.OperationStarterService.LogFailure(operationId,
							$"An error occurred while contacting server: '{masterUri}' in order to create operation (on Master) and create queue locally (on '{Watchdoc.ServerId}'). Status Code: {statusCode}",
							ct, nameof(ScanOwnNetwork));
					}

					if (response != null && subOperation != null && error == null)
						await Watchdoc.OperationStarterService.LogInfo(operationId,
							$"🖨+ CREATE PRINTING QUEUE OPERATION STARTED [Address:'{printer.Ip}' Model:'{printer.Model}'].",
							ct, nameof(ScanOwnNetwork));
				}
				catch (Exception ex)
				{
					if (Sioux.IsError)
						Sioux.Error(
							$"An unexpected exception occurred while contacting server: '{masterUri}' in order to create operation, and create a printer locally (on '{Watchdoc.ServerId}'). Error was: '{ex.Message}'",
							ex);

					await Watchdoc.OperationStarterService.LogFailure(operationId,
						$"An unexpected exception occurred while contacting server: '{masterUri}' in order to create operation, and create a printer locally (on '{Watchdoc.ServerId}'). Error was: '{ex.Message}'"
						, ct, nameof(ScanOwnNetwork));
				}
			}
		}

		/// <summary>
		/// Compares the found printer with every physical queue, each given a fresh random ID and
		/// its Brand as both Vendor and ProductVendor. No possible match means create; exactly one
		/// IsSameHost match means skip; otherwise it creates only when TryFindMatchingHost finds no
		/// match among the candidates.
		/// </summary>
		private bool ShouldCreate(DetectedHostValues printer)
		{
			var printerIdentity = new HostIdentity
			{
				Id = printer.Id,
				IpAddress = printer.Ip,
				MacAddress = printer.MacAddress,
				ModelId = printer.Model,
				Vendor = printer.Vendor,
				ProductVendor = printer.ProductVendor,
				SerialNb = printer.SerialNumber
			};

			//@ Get all printer queues...
			var queues = Watchdoc.EnumPrinterQueues<PhysicalQueue>()
				.Select(q => new HostIdentity
				{
					Id = Guid.NewGuid(),
					IpAddress = q.IpAddress,
					MacAddress = q.MacAddress,
					ModelId = q.Model,
					ProductVendor = q.Brand,
					Vendor = q.Brand,
					SerialNb = q.SerialNumber
				});

			//@ Filter by printers that could be same host...
			var couldBeSameHost = queues.Where(h => h.CouldBeSameHost(printerIdentity)).ToList();
			if (couldBeSameHost.Count == 0)
			{
				// There is no other printer that is same host as found printer
				return true;
			}

			// e.g. two candidates pass CouldBeSameHost and one of them passes IsSameHost, so the
			// printer is skipped; with zero or two IsSameHost matches the decision falls to
			// TryFindMatchingHost.
			var lightIdentical = couldBeSameHost.Where(h => h.IsSameHost(printerIdentity)).ToList();
			if (lightIdentical.Count == 1)
			{
				// There is only one printer that is maybe same host as ourself
				return false;
			}

			// Create the new printer only if no other printer could be a matching host
			return !printerIdentity.TryFindMatchingHost(couldBeSameHost, true, out _);
		}

		/// <summary>
		/// Hashes vendor, model, serial number and MAC address joined with colons using 32-bit
		/// FNV-1; null fields join as empty strings, so "V:M::" results when serial and MAC are
		/// null.
		/// </summary>
		private int ComputeSeedForPriner(DetectedHostValues printer)
		{
			var crc = Fnv1Hash32.FromString(
				printer.Vendor +
				":" +
				printer.Model +
				":" +
				printer.SerialNumber + ":" + 
				printer.MacAddress);

			return (int) crc;
		}


		/// <summary>
		/// Reads the IpRange the scanner attached to the detected values under "temp.iprange" and
		/// returns its GeoSite, which ScanOwnNetwork supplied through each range's options.
		/// </summary>
		private string GetLocationId(DetectedHostValues printer)
		{
			var ipRange = printer.Get<IpRange>("temp.iprange");
			return ipRange.GeoSite;
		}

		/// <summary>
		/// Builds the master's createprinter URL under /api/2.0/pnp, passing the user as the
		/// anonymous-object value.
		/// </summary>
		private string GenerateCreatePrinterMasterCommandUrl(string user)
		{
			return UrlUtility.GenerateUrl(
				"/api/2.0/pnp",
				"createprinter",
				new
				{
					user
				});
		}

		/// <summary>
		/// Builds the remote scan-own-network URL under /api/2.0/pnp, passing the operation ID and
		/// user so the remote scan logs to the same operation.
		/// </summary>
		private string GenerateScanOtherNetworkurl(Guid operationId, string user)
		{
			return UrlUtility.GenerateUrl(
				"/api/2.0/pnp",
				"scan-own-network",
				new
				{
					operationId,
					user
				});
		}
	}
}
