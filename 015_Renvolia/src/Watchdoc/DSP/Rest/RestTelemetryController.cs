/*
 * Serves REST endpoints, guarded by AuthorizeAttribute, through which a supervising caller pings
 * the server, drives and inspects printer queues, creates groups with matching roles, and runs
 * maintenance or configuration sync between a master and its slaves. Each action parses its JSON
 * body where it has one, checks the server type or input, then delegates to the WatchdocContext
 * passed to the constructor or to the MaintenanceService built from it there. Group and role work
 * runs under a registered tool token from CreateToolToken. CreateRole edits filter and group XML
 * through the shared NS namespace manager, which it creates on first use. The master maintenance
 * command reaches slaves either through the mailbox queue or by posting to each slave's
 * slave-command endpoint.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Integration;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing.TelemetryModel;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.Wmps;
using Renvolia.Watchdoc.Telemetry;
using Renvolia.Watchdoc.Telemetry.Models;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Security;
using System.Collections.Generic;
using System.Buffers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System;

namespace Renvolia.Watchdoc.DSP.Rest
{
	[AuthorizeAttribute]
	public sealed class RestTelemetryController : ApiController
	{
		/// <summary>
		/// Static, so it is shared by every controller instance; each log call is wrapped in the
		/// matching Is* level check so the message is only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "RestTelemetryController");
		private static readonly Regex GetInternalFunction = new Regex(@"[^(,]+\([^()]+\)", RegexOptions.Compiled);
		private static readonly Regex RemoveNumber = new Regex(@"[^a-zA-Z]", RegexOptions.Compiled);

		/// <summary>
		/// Bound to the prefix "awd" in NS; every awd: step in CreateRole's XPath queries resolves
		/// to this namespace.
		/// </summary>
		private const string NAMESPACE = "http://schemas.vendor.example/XML/Watchdoc/1.1";
		/// <summary>
		/// Null until the first CreateRole call builds it; every later call in the process reuses
		/// that same instance.
		/// </summary>
		public static XmlNamespaceManager NS;

		public const string ALL_TYPE_PASSWORD_XPATH = ".//*[@type=\"password\"]";

		[NotNull]
		public MaintenanceService MaintenanceService { get; }

		[NotNull]
		private WatchdocContext Watchdoc { get; }

		[ContractAnnotation("watchdoc:null => halt")]
		public RestTelemetryController([NotNull] WatchdocContext watchdoc)
		{
			// The ContractAnnotation states that a null watchdoc halts here, so Watchdoc and
			// MaintenanceService are never null afterwards.
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
			// A new MaintenanceService is built for each controller instance, over the same
			// context.
			this.MaintenanceService = new MaintenanceService(watchdoc);
		}

		#region GET requests

		[HttpGet("~/1.0/telemetry/ping")]
		public DspResult Ping()
		{
			// Does no work, so a successful reply only shows that the endpoint is reachable and
			// the caller passed authorization.
			return Success();
		}

		#endregion

		#region Queues...

		[HttpPost("~/1.0/telemetry/queues/{queueId}/{command}")]
		public DspResult QueueCommand(string queueId, string command)
		{
			if (Sioux.IsProfile) Sioux.Profile($"{Oem.Watchdoc.Name}RestController.QueueCommand({queueId}, {command})");

			PrinterQueue queue = this.Watchdoc.GetQueue(queueId, false);
			// The queue is looked up before the command is read, so an unknown queue gives 404
			// even when the command is also unknown.
			if (queue == null) return DspResult.AsHttp(HttpStatusCode.NotFound, $"Printer queue '{queueId}' not found on this server");

			// The switch matches exactly and is case-sensitive: "Start" is not "start" and falls
			// through to default.
			switch (command)
			{
				case "start":
				case "enable":
				{
					//Start the queue
					if (!queue.IsEnabled)
					{
						queue.Enable();
					}
					else
					{
						if (Sioux.IsInfo) Sioux.Info($"The supervision requested to enable the queue {queueId}, but it is already enabled.");
					}
					break;
				}
				case "stop":
				case "disable":
				{
					//Stop the queue
					if (queue.IsEnabled)
					{
						queue.Disable(QueueDisabledReason.ExternalRequest);
					}
					else
					{
						if (Sioux.IsInfo) Sioux.Info($"The supervision requested to disable the queue {queueId}, but it is already disabled.");
					}
					break;
				}
				case "pause":
				{
					if (!queue.IsPaused)
					{
						queue.Pause();
					}
					else
					{
						if (Sioux.IsInfo) Sioux.Info($"The supervision requested to pause the queue {queueId}, but is already paused.");
					}
					break;
				}
				case "resume":
				{
					if (queue.IsPaused)
					{
						queue.Resume();
					}
					else
					{
						if (Sioux.IsInfo) Sioux.Info($"The supervision requested to resume the queue {queueId}, but it is already ready.");
					}
					break;
				}
				case "reboot":
				{
					// Unlike the other commands, reboot runs without any state check, so every
					// call triggers it.
					queue.Reboot();
					break;
				}
				case "repair":
				{
					// repair, cleanjobs and any unknown command throw out of the action, so
					// Success is never returned for them.
					throw new NotImplementedException("repair not implemented");
				}
				case "cleanjobs":
				{
					throw new NotImplementedException("cleanjobs not implemented");
				}
				default:
				{
					throw new NotImplementedException($"Queues command: '{command}' is not implemented.");
				}
			}
			// Reached only after one of the handled commands.
			return Success();
		}

		[HttpGet("~/1.0/telemetry/queues/{queueId}")]
		public DspResult QueueStatus(string queueId)
		{
			if (Sioux.IsProfile) Sioux.Profile($"{Oem.Watchdoc.Name}RestController.QueueStatus({queueId})");

			TelemetrySender telemetryModule = this.Watchdoc.Telemetry;
			// Checked before the queue lookup, so a missing telemetry module gives 500 even for an
			// unknown queue id.
			if (telemetryModule == null)
			{
				return Failed(HttpStatusCode.InternalServerError, "Telemetry Module Not Available");
			}

			PrinterQueue queue = this.Watchdoc.GetQueue(queueId, false);
			if (queue == null) return DspResult.AsHttp(HttpStatusCode.NotFound, $"Printer queue '{queueId}' not found on this server");
			return Json(telemetryModule.GenerateQueueModel(queue));
		}

		#endregion

		#region Server...

		[HttpPost("~/1.0/telemetry/server/creategroups")]
		public DspResult CreateGroups()
		{
			if (Sioux.IsInfo) Sioux.Info("CreateGroups API called");

			// The capacity is only a starting hint; the list gets one CreateRole result per group
			// when roles are requested, plus the summary entry.
			var result = new List<MaintenanceTaskResult>(2);
			var createGroupsTaskToThisServer = new MaintenanceTaskResult
			{
				Title = "CreateGroups",
				Messages = new List<string>()
			};

			// Master-only: the type check comes before the body is read, so a slave rejects the
			// call without parsing anything.
			if (this.Watchdoc.Server.Type != WatchdocServerType.Master)
			{
				if (Sioux.IsWarning) Sioux.Warning("The CreateGroups can only be called on a MASTER server !");
				return Failed(HttpStatusCode.BadRequest, "The CreateGroups can only be called on a MASTER server !");
			}

			// One token serves every group and role call made in this request.
			var token = this.CreateToolToken();

			var jsonContent = this.Request.ParseBodyAsJson(CrystalJsonSettings.JsonIndented.WithoutCaseOnFields());
			var createGroupsConfig = jsonContent.As<CreateGroupsAndRoleConfig>();

			// A body that parses to null is reported as an invalid parameter.
			if (createGroupsConfig is null)
			{
				if (Sioux.IsInfo) Sioux.Info("CreateGroups API ended");

				createGroupsTaskToThisServer.IsSuccess = false;
				createGroupsTaskToThisServer.ResultMessage = "The json received is null";
				return InvalidParameter(nameof(createGroupsConfig.CreateGroupsTask), "The json received is null");
			}

			// Each entry's Key is used as the group id and its Value as the display name, both for
			// CloneGroup and in messages.
			if (createGroupsConfig.NewGroupsToCreate is not null)
			{
				foreach (var newGroup in createGroupsConfig.NewGroupsToCreate)
				{
					//get the group we want to create
					var group = this.Watchdoc.GetGroup(newGroup.Key, false);
					if (group == null)
					{
						//doesn't exist
						string newGroupId = this.Watchdoc.Crystal.Queues.CloneGroup(token, "default", newGroup.Key, newGroup.Value, null, false);
						if (!string.IsNullOrEmpty(newGroupId))
						{
							createGroupsTaskToThisServer.Messages.Add($"The group {newGroup.Value} ({newGroup.Key}) has been created.");
						}
					}
					else
					{
						//already exist
						string message = $"The group {newGroup.Value} ({newGroup.Key}) already exist";
						createGroupsTaskToThisServer.Messages.Add(message);
						if (Sioux.IsDebug) Sioux.Debug(message);
					}

					//Role creations
					if (createGroupsConfig.CreateGroupsTask.CreateRole)
					{
						var createRoleMessage = $"Create role is set creating role for group {newGroup.Value} ({newGroup.Key})";
						createGroupsTaskToThisServer.Messages.Add(createRoleMessage);
						if (Sioux.IsDebug) Sioux.Debug(createRoleMessage);
						// The role result is appended straight away, so role results appear in the
						// order the groups are iterated.
						MaintenanceTaskResult taskResult = this.CreateRole(token, newGroup.Key, newGroup.Value, createGroupsConfig.CreateGroupsTask.UserGroupTemplate, createGroupsConfig.CreateGroupsTask.WebAdminTemplate);
						result.Add(taskResult);
					}
					else
					{
						if (Sioux.IsDebug) Sioux.Debug("Create role is not set.");
					}

				}
			}
			else
			{
				// Only a missing NewGroupsToCreate is rejected; an empty collection passes and the
				// reply holds just the summary entry.
				return Failed(HttpStatusCode.BadRequest, "There isn't any new group to create !");
			}

			string endMessage = "CreateGroups API ended";
			createGroupsTaskToThisServer.ResultMessage = endMessage;
			if (Sioux.IsInfo) Sioux.Info(endMessage);
			// The summary is appended last, so with two groups and roles enabled the reply is
			// [CreateRole, CreateRole, CreateGroups].
			result.Add(createGroupsTaskToThisServer);
			return Json(result);
		}

		[HttpPost("~/1.0/telemetry/execute-maintenance-slave-command")]
		public async Task<DspResult> ExecuteMaintenanceSlaveCommand()
		{
			if (Sioux.IsInfo) Sioux.Info($"Maintenance API called");

			// With checkNotNull set, a null body or a missing syncConfig or maintenanceConfig is
			// rejected during parsing instead of reaching ExecuteMaintenance.
			var jsonContent = this.Request.ParseBodyAsJson(CrystalJsonSettings.JsonIndented.WithoutCaseOnFields()).AsObject(checkNotNull: true);
			var syncConfig = jsonContent.Get<SynchronizeMasterWithSlavesConfig>("syncConfig", checkNotNull: true);
			var maintenanceConfig = jsonContent.Get<MaintenanceModel>("maintenanceConfig", checkNotNull: true);


			// The request's Cancellation token is passed through, so an aborted request can stop
			// the maintenance run.
			await this.Watchdoc.QueueInstallerService.ExecuteMaintenance(syncConfig, maintenanceConfig, this.Cancellation);
			return DspResult.Success;
		}

		[HttpPost("~/1.0/telemetry/execute-maintenance-master-command")]
		public async Task<DspResult> ExecuteMaintenanceMasterCommand()
		{
			if (Sioux.IsInfo) Sioux.Info($"Maintenance API called");

			var jsonContent = this.Request.ParseBodyAsJson(CrystalJsonSettings.JsonIndented.WithoutCaseOnFields()).AsObject(checkNotNull: true);
			var servers = jsonContent.Get<WmpsServerModel[]>("servers", checkNotNull: true);
			// syncConfig stays a raw JSON object and is forwarded unchanged, while
			// maintenanceConfig is serialized again from the typed model.
			var syncConfig = jsonContent.GetObject("syncMasterInfos", checkNotNull: true);
			var maintenanceConfig = jsonContent.Get<MaintenanceModel>("maintenanceConfig", checkNotNull: true);

			// In mailbox mode a single operation with a fresh GUID is queued for every target
			// server id; otherwise each slave is called directly over HTTP.
			if (this.Watchdoc.MailBoxService.IsModeMailbox)
			{
				await this.Watchdoc.MailBoxService.EnqueueMultiple(
					id: Guid.NewGuid().ToString(),
					serverIds: servers.Select(s => s.Id).ToArray(),
					Const.OP_EXEC_MAINTENANCE,
					null,
					data: new JsonObject
					{
						{ "syncConfig", syncConfig },
						{ "maintenanceConfig", JsonObject.FromObject(maintenanceConfig) }
					},
					ct: this.Cancellation
				);
			}
			else
			{
				// Slaves are called one at a time; a failing status or an exception is logged and
				// the loop moves on, so this endpoint returns Success whatever the slaves
				// answered.
				foreach (var server in servers)
				{
					try
					{
						// The client is created from each slave's RestApiURL and disposed at the
						// end of that iteration.
						using var client = this.Watchdoc.QueueInstallerService.CreateWebClient(server.RestApiURL);
						// Targets ExecuteMaintenanceSlaveCommand on the slave; the body carries
						// the same two keys that action reads.
						string uri = "/api/1.0/telemetry/execute-maintenance-slave-command";
						var response = await client.PostAsync(uri,
							body: Encoding.UTF8.GetBytes(CrystalJson.Serialize(new JsonObject
							{
								{ "syncConfig", syncConfig },
								{ "maintenanceConfig", JsonObject.FromObject(maintenanceConfig) }
							})).AsSlice(),
							this.Cancellation);

						if (response.Response.IsSuccessStatusCode)
						{
							if (Sioux.IsInfo) Sioux.Info($"Successfully called '{server.Id}' - '{uri}' in order to execute maintenance locally.");
						}
						else
						{
							if (Sioux.IsWarning) Sioux.Warning($"An error occured while calling '{server.Id}' on '{server.RestApiURL}' - '{uri}'. Status code: '{response.Response.StatusCode}'");
						}

					}
					catch (Exception ex)
					{
						if (Sioux.IsWarning) Sioux.Warning($"An unexpected exception occured while executing maintenance " +
							$"on server '{server.Id}'. Error was:", ex);
					}
				}
			}
			return DspResult.Success;
		}

		[HttpPost("~/1.0/telemetry/server/maintenance")]
		public DspResult ExecuteMaintenance()
		{
			if (Sioux.IsInfo) Sioux.Info($"Maintenance API called");
			var jsonContent = this.Request.ParseBodyAsJson(CrystalJsonSettings.JsonIndented.WithoutCaseOnFields());
			MaintenanceModel maintenanceConfig = jsonContent.As<MaintenanceModel>();
			// A body that parses to null gets 400; otherwise the MaintenanceService result is
			// returned as JSON.
			if (maintenanceConfig is null)
			{
				return Failed(HttpStatusCode.BadRequest, "The body of the request is empty !");
			}
			return Json(this.MaintenanceService.ExecuteMaintenance(maintenanceConfig));
		}

		[HttpPost("~/1.0/telemetry/server/getsyncinfos")]
		public DspResult GetMasterInfosForSync()
		{
			if (Sioux.IsInfo) Sioux.Info($"GetMasterInfosForSync() API called");

			var token = this.CreateToolToken();

			// The three admin configurations are read as strings under a tool token and returned
			// in the SynchronizeMasterWithSlavesConfig shape that SynchronizeWithMasterInfos
			// accepts on a slave.
			string filtersConfig = this.Watchdoc.Crystal.AdminServiceGetConfig(token, "filters");
			string notificationsConfig = this.Watchdoc.Crystal.AdminServiceGetConfig(token, "notifications");
			string instancesConfig = this.Watchdoc.Crystal.AdminServiceGetConfig(token, "instances");

			return Json(new SynchronizeMasterWithSlavesConfig
			{
				FiltersConfiguration = filtersConfig,
				InstancesConfiguration = instancesConfig,
				NotificationsConfiguration = notificationsConfig
			});

		}

		[HttpPost("~/1.0/telemetry/server/executesync")]
		public DspResult SynchronizeWithMasterInfos()
		{
			if (Sioux.IsInfo) Sioux.Info($"SynchronizeWithMasterInfos() API called");

			// Slave-only: the type check comes before the body is parsed.
			if (this.Watchdoc.Server.Type != WatchdocServerType.Slave)
			{
				return Failed(HttpStatusCode.BadRequest, "This server is not a slave ! Cannot execute SynchronizeWithMasterInfos()");
			}

			var jsonContent = this.Request.ParseBodyAsJson(CrystalJsonSettings.JsonIndented.WithoutCaseOnFields());
			var syncConfig = jsonContent.As<SynchronizeMasterWithSlavesConfig>();
			if (syncConfig is null)
			{
				return Failed(HttpStatusCode.BadRequest, "Cannot execute SynchronizeWithMasterInfos() the syncConfig is empty !");
			}

			// Any exception from ExecuteSync is logged and returned as 400 carrying the exception
			// message, rather than leaving the action.
			try
			{
				this.MaintenanceService.ExecuteSync(syncConfig);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning($"An unexpected exception occured while executing sync. Error was", ex);
				return Failed(HttpStatusCode.BadRequest, $"An unexpected exception occured while executing sync. Error was: '{ex.Message}'");
			}
			if (Sioux.IsInfo) Sioux.Info($"SynchronizeWithMasterInfos() API ended.");
			return Success();
		}

		#endregion

		#region Technical functions

		/// <summary>
		/// Finds or creates the filter named after the group, then rewrites the group's web-admin
		/// ACL to point at that filter's id. Errors in either step are recorded in Messages instead
		/// of being thrown, so the caller always gets a result.
		/// </summary>
		private MaintenanceTaskResult CreateRole(Token token, string groupId, string groupName, string userGroupTemplate, string webAdminTemplate)
		{
			var result = new MaintenanceTaskResult
			{
				Title = "CreateRole",
				Messages = new List<string>()
			};

			if (Sioux.IsInfo) Sioux.Info($"CreateRole called for group {groupId} ('{groupName}')");

			// Lazy initialisation of the shared namespace manager that the XPath queries below
			// depend on.
			if (NS is null)
			{
				var namespaceManager = new XmlNamespaceManager(new NameTable());
				namespaceManager.AddNamespace("awd", NAMESPACE);
				NS = namespaceManager;
			}

			var roleId = string.Empty;
			var groupInfos = new XmlDocument();
			var filters = new XmlDocument();
			var retour = this.Watchdoc.Crystal.Filters.List(token);
			filters.LoadXml(retour);

			XmlNode filter = null;
			var filterNodes = filters.SelectNodes("/awd:crystal/awd:filters/awd:filter", NS);
			if (filterNodes != null)
			{
				foreach (XmlNode node in filterNodes)
				{
					var nameAttribute = node.Attributes?["name"];
					// Exact ordinal match on the name attribute, with a null groupName compared as
					// an empty string; the first matching filter wins.
					if (nameAttribute != null && string.Equals(nameAttribute.Value, groupName ?? string.Empty, StringComparison.Ordinal))
					{
						filter = node;
						break;
					}
				}
			}

			//Create the filter
			if (filter is null)
			{
				string currentMessage = $"There is not any filter with the name {groupName}";
				result.Messages.Add(currentMessage);
				if (Sioux.IsDebug) Sioux.Debug(currentMessage);

				try
				{
					string currentMessage2 = "Trying to get role from user group template";
					result.Messages.Add(currentMessage2);
					if (Sioux.IsDebug) Sioux.Debug(currentMessage2);
					// groupName fills the filter name, description and group placeholders alike.
					var role = GetRoleFromUserGroupTemplate(groupName, groupName, groupName, userGroupTemplate);
					string currentMessage3 = $"Update group {groupName} with the new filter";
					result.Messages.Add(currentMessage3);
					if (Sioux.IsDebug) Sioux.Debug(currentMessage3);
					// Called with a null id; the returned value becomes roleId, which the
					// web-admin ACL below refers to.
					roleId = this.Watchdoc.Crystal.Filters.UpdateInfo(token, null, role, true);
					string currentMessage4 = $"The filter {roleId} has been updated";
					result.Messages.Add(currentMessage4);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					string currentMessage5 = $"An error occured while trying to create the filter for group '{groupName}'";
					result.Messages.Add(currentMessage5);
					result.Messages.Add(ex.Message);
					if (Sioux.IsWarning) Sioux.Warning(currentMessage5, ex);
				}
			}
			else//filter already exists => get login to give acl to group
			{
				result.Messages.Add($"The filter '{groupName}' already exist");
				if (Sioux.IsDebug) Sioux.Debug($"Filter {groupName} already exist");
				// An existing filter's id attribute is reused as the roleId.
				roleId = filter.GetAttribute("id");
			}

			//Update group infos with the login of the filter
			try
			{
				if (Sioux.IsDebug) Sioux.Debug($"Trying to get group infos for group {groupId}");

				// The lookup has its own try so that a failure is recorded as a message;
				// groupInfoXml then stays empty and the update is skipped.
				string groupInfoXml = string.Empty;
				try
				{
					groupInfoXml = this.Watchdoc.Crystal.Queues.GetGroupInfo(token, groupId);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					string currentMessage = $"An error occured while trying to get the the group {groupId} ({groupName})";
					result.Messages.Add(currentMessage);
					result.Messages.Add(ex.Message);

					if (Sioux.IsWarning) Sioux.Warning(currentMessage, ex);
				}

				if (!string.IsNullOrEmpty(groupInfoXml))
				{
					groupInfos.LoadXml(groupInfoXml);
					// awd:crystal and awd:config are in the Watchdoc namespace, but the unprefixed
					// group step only matches a group element in no namespace.
					XmlNode config = groupInfos.SelectSingleNode("/awd:crystal/awd:config/group", NS);
					if (config == null)
					{
						string currentMessage = $"Failed to get config for group {groupId}";
						result.Messages.Add(currentMessage);
						Sioux.Warning(currentMessage);
					}
					else
					{
						// Ensures the group config has an acls element to hold the web-admin
						// entry.
						XmlNode acls = config.CreateNodeIfMissing("acls");

						//Delete web admin acl if exist and recreate it on the new group
						acls.RemoveNodeIfFound("web-admin");
						if (Sioux.IsDebug) Sioux.Debug($"Trying to get the acl from the webAdmin template");
						XmlNode nAclWebAdmin = GetAclWebAdminTemplate(roleId, webAdminTemplate);
						// The template node belongs to another XmlDocument; it must be imported
						// into groupInfos before AppendChild will accept it.
						acls.AppendChild(groupInfos.ImportNode(nAclWebAdmin, true));

						if (Sioux.IsDebug) Sioux.Debug($"Updating group infos with the new acl from WebAdmin template");
						// Only the group element's OuterXml is sent back, not the whole crystal
						// document, together with the token's Key.
						this.Watchdoc.Crystal.Queues.UpdateGroupInfo(token.Key, groupId, config.OuterXml);
						result.Messages.Add($"The group {groupId} has been updated.");
					}
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				string currentMessage = $"An error occured while trying to update the group: {groupId} ('{groupName}')";
				result.Messages.Add(currentMessage);
				result.Messages.Add(ex.Message);

				if (Sioux.IsWarning) Sioux.Warning(currentMessage, ex);
			}

			return result;
		}

		[NotNull]
		private static string GetRoleFromUserGroupTemplate(string filterName,
			string filterDescription, string groupName, string userGroupTemplate)
		{
			// Values are XML-encoded before substitution, so a name such as "R&D" is inserted as
			// "R&amp;D" and the template stays well-formed. groupName fills all three
			// placeholders.
			return userGroupTemplate.Replace("$NAME$", XmlEncoder.Encode(filterName)).
								Replace("$DESCRIPTION$", XmlEncoder.Encode(filterDescription)).
								Replace("$GROUP$", XmlEncoder.Encode(groupName));
		}

		/// <summary>
		/// Substitutes the XML-encoded roleId into the template, parses it and returns its root
		/// element; a parse failure is logged and yields null.
		/// </summary>
		private static XmlNode GetAclWebAdminTemplate(string roleId, string webAdminTemplate)
		{
			try
			{
				var aclWebAdminDoc = new XmlDocument();
				aclWebAdminDoc.LoadXml(webAdminTemplate.Replace("$ROLEID$", XmlEncoder.Encode(roleId)));
				return aclWebAdminDoc.DocumentElement;
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("An error occured while loading the webAdminTemplate", ex);
				return null;
			}
		}

		/// <summary>
		/// Each call builds a new admin token for "$MAINTENANCE" with kind "tool" and instance
		/// "$admin", and registers it with Authentication before returning it, so the Crystal calls
		/// that receive it can look it up.
		/// </summary>
		[NotNull]
		private Token CreateToolToken()
		{
			var token = this.Watchdoc.Authentication.CreateFakeToken("$MAINTENANCE", "tool");
			token.IsAdmin = true;
			token.Instance = "$admin";
			this.Watchdoc.Authentication.RegisterToken(token);
			return token;
		}

		#endregion
	}
}
