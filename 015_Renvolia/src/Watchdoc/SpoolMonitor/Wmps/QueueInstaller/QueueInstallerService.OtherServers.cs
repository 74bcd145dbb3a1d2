/*
 * Lets a master or single server fetch data from other print servers, push queue operations to
 * them, and report progress back. Each remote call first checks IsServerValidTarget. It then
 * resolves the target through GetServer, which can pick a random reachable server and pings it,
 * and talks to it over a DspWebClient from CreateWebClient, or through the mailbox service when
 * mailbox mode is on. The fetch methods turn validation, lookup and transport failures into
 * entries of an Errors list on the object they return. The create and light-modify pushes record
 * failures in the operation log and mark the operation failed. Feedback messages are numbered by a
 * shared PowerShellFeedbackCounter and go to the master first, falling back to the local feedback
 * handler.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller
{
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows;
	using Renvolia.Serialization.Json;
	using Renvolia.Web;
	using Renvolia.Web.Client;
	using System;
	using System.Collections.Generic;
	using System.Management.Automation;
	using System.Net;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Linq;
	using Renvolia.Printing;
	using Renvolia.InfParser;

	public partial class QueueInstallerService
	{
		#region Private Methods 

		/// <summary>
		/// Fetches a model copy of queue id from server serverId. Validation and lookup failures
		/// return at once with a single message in Errors. In mailbox mode the reply of an indirect
		/// get is returned as is; otherwise an HTTP GET on the model-copy route replaces the empty
		/// result with the remote one. Exceptions, non-success statuses and empty bodies each end
		/// as one extra entry in Errors rather than as a thrown exception.
		/// </summary>
		private async Task<CreateModelVM> GetModelCopyFromQueueOnOtherServer(string id, string serverId, CancellationToken ct)
		{
			// Errors is created up front so every early return and the final Add below have a list
			// to write to.
			var result = new CreateModelVM { Errors = new List<string>() };

			// Only a master or single server may relay this request; a slave gets false plus its
			// master's URI, which is not used here.
			var (isOk, error) = this.IsServerValidTarget();
			if (!isOk)
			{
				const string noMasterServerError = "This server '{0}' is not master or single. Cannot handle {1} request on printer '{2}' server '{3}'";
				var possibleError = string.Format(noMasterServerError, Watchdoc.ServerId, "GetModelCopyFromQueueOnOtherServer", id, serverId);
				if (Sioux.IsError) { Sioux.Error(possibleError); }

				result.Errors.Add(possibleError);
				return result;
			}

			// Outside mailbox mode GetServer also pings the target, so an unreachable server
			// arrives here as possibleError2 and stops the request.
			var (receipptServer, serverUri, possibleError2) = await this.GetServer(serverId);
			if (possibleError2 != null)
			{
				var serverError = string.Format("An error occurred while trying to get server from its id: '{0}' in order to get queue (id:'{1}';serverId:'{2}'), Error was: '{3}'", serverId, id, serverId, possibleError2);

				if (Sioux.IsError) { Sioux.Error(serverError); }
				result.Errors.Add(serverError);
				return result;
			}

			var hostUri = receipptServer.Uri;

			string possibleError3 = null;
			try
			{
				// In mailbox mode CreateWebClient refuses to build a client on a master or single
				// server, so the request has to travel through the mailbox service instead of
				// HTTP.
				if (Watchdoc.MailBoxService.IsModeMailbox)
				{
					// The operation id is new for each call; the queue id travels as the Id field
					// of the JSON payload.
					Guid operationId = Guid.NewGuid();
					JsonObject data = new JsonObject
					{
						{ "Id", JsonValue.FromValue(id) }
					};

					var jsonResult = await this.Watchdoc.MailBoxService.IndirectGet(operationId.ToString(), serverId, Const.OP_GET_SAVE_AS_TEMPLATE_VM, null, data, ct);

					if (jsonResult == null)
					{ throw new InvalidOperationException("Unexpected null Indirect Get Result in order to get printer template from printer on other server"); }

					return jsonResult.As<CreateModelVM>();
				}
				else
				{
					using (var client = CreateWebClient(hostUri))
					{
						var url = this.GenerateGetUpdateModelFromQueueOnTargetServerUrl(id, serverId);

						if (Sioux.IsInfo)
						{ Sioux.Info(String.Format("Sending request to {0} on server target '{1}' url: '{2}' Verb: 'GET'", "GetModelCopyFromQueueOnOtherServer", serverId, url)); }

						var response = await client.GetJsonAsync(url, ct);

						if (response.Response.IsSuccessStatusCode)
						{
							if (Sioux.IsInfo)
							{ Sioux.Debug(String.Format("server: '{0}' successfully called to create {1} on this server.", serverId, "GetModelCopyFromQueueOnOtherServer")); }

							// A body that is not a JSON object, or one that does not map to
							// CreateModelVM, leaves the copy null and falls into the missing-body
							// error below.
							var serverCopyFromOther = response.Response.GetBodyAsJson() as JsonObject;

							var assertServerCopyFromOther = serverCopyFromOther?.As<CreateModelVM>();

							if (assertServerCopyFromOther != null)
							{
								result = assertServerCopyFromOther;

								// The remote object may arrive without an Errors list; one is
								// created so the Add after the try block cannot hit null.
								if (result.Errors == null)
								{
									result.Errors = new List<string>();
								}

							}
							else
							{
								possibleError3 = String.Format("Query ({0}' was successfull on server '{1}' but body is missing in query response.", url, serverId);
							}
						}
						else
						{
							possibleError3 = String.Format("An error occurred while contacting server: '{0}' in order to {1} (id:'{2}'serverId:'{3}'). Status code is: '{4}' error is: '{5}'", serverId, "GetModelCopyFromQueueOnOtherServer", id, serverId, response.Response.StatusCode, response.Response.ReasonPhrase);

							if (Sioux.IsError)
							{ Sioux.Error(possibleError3); }
						}
					}
				}
			}
			catch (Exception e)
			{
				// Exceptions from either branch land here, including the InvalidOperationException
				// raised for a null indirect result, and become a message instead of propagating.
				possibleError3 = String.Format("An error occurred while contacting server: '{0}' in order to {1} (id:'{2}'serverId:'{3}'), error is: '{4}'", serverId, "GetModelCopyFromQueueOnOtherServer", id, serverId, e.Message);

				if (Sioux.IsError)
				{ Sioux.Error(possibleError3, e); }
			}

			// possibleError3 is set at most once per call, so the list gains at most one message
			// on top of what the remote server sent.
			if (possibleError3 != null)
			{
				result.Errors.Add(possibleError3);
			}

			return result;
		}

		/// <summary>
		/// Builds the queue configuration lists (groups, pools, tags, WES data) for server serverId
		/// by asking that server over HTTP. The default PnP config comes from this server, and
		/// remote errors are merged into the local Errors list. There is no mailbox branch: in
		/// mailbox mode the validity check passes, so CreateWebClient throws and the exception
		/// becomes an entry in Errors.
		/// </summary>
		private async Task<QueuesConfigs> GetQueuesConfigsOnOtherServer(string serverId, CancellationToken ct)
		{
			// DefaultQueuePnpConfig is filled locally and is not overwritten from the remote
			// reply, unlike the fields copied further down.
			var result = new QueuesConfigs
			{
				DefaultQueuePnpConfig = this.GetDefaultPnpConfig(),
				Errors = new List<string>(),
			};

			var (isOk, error) = this.IsServerValidTarget();
			if (!isOk)
			{
				var possibleError = string.Format("This server '{0}' is not master or single. Cannot handle {1} request on server '{2}'", Watchdoc.ServerId, "GetQueuesConfigsOnOtherServer", serverId);
				if (Sioux.IsError)
				{
					Sioux.Error(possibleError);
				}

				result.Errors.Add(possibleError);
				return result;
			}

			var (receipptServer, serverUri, possibleError2) = await this.GetServer(serverId);
			if (possibleError2 != null)
			{
				var serverError = String.Format("An error occurred while trying to {0} from server id: '{1}'. Error was: '{2}'", "GetQueuesConfigsOnOtherServer", serverId, possibleError2);

				if (Sioux.IsError) { Sioux.Error(serverError); }
				result.Errors.Add(serverError);
				return result;
			}

			var hostUri = receipptServer.Uri;

			string possibleError3 = null;
			try
			{
				using (var client = CreateWebClient(hostUri))
				{
					var url = this.GenerateGetQueuesConfigsOnTargetServerUrl(serverId);

					if (Sioux.IsInfo)
					{ Sioux.Info(String.Format("Sending request to {0} on server target '{1}' url: '{2}' Verb: 'GET'", "GetQueuesConfigs", serverId, url)); }

					var response = await client.GetJsonAsync(url, ct);

					if (response.Response.IsSuccessStatusCode)
					{
						if (Sioux.IsInfo)
						{ Sioux.Debug(String.Format("server: '{0}' successfully called to {1} on this server.", serverId, "GetQueuesConfigs")); }

						var serverQueueConfig = response.Response.GetBodyAsJson() as JsonObject;

						var assertServerQueueConfig = serverQueueConfig?.As<QueuesConfigs>();

						if (assertServerQueueConfig != null)
						{
							// Errors reported by the remote server are appended to the local list,
							// so a transport message added later sits after them.
							if (assertServerQueueConfig.Errors != null)
							{
								result.Errors.AddRange(assertServerQueueConfig.Errors);
							}

							// Only these five fields are taken from the reply; anything else in
							// the remote QueuesConfigs is dropped.
							result.Groups = assertServerQueueConfig.Groups;
							result.Pools = assertServerQueueConfig.Pools;
							result.SuggestedTags = assertServerQueueConfig.SuggestedTags;
							result.WesInstanceTypes = assertServerQueueConfig.WesInstanceTypes;
							result.Weses = assertServerQueueConfig.Weses;
						}
						else
						{
							possibleError3 = String.Format("Query (" + url + "' was successfull on server '{0}' but body is missing in query response.", serverId);
						}
					}
					else
					{
						possibleError3 = String.Format("An error occurred while contacting server: '{0}' in order to {1} on server:'{2}'). Status code is: '{3}' error is: '{4}'", serverId, "GetQueuesConfigs", serverId, response.Response.StatusCode, response.Response.ReasonPhrase);

						if (Sioux.IsError)
						{ Sioux.Error(possibleError3); }
					}
				}
			}
			catch (Exception e)
			{
				possibleError3 = String.Format("An error occurred while contacting server: '{0}' in order to {1}, error is: '{2}'", serverId, "GetQueuesConfigs", e.Message);
				if (Sioux.IsError)
				{
					Sioux.Error(possibleError3, e);
				}
			}

			if (possibleError3 != null)
			{
				result.Errors.Add(possibleError3);
			}

			return result;
		}

		/// <summary>
		/// Gets informations on installed queue and set the feedback. 
		/// </summary>
		/// <param name="name">Printer name on the system</param>
		/// <param name="feedbackCounter">Feedback counter to give accurate index for ps log feedback.</param>
		/// <param name="ct">Cancellation token if request is cancelled.</param>
		/// <returns>Printer information with all system settings, or null if the queue is not installed.</returns>
		private async Task<IPrinterInfo> GetInstalledQueue(Guid operationId, string name, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			// All three feedback calls in this method use progress 0; each draws its index from
			// feedbackCounter through SendFeedback, which keeps their order in the PowerShell log.
			await this.SendFeedback(string.Format("Getting printer (Name: '{0}') installed on this server '{1}' ...", name, this.Watchdoc.Server.Id), 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
			// A null from WinApi.GetPrinter means the queue is not installed locally, and that
			// null is passed on to the caller.
			IPrinterInfo winPrinter = this.WinApi.GetPrinter(name);
			if (winPrinter == null)
			{
				await this.SendFeedback(string.Format("This queue is not physically installed."), 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
			}
			else
			{
				await this.SendFeedback(string.Format("This queue  is installed."), 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
			}

			return winPrinter;
		}

		/// <summary>
		/// Gets informations on Watchdoc queue configuration and set the feedback.
		/// </summary>
		/// <param name="id">Queue id.</param>
		/// <param name="feedbackCounter">Feedback counter to give accurate index for ps log feedback.</param>
		/// <param name="ct">Cancellation token if request is cancelled.</param>
		/// <returns>Printer configuration of queue from Watchdoc Settings.</returns>
		private async Task<PrinterQueue> GetWatchdocQueue(Guid operationId, string id, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			await this.SendFeedback(string.Format("Getting watchdoc queue of id '{0}' on this server: '{1}'...", id, this.Watchdoc.ServerId), 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
			// Looks the queue up by id in the Watchdoc configuration; a null result means the id
			// is unknown and is returned to the caller unchanged.
			PrinterQueue queue = this.Watchdoc.GetQueue(id, false);
			if (queue == null)
			{
				await this.SendFeedback(string.Format("This queue is not on Watchdoc."), 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
			}
			else
			{
				await this.SendFeedback(string.Format("This queue is in watchdoc. Name: '{0}'", queue.Name), 0, FeedbackType.CreateQueueInformation, operationId, feedbackCounter, ct);
			}

			return queue;
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Nice URLs for the target server
		/// </summary>
		public static string GeneratePingUrl()
		{
			// The ping route takes no query arguments; PingRemoteServer issues a GET on it.
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "ping", null);
		}

		/// <summary>
		/// The operation id and the user name go into the query string, so the target receives the
		/// operation id alongside the posted parameters; CreateQueueOnOtherServer passes "PnP" as
		/// the user.
		/// </summary>
		public static string GenerateCreatePrinterOnTargetServerUrl(Guid operationId, string userName)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "createprinter-on-this-server", new { operationId, user = userName });
		}

		/// <summary>
		/// Same shape as the create URL but on the light-modify route;
		/// ModifyQueueLightOnOtherServer posts to it with user "PnP".
		/// </summary>
		public static string GenerateLightModifyPrinterOnTargetServerUrl(Guid operationId, string userName)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "light-modify-printer-on-this-server", new { operationId, user = userName });
		}

		private string GenerateDeletePrinterOnTargetServerUrl(Guid operationId, string userName)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "deleteprinter-on-this-server", new { operationId, user = userName });
		}

		/// <summary>
		/// Carries both the queue id and the server id; GetModelCopyFromQueueOnOtherServer sends it
		/// to the server resolved from that same serverId.
		/// </summary>
		private string GenerateGetUpdateModelFromQueueOnTargetServerUrl(string id, string serverId)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "model-copy", new { id, serverId });
		}

		private string GenerateGetPrinterViewModelOnTargetServerUrl(string id, string serverId)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "printer-vm", new { id, serverId });
		}

		private string GenerateGetQueuesConfigsOnTargetServerUrl(string serverId)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "queues-configs", new { serverId });
		}

		private string GenerateGetDatFileFromPrinterOnTargetServerUrl(string printerName)
		{
			return UrlUtility.GenerateUrl("/api/2.0/pnp", "getdatfilefromprinter-on-this-server", new { printerName });
		}

		/// <summary>
		/// Unlike the other routes here, operation feedback lives under API version 1.0.
		/// </summary>
		public static string GenerateSendPowershellFeedbackUrl(Guid operationId)
		{
			return UrlUtility.GenerateUrl("/api/1.0/pnp", "operation-feedback", new { operationId });
		}

		/// <summary>
		/// Creates a DspWebClient.
		/// </summary>
		/// <param name="uri">Host.</param>
		/// <param name="ctimeout">Connection Timeout in sec.</param>
		/// <param name="utimeout">Download timeout in sec.</param>
		/// <param name="rtimeout">Request timeout in sec.</param>
		public DspWebClient CreateWebClient(string uri, int ctimeout = 300, int utimeout = 300, int rtimeout = 300)
		{
			// In mailbox mode a master or single server may not open direct connections, so the
			// call fails before any client exists. A slave in mailbox mode still gets a client.
			if (Watchdoc.MailBoxService.IsModeMailbox && IsServerValidTarget().isOk)
			{ throw new InvalidOperationException("[Mode MailBox] Detected illegal call attempt from Master to '" + uri + "'."); }

			// 5 is the fallback passed to each lookup when the setting is absent; these values
			// form a base that the arguments add to.
			int connectionTimeout = Renvolia.Configuration.Config.GetInt("rest/connection-timeout", 5);
			int uploadTimeout = Renvolia.Configuration.Config.GetInt("rest/upload-timeout", 5);
			int requestTimeout = Renvolia.Configuration.Config.GetInt("rest/request-timeout", 5);
			bool KeepAlive = Renvolia.Configuration.Config.GetBoolean("rest/keep-alive", false);

			// A positive argument is added to the configured base rather than replacing it. With
			// the default 300 and no setting, the connection timeout is 300 + 5 = 305 seconds.
			// Zero or a negative argument keeps the configured value alone.
			if (ctimeout > 0)
			{ connectionTimeout = ctimeout + connectionTimeout; }
			if (utimeout > 0)
			{ uploadTimeout = utimeout + uploadTimeout; }
			if (rtimeout > 0)
			{ requestTimeout = rtimeout + requestTimeout; }

			try
			{
				var client = new DspWebClient(uri);
				client.ConnectionTimeout = TimeSpan.FromSeconds(connectionTimeout);
				client.UploadTimeout = TimeSpan.FromSeconds(uploadTimeout);
				client.RequestTimeout = TimeSpan.FromSeconds(requestTimeout);
				client.UserAgent = "WmpsQueueService/" + KTL.GetAssemblyVersion(typeof(WmpsQueueService));
				client.KeepAlive = KeepAlive;

				// Every request sent by this client gets the same fixed Plain authorization
				// header, set by this handler.
				client.AuthenticationHandler = (query, ct) => { query.Request.Authorization = "Plain ID=\"SUPERVISION_ADMIN\" PWD=\"<SUPERVISION_ADMIN_PASSWORD>\""; };
				// SSL protocols follow the server-wide setting, so every client built here
				// negotiates the same protocol set.
				client.SecureProtocols = this.Watchdoc.ServerSslProtocols;
				return client;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Errors for which IsFatalError is true bypass this block. Other construction
				// failures are logged with the host and rethrown unchanged.
				if (Sioux.IsError)
				{
					Sioux.Error(string.Format("An error occurred while trying to create the DspWebClient for host Uri '{0}'", uri), e);
				}

				throw;
			}
		}

		/// <summary>
		/// Check if context this server is a master or a single server.
		/// </summary>
		/// <returns>False if this server is a slave, the master's ip if it can be found.</returns>
		public (bool isOk, string error) IsServerValidTarget()
		{
			// A server that is not a MemberServer counts as a single server and always qualifies.
			if (this.Watchdoc.Server is MemberServer server)
			{
				if (server.IsDomainMaster)
				{
					return (true, null);
				}
				else
				{
					// For a slave, the error slot carries the first master's scheme-and-server URI
					// instead of a message, with any "dummy" text replaced by "https". Masters
					// needs at least one entry here, or the index throws.
					string masterUri = server.DomainController.Masters[0].Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);
					return (false, masterUri.Replace("dummy", "https"));

				}
			}
			else
			{
				return (true, null);
			}
		}

		/// <summary>
		/// Resolves serverId to a ServerDescription and its URI from the mailbox or WMPS
		/// dispatcher, depending on mode. The literal "First available" picks a reachable server at
		/// random, and a seed makes that pick repeatable; any other value is looked up directly.
		/// Outside mailbox mode the chosen server is pinged with a 4-second limit. A failed ping
		/// still returns the server and URI, but with an error set.
		/// </summary>
		public async Task<(ServerDescription receiptServer, string Uri, string possibleError)> GetServer(string serverId, int? seed = null, string printerIp = null)
		{
			ServerDescription receiptServer = null;
			string serverUri = null;

			var writableDispatcher = Watchdoc.MailBoxService.IsModeMailbox ? Watchdoc.MailboxServersDispatcher : Watchdoc.WmpsServersDispatcher;

			// This is an exact, case-sensitive match on the literal; any other string is treated
			// as a server id.
			if (serverId == "First available")
			{
				var servers = writableDispatcher.GetServers();
				var availableServer = await GetAvailableServer(seed, servers);

				if (availableServer == null)
				{
					return (null, null, "No available server.");
				}

				serverId = availableServer.Id;
				// The ServerDescription is built from the slave view, copying only id, name and
				// absolute URI.
				receiptServer = new ServerDescription
				{
					Id = availableServer.Id,
					Name = availableServer.Name,
					Uri = availableServer.Uri.AbsoluteUri
				};

				serverUri = receiptServer.Uri;
			}
			else
			{
				receiptServer = writableDispatcher.GetServer(serverId);
				if (receiptServer != null)
				{
					serverUri = receiptServer.Uri;
				}
				else
				{
					return (null, null, "No server of this id was found on WmpsOrganisation.");
				}
			}

			string printerOnProperPrintServerError = null;

			if (receiptServer != null && Watchdoc.MailBoxService.IsModeMailbox == false)
			{
				// The new token source gives this ping 4 seconds on its own, since GetServer takes
				// no caller token.
				if (await PingRemoteServer(serverUri, new CancellationTokenSource(TimeSpan.FromSeconds(4)).Token) == false)
				{
					printerOnProperPrintServerError = string.Format("Could not contact server which is supposed to be able to handle this printer by its ip.");

					if (Sioux.IsError) { Sioux.Error(printerOnProperPrintServerError); }
				}
				else
				{
					// printerIp is only used in this log line and may be null.
					if (Sioux.IsInfo) { Sioux.Info("The ip (" + printerIp + ") of destination printer was found on the destination server: '" + serverId + "', URI: '" + serverUri + "'"); }
				}
			}

			return (receiptServer, serverUri, printerOnProperPrintServerError);
		}

		/// <summary>
		/// Picks a reachable server by walking the list in a circle from a random start index. With
		/// 3 servers and start 2, it tries 2, wraps to 0, then 1, and on coming back to 2 tries it
		/// once more and stops. It returns null if none answered. In mailbox mode the first
		/// candidate is accepted without a ping.
		/// </summary>
		private async Task<IDomainSlaveView> GetAvailableServer(int? seed, IList<IDomainSlaveView> servers)
		{
			// A null or empty list returns null at once, which GetServer reports as "No available
			// server.".
			if (servers == null || servers.Count == 0) { return null; }

			// A given seed yields the same start index for the same list size.
			var rand = seed == null ? new Random() : new Random((int)seed);

			var firstCandidateIndex = rand.Next(0, servers.Count);
			int candidateIndex = firstCandidateIndex;

			bool firstTry = true;
			bool found = false;
			bool triedEverything = false;
			while (!found && !triedEverything)
			{
				// Wraps the index after the last server so the walk continues from the start of
				// the list.
				if (candidateIndex == servers.Count)
				{
					candidateIndex = 0;
				}

				// triedEverything becomes true only when a later pass lands on the first index
				// again. The candidate at that index is still checked in this iteration before the
				// loop ends.
				triedEverything = !firstTry && (candidateIndex == firstCandidateIndex);
				firstTry = false;

				var candidate = servers[candidateIndex];

				//In mailbox we cannot ping. If we are in query mode, we do not want to ping server state which is only external.
				found = Watchdoc.MailBoxService.IsModeMailbox || await PingRemoteServer(candidate.Uri.AbsoluteUri, new CancellationTokenSource(TimeSpan.FromSeconds(4)).Token);

				if (!found && Sioux.IsWarning)
				{
					Sioux.Warning($"Could not ping server of name: '{candidate.Name}' Address: '{candidate.Dns}'. Absolute Uri: '{candidate.Uri.AbsoluteUri}'");
				}

				if (!found)
				{
					candidateIndex++;
				}
			}

			// On success candidateIndex still points at the server that answered, because it is
			// only incremented on failure.
			return found ? servers[candidateIndex] : null;
		}

		/// <summary>
		/// Create a new printer.
		/// </summary>
		public async Task CreateQueueOnThisServer(CreateQueueParams createQueueParameters, CancellationToken ct)
		{
			// One counter serves this whole creation, shared by DoCreateQueueOnThisServer and the
			// failure messages below.
			PowerShellFeedbackCounter feedbackCounter = new PowerShellFeedbackCounter();

			try
			{
				await this.DoCreateQueueOnThisServer(createQueueParameters, feedbackCounter, ct);
			}
			catch (Exception e)
			{
				if (Sioux.IsError)
				{ Sioux.Error("An error occurred while creating queue.", e); }

				// On failure three messages go out in order. First comes the error, at the
				// severity used for CreateQueueError. Next is a line naming the pnp_operation
				// status field with value 20, and last a closing message at progress 100. An
				// exception thrown by these sends escapes the catch.
				await this.SendFeedback(string.Format("An error occurred while creating queue. Error was: '{0}'", e), 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
				await this.SendFeedback("SQL;update;pnp_operation;opeSTATUSID;20", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				await this.SendFeedback("Closing operation.", 100, FeedbackType.CreateQueueProgress, createQueueParameters.OperationId, feedbackCounter, ct);
			}
		}

		public async Task ModifyQueueLightOnThisServer(CreateQueueParams createQueueParameters, CancellationToken ct)
		{
			// Mirrors CreateQueueOnThisServer for the light-modify path, with the same three
			// failure messages.
			PowerShellFeedbackCounter feedbackCounter = new PowerShellFeedbackCounter();

			try
			{
				await this.DoModifyQueueLightOnThisServer(createQueueParameters, feedbackCounter, ct);
			}
			catch (Exception e)
			{
				if (Sioux.IsError)
				{ Sioux.Error("An error occurred while light modifying queue.", e); }

				await this.SendFeedback(string.Format("An error occurred while light modifying queue. Error was: '{0}'", e), 0, FeedbackType.CreateQueueError, createQueueParameters.OperationId, feedbackCounter, ct);
				await this.SendFeedback("SQL;update;pnp_operation;opeSTATUSID;20", 0, FeedbackType.CreateQueueInformation, createQueueParameters.OperationId, feedbackCounter, ct);
				await this.SendFeedback("Closing operation.", 100, FeedbackType.CreateQueueProgress, createQueueParameters.OperationId, feedbackCounter, ct);
			}
		}

		/// <summary>
		/// Returns true only for a success status on the ping route. Error statuses and any
		/// exception, including one from CreateWebClient or from cancelling ct, give false instead
		/// of throwing.
		/// </summary>
		private async Task<bool> PingRemoteServer(string address, CancellationToken ct)
		{
			try
			{
				using (var client = CreateWebClient(address))
				{
					var url = QueueInstallerService.GeneratePingUrl();
					if (Sioux.IsInfo)
					{ Sioux.Info(String.Format("Ping server to check if it is available: Address:'{0}' url: '{1}' Verb: 'POST'", address, url)); }

					var response = await client.GetAsync(url, ct);

					if (response.Response.IsSuccessStatusCode)
					{
						if (Sioux.IsInfo)
						{ Sioux.Info(String.Format("server: '{0}' pinged successfully.", address)); }
						return true;
					}
					else
					{
						if (Sioux.IsError)
						{ Sioux.Error(String.Format("An error occurred while contacting server of address: '{0}'. status code is: '{1}' error is: '{2}'", address, response.Response.StatusCode, response.Response.ReasonPhrase)); }
						return false;
					}
				}
			}
			catch (Exception e)
			{
				if (Sioux.IsError)
				{ Sioux.Error(String.Format("An error occurred while contacting server of address: '{0}', error is: '{1}'", address, e.Message), e); }

				return false;
			}
		}

		/// <summary>
		/// Pushes a create command to the server in createQueueParameters.Server by posting the
		/// whole parameter object. A server that is not master or single throws before any request.
		/// After that, HTTP failures and exceptions do not propagate: they are written to the
		/// operation log and the operation is marked completed with failure status. Success returns
		/// without touching the operation.
		/// </summary>
		private async Task CreateQueueOnOtherServer(CreateQueueParams createQueueParameters, CancellationToken ct)
		{
			var (isOk, error) = this.IsServerValidTarget();
			if (!isOk)
			{
				if (Sioux.IsError)
				{ Sioux.Error(string.Format("This server is not a valid target to receive a create queue command. The server must be single or master. Create queue command was: '{0}'", createQueueParameters)); }
				throw new InvalidOperationException("This server is not a valid target to receive a create queue command. The server must be single or master.");
			}

			try
			{
				using (var client = CreateWebClient(createQueueParameters.Server.Uri))
				{
					var url = QueueInstallerService.GenerateCreatePrinterOnTargetServerUrl(createQueueParameters.OperationId, "PnP");
					if (Sioux.IsInfo)
					{ Sioux.Info(String.Format("Sending request to create queue on server target '{0}' url: '{1}' Verb: 'POST'", createQueueParameters.Server.Uri, url)); }

					// The full parameters are posted as JSON; the target finds the operation
					// through the id carried in the URL.
					var response = await client.PostJsonAsync(url, createQueueParameters, ct);

					if (response.Response.IsSuccessStatusCode)
					{
						if (Sioux.IsInfo)
						{ Sioux.Debug(String.Format("server: '{0}' successfully called to create printer on this server.", createQueueParameters.Server.Id)); }
						return;
					}
					else
					{
						if (Sioux.IsError)
						{ Sioux.Error(String.Format("An error occurred while contacting server: '{0}' in order to create a new queue {1}, status code is: '{2}' error is: '{3}'", createQueueParameters.Server.Id, createQueueParameters, response.Response.StatusCode, response.Response.ReasonPhrase)); }

						// A failed status is recorded in two steps: a log entry of type Failure,
						// then the operation moved to Completed with STATUS_OP_FAILURE.
						await this.Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParameters.OperationId, String.Format("An error occurred while contacting server: '{0}' in order to create a new queue, status code is: '{1}' error is: '{2}'", createQueueParameters.Server.Id, response.Response.StatusCode, response.Response.ReasonPhrase), "CreateQueueOnOtherServer", (int)MessageType.Failure, ct);
						await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(createQueueParameters.OperationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
					}
				}
			}
			catch (Exception e)
			{
				if (Sioux.IsError)
				{ Sioux.Error($"An error occurred while contacting server: '{createQueueParameters.Server.Id}' in order to create a new queue {createQueueParameters}, error is: '{e.Message}'", e); }

				// Exceptions get the same two-step recording as a failed status, using the
				// exception message.
				await this.Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParameters.OperationId, "An error occurred while contacting server: '" + createQueueParameters.Server.Id + "' in order to create a new queue, error is: '" + e.Message + "'", "CreateQueueOnOtherServer", (int)MessageType.Failure, ct);
				await this.Watchdoc.WmpsOperationService.UpdateOperationAsync(createQueueParameters.OperationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
			}
		}

		/// <summary>
		/// Light-modify counterpart of CreateQueueOnOtherServer, with the same validity check, the
		/// same POST of the full parameters and the same failure recording on the operation.
		/// </summary>
		private async Task ModifyQueueLightOnOtherServer(CreateQueueParams createQueueParameters, CancellationToken ct)
		{
			var (isOk, error) = this.IsServerValidTarget();
			if (!isOk)
			{
				if (Sioux.IsError)
				{ Sioux.Error($"This server is not a valid target to receive a modify queue command. The server must be single or master. Modify queue command was: '{createQueueParameters}'"); }
				throw new InvalidOperationException("This server is not a valid target to receive a modify queue command. The server must be single or master.");
			}

			try
			{
				using (var client = CreateWebClient(createQueueParameters.Server.Uri))
				{
					var url = QueueInstallerService.GenerateLightModifyPrinterOnTargetServerUrl(createQueueParameters.OperationId, "PnP");
					if (Sioux.IsInfo)
					{ Sioux.Info(string.Format("Sending request to light modify queue on server target '{0}' url: '{1}' Verb: 'POST'", createQueueParameters.Server.Uri, url)); }

					var response = await client.PostJsonAsync(url, createQueueParameters, ct);

					if (response.Response.IsSuccessStatusCode)
					{
						if (Sioux.IsInfo)
						{ Sioux.Debug(string.Format("server: '{0}' successfully called to light modify printer on this server.", createQueueParameters.Server.Id)); }
						return;
					}
					else
					{
						if (Sioux.IsError)
						{ Sioux.Error($"An error occurred while contacting server: '{createQueueParameters.Server.Id}' in order to light modify queue '{createQueueParameters}', status code is: '{response.Response.StatusCode}' error is: '{response.Response.ReasonPhrase}'"); }

						await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParameters.OperationId, string.Format("An error occurred while contacting server: '{0}' in order to light modify queue, status code is: '{1}' error is: '{2}'", createQueueParameters.Server.Id, response.Response.StatusCode, response.Response.ReasonPhrase), "ModifyQueueLightOnOtherServer", (int)MessageType.Failure, ct);
						await Watchdoc.WmpsOperationService.UpdateOperationAsync(createQueueParameters.OperationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
					}
				}
			}
			catch (Exception e)
			{
				if (Sioux.IsError)
				{ Sioux.Error($"An error occurred while contacting server: '{createQueueParameters.Server.Id}' in order to light modify a new queue {createQueueParameters}, error is: '{e.Message}'", e); }

				await Watchdoc.WmpsOperationService.WriteLogAsync(createQueueParameters.OperationId, "An error occurred while contacting server: '" + createQueueParameters.Server.Id + "' in order to light modify a new queue, error is: '" + e.Message + "'", "ModifyQueueLightOnOtherServer", (int)MessageType.Failure, ct);
				await Watchdoc.WmpsOperationService.UpdateOperationAsync(createQueueParameters.OperationId, (int)OperationStep.Completed, Const.STATUS_OP_FAILURE, ct);
			}
		}

		/// <summary>
		/// Numbers a message from the shared counter, wraps it as a PowerShellFeedback and tries
		/// SendToMaster first. If that returns false, the message goes to the local feedback
		/// handler instead.
		/// </summary>
		private async Task SendFeedback(string message, int progress, FeedbackType feedbackType, Guid operationId, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			int index;
			try
			{
				// Enter and Exit bracket the index read, and Exit runs in finally even when
				// GetIndex throws.
				feedbackCounter.Enter();
				index = feedbackCounter.GetIndex();
			}
			finally
			{
				feedbackCounter.Exit();
			}
			// The stored index is one below the counter value, so a counter value of 1 yields
			// index 0. Severity is 5 for CreateQueueError feedback and 4 for every other type.
			PowerShellFeedback psFeedback = new PowerShellFeedback(index - 1, operationId, Guid.Empty, message, "INSTALLQUEUE_INFO", Watchdoc.ServerName, feedbackType == FeedbackType.CreateQueueError ? 5 : 4, progress, feedbackType);

			var sentToMaster = await this.SendToMaster(psFeedback, ct);

			if (!sentToMaster)
			{
				Watchdoc.WmpsPsFeedbackHandlerService.ReceivePSFeedback(psFeedback, ct);
			}
		}

		/// <summary>
		/// Serialises progressDetails as compact JSON after a "Progress:" prefix. Added or Deleted
		/// advancement is sent as CreateQueueUpdateConfig and any other as CreateQueueProgress.
		/// </summary>
		private Task SendProgressFeedback(ProgressDetailsKvp progressDetails, int progress, Guid operationId, PowerShellFeedbackCounter feedbackCounter, CancellationToken ct)
		{
			string message = "Progress:" + JsonObject.FromObject(progressDetails).ToJson(CrystalJsonSettings.JsonCompact);
			return this.SendFeedback(message, progress, progressDetails.Advancement == ItemProgress.Added || progressDetails.Advancement == ItemProgress.Deleted ? FeedbackType.CreateQueueUpdateConfig : FeedbackType.CreateQueueProgress, operationId, feedbackCounter, ct);
		}
		#endregion
	}
}
