/*
 * Handles queue and queue-group administration requests: creating a remote queue from a station's
 * XML profile, deleting queues, updating queue, group and server settings, creating, cloning and
 * deleting groups, and importing external queues. It also builds the XML template that a new queue
 * form starts from. Most public entry points take a session id, turn it into an admin token
 * through Crystal.CheckSecurityIsAdmin, and check that the admin can see the target. They then
 * change the in-memory objects in Context, write the XML settings through Config, record an audit
 * entry and send a change notification. Failures are wrapped by CrystalAWD.ReportError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization;
using Renvolia.Serialization.Xml;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Authentication;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing.Win32;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Ticketing;
using System.Text;
using System.Xml;
using Renvolia.Networking;
using Renvolia.Tools.Crystal;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	public partial class CrystalQueue
	{

		/// <summary>
		/// Builds a remote queue from the XML profile a station sends. Steps run in order: license
		/// limit, duplicate id checks, host lookup, profile checks, then a new &lt;queue&gt; config
		/// node. The queue is then created from that node, added to the context and warm-booted.
		/// Only then are the settings saved and the engine notified, so a failure before saving
		/// leaves nothing in the settings file.
		/// </summary>
		public PrinterQueue CreateRemote([NotNull] string queueId, [CanBeNull] string queueGroup, [NotNull] string station, [NotNull] string profile, [CanBeNull] string description, [CanBeNull] string location)
		{
			Contract.NotNull(queueId, nameof(queueId));
			// The id later becomes the "id" attribute and goes into an XPath literal, so it is
			// checked as an XML id before anything else.
			KTL.CheckIsValidXmlId(queueId);
			if (Sioux.IsInfo) Sioux.Info($"Creating remote queue {queueId} (group {(String.IsNullOrEmpty(queueGroup) ? "<remote>" : queueGroup)}) for station {station}");

			// Taken once so that item-modified, assets/install-date and the profile ping all carry
			// the same timestamp.
			var now = DateTime.Now;
			// Checked before any parsing or host lookup, so a request over the licensed
			// remote-queue count fails with no side effects.
			if (!this.Context.CanEnableAnotherRemoteQueue)
			{
				throw new SecurityException("Failed to add the new remote queue. You have reached the max limit of " + this.Context.License.RemoteCount + " FIL(s) authorized by the server license.");
			}

			// check if queue id already exists (by memory)
			var queue = this.Context.GetQueue(queueId, required: false);
			// First duplicate check, against queues already loaded in memory.
			if (queue != null) throw new InvalidOperationException("Remote queue '" + queueId + "' already exists for station " + station);

			// check if queue id already exists (by settings)
			string queueXPath = "queues/queue[@id=" + XPathEncoder.EncodeLiteral(queueId) + "]";
			// Second duplicate check, against the settings themselves; a match here means a node
			// exists that was never loaded as a queue.
			if (Config.SelectSingleNode(queueXPath) != null) throw new InvalidOperationException("Internal configuration error: '" + queueId + "' already exists but is not loaded?");

			// read host information
			string ip = this.Context.Dns.GetHostIp(station);
			// The queue name comes from the reverse lookup of the resolved address, in lowercase,
			// not from the station string the caller passed.
			string name = this.Context.Dns.GetHostName(ip).ToLowerInvariant();

			// parse and verify profile XML
			var prodDoc = new XmlDocument();
			try
			{
				prodDoc.LoadXml(profile);
			}
			catch (XmlException e)
			{
				// The raw profile is logged only when the parser reports a line position; the
				// exception is rethrown in both cases.
				if (e.LineNumber > 0)
				{
					Sioux.Warning("Invalid XML profile from '" + station + "' : " + profile + ": " + e.Message);
				}
				throw;
			}

			// The null-conditional also covers a document with no root, which is reported as
			// "null".
			if (prodDoc.DocumentElement?.Name != "profile")
			{ // wrong format
				throw new InvalidOperationException("Expecting 'profile' root node, found: " + (prodDoc.DocumentElement?.Name ?? "null"));
			}
			
			// check for specific error
			string error = KTL.GetTag(prodDoc, "/profile/error");
			// A non-empty /profile/error means the station sent a failure report instead of a
			// profile, so it is logged between markers and creation stops.
			if (!String.IsNullOrEmpty(error))
			{ // station sent a remote exception
				Sioux.Warning("The remote agent '" + queueId + "' (" + station + ") sent the following error:" + Environment.NewLine
							+ "(***THIS IS A REMOTE EXCEPTION!***)" + Environment.NewLine
							+ error + Environment.NewLine
							+ "(***THIS IS A REMOTE EXCEPTION!***)");

				throw new InvalidOperationException("Cannot create queue '" + queueId + "' because the profile is incorrect");
			}

			// default group
			if (String.IsNullOrEmpty(queueGroup))
			{
				// An empty or null group falls back to the configured default remote group, or to
				// "remote" when that setting is absent.
				queueGroup = Config.GetString("queues/default-remote-group", "remote");
			}

			// get description and location
			if (String.IsNullOrEmpty(description))
			{
				// A description or location given by the caller is kept; only empty values are
				// filled in from the profile's system section.
				description = KTL.GetTag(prodDoc, "/profile/system/description");
			}
			if (String.IsNullOrEmpty(location))
			{
				location = KTL.GetTag(prodDoc, "/profile/system/os-organization");
			}

			// generate new node
			var node = Config.CreateNode("queues", "queue");
			KTL.SetAttribute(node, "id", queueId);
			KTL.SetAttribute(node, "enabled", true);
			KTL.SetAttribute(node, "paused", false);
			// A new guid and version 1 mark this as a new configuration item with its own
			// identity.
			KTL.SetAttribute(node, "item-guid", Guid.NewGuid().ToString());
			KTL.SetAttribute(node, "item-version", 1L);
			KTL.SetAttribute(node, "item-modified", now);
			// Only missing children are created, so each value here is written once on a fresh
			// node.
			KTL.CreateNodeIfMissing(node, "queue-name", name);
			KTL.CreateNodeIfMissing(node, "queue-description", description);
			KTL.CreateNodeIfMissing(node, "queue-location", location);
			KTL.CreateNodeIfMissing(node, "queue-model", KTL.GetTag(prodDoc, "/profile/system/os", String.Empty));
			KTL.CreateNodeIfMissing(node, "queue-group", queueGroup);
			// Remote queues get fixed defaults: type REMOTE, color, duplex and large-format on
			// "auto", and checkout, payments and cost deferring to the group.
			KTL.CreateNodeIfMissing(node, "queue-type", "REMOTE");
			KTL.CreateNodeIfMissing(node, "queue-color", "auto");
			KTL.CreateNodeIfMissing(node, "queue-duplex", "auto");
			KTL.CreateNodeIfMissing(node, "queue-large", "auto");
			KTL.CreateNodeIfMissing(node, "checkout/pay-for-printing", "false");
			KTL.CreateNodeIfMissing(node, "checkout/use-group", "true");
			KTL.CreateNodeIfMissing(node, "checkout/payments/use-group", "true");
			KTL.CreateNodeIfMissing(node, "cost/use-group", "true");
			KTL.CreateNodeIfMissing(node, "assets/install-date", now.ToDateTimeString());

			// replace profile node
			var profileNode = KTL.CreateNodePath(node, "profile");
			// The station's profile children are copied under the queue's own <profile> node; the
			// root <profile> element itself is not copied.
			profileNode.InnerXml = prodDoc.DocumentElement.InnerXml;
			node.AppendChild(profileNode);
			// The ping attribute records when the profile was last received, here the creation
			// time.
			KTL.SetAttribute(profileNode, "ping", now);

			// create queue
			queue = PrinterQueue.CreateInstance(this.Context, node, false);
			this.Context.AddPrinterQueue(queue, false);

			// initialize queue
			queue.WarmBoot(true, false);

			// audit!
			this.Context.AuditConfigChanged(WmlMessages.CurrentApplication.GetLanguagePack().FormatMessage("whiteboard/notice/queuecreateok", queue.Name));
			// Saved only after the queue has been added and warm-booted.
			Config.Save();

			// notify engine
			this.Context.Server.ConfigHasChanged("queues");
			// The engine is told the "queues" section changed before listeners get the queue-added
			// event, and the new queue is returned to the caller.
			this.Context.Notifications.SendQueueAddedEvent(queue);
			return queue;
		}

		/// <summary>Delete (and remove) a printing queue, by id</summary>
		/// <param name="token">User Token</param>
		/// <param name="id">QueueId of the queue to delete</param>
		/// <param name="convertToExternal">If True, convert to external (do not actually clear the BDD). If False, physically delete.</param>
		/// <param name="clearStats">If True, also clear statistics</param>
		public void Delete(Token token, string id, bool convertToExternal, bool clearStats)
		{
			// The audit line is written before the role check, so denied attempts are recorded
			// too.
			if (Sioux.IsAudit) Sioux.Audit($"QueueDelete({id},{convertToExternal},{clearStats}) by {token}");

			// check if user has a role giving him access to this method
			if (!this.Context.Filters.CheckRole(token, "$ROLE_ADMINQUEUES")
				&& !this.Context.Filters.CheckRole(token, "$ROLE_ADMINSYSTEM")
				&& token.AuthorityId != "SYSTEMAUTH")
			{
				// Access needs either admin role, or a token issued by the SYSTEMAUTH authority;
				// any other token is refused with a localized message.
				if (Sioux.IsInfo) Sioux.Info("User: '" + token.FullName + "' does not have the role: '$ROLE_ADMINQUEUES' or '$ROLE_ADMINSYSTEM' in order to access: '$Delete'.");
				throw new InvalidOperationException(WmlMessages.CurrentApplication.GetLanguagePack(token?.Culture).GetMessage("security/access/denied"));
			}

			// All failures below, including the not-found case, go through CrystalAWD.ReportError
			// in the catch.
			try
			{
				// find the queue
				var queue = Context.GetQueue(id, required: false);
				// Deleting an id that is not loaded fails instead of doing nothing, so a second
				// delete of the same queue reports an error.
				if (queue == null) throw new ArgumentException("Queue '" + id + "' not found. Already deleted?", nameof(id));

				// check if this admin can see it
				Crystal.EnsureQueueIsVisibleByAdmin(queue, token);

				// Holding the queue's monitor makes the disable, unpublish and delete sequence one
				// step for other code that locks the same queue object.
				lock (queue)
				{
					// prevent any new print to go through
					if (queue.IsEnabled)
					{
						// Disabling comes first so no new print job can arrive while the queue is
						// being removed.
						queue.Disable(QueueDisabledReason.ByAdmin);
						// The save is only scheduled here; the SaveIfPending at the end of the
						// lock flushes it along with any changes made by queue.Delete.
						Config.SaveLater();
					}

					// remove from the list of published queues
					Context.RemovePrinterQueue(queue);

					// mark the queue as dropped
					// - if "convert to external" is true, only convert it to an "external queue". (Data will be kept in the DB, only all jobs will be purged)
					// - if convert to external is false, actually deletes all the data
					queue.Delete(convertToExternal, clearStats);

					// make sure the settings are saved (if they had been edited by Delete(...)
					Config.SaveIfPending();
				}

				// log
				Context.AuditConfigChanged("Queue " + id + " ('" + queue.Name + "') has been deleted", token);

				// notify the change ' queus must be reload
				this.Context.Server.ConfigHasChanged("queues");

				// clear the repository (or at least, flag it as needing a future cleanup task)
				var manager = this.Context.ClusterManager.ProxyQueueManager;
				// The central repository step runs only when the cluster manager exposes a proxy
				// queue manager, and only after the local delete is complete.
				if (manager != null)
				{
					try
					{
						// The repository call is cancelled after 15 seconds so a slow or
						// unreachable repository cannot hold up the delete.
						using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
						{
							manager.DeleteQueue(id, cts.Token).AwaitCompletion();
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{ // something bad occurred, maybe the repo was down, let be retry again later (and on next restart)
						// A non-fatal repository failure is logged but not rethrown, so the local
						// delete still counts as successful.
						Sioux.Fatal($"Failed to clear the entry corresponding to queue '{id}' from the central repository! The cleanup will be retried at regular interval, and will also be performed on the next startup.", e);
					}
				}
			}
			catch (Exception e)
			{
				// Wraps the failure with the method name and all arguments so the report shows
				// which delete failed.
				throw CrystalAWD.ReportError($"CrystalQueue.Delete,{id},{convertToExternal},{clearStats}", e);
			}
		}

		/// <summary>
		/// Session-based entry point: it resolves the session to an admin token and calls the token
		/// overload, which runs its own role check as well.
		/// </summary>
		public void Delete(string sessionId, string id, bool convertToExternal, bool clearStats)
		{
			try
			{
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				Delete(token, id, convertToExternal, clearStats);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.Delete,{id},{convertToExternal},{clearStats}", e);
			}
		}

		/// <summary>Edit the config of a queue</summary>
		/// <param name="sessionId">Crystal session id</param>
		/// <param name="id"></param>
		/// <param name="xml"></param>
		/// <returns></returns>
		public void UpdateInfo([NotNull] string sessionId, [NotNull] string id, [NotNull] string xml)
		{
			// <queue ...> with <queue-type>, <queue-name>, <queue-group>, <queue-large>, <prn-shared>, <prn-shadow>
			try
			{
				Contract.NotNull(id, nameof(id));
				Contract.NotNullOrEmpty(xml, nameof(xml));

				// The admin check runs before the queue lookup, so an invalid session fails before
				// any queue id is revealed as existing or not.
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalQueue.UpdateInfo({id}) by {token}");

				// Unknown ids are reported as ArgumentException naming the id parameter.
				var queue = Context.GetQueue(id, required: false);
				if (queue == null) throw new ArgumentException("Printing queue '" + id + "' not found", nameof(id));

				// check if this admin can see it
				Crystal.EnsureQueueIsVisibleByAdmin(queue, token);

				// verify if the XML is valid
				var doc = new XmlDocument();
				XmlElement cfg;
				try
				{
					doc.LoadXml(xml);
				}
				catch (XmlException e)
				{
					// Parse errors become ArgumentException with the parser message, and the
					// original exception is kept as the inner exception.
					throw new ArgumentException("Invalid XML data! " + e.Message, e);
				}
				cfg = doc.DocumentElement;
				// Only a root element named "queue" is accepted; the root element itself is handed
				// to the queue.
				if (cfg == null || cfg.Name != "queue")
				{
					throw new ArgumentException("Root node 'queue' expected!", nameof(xml));
				}

				// update the queue
				queue.UpdateInfo(cfg, false, true);

				// audit!
				Context.AuditConfigChanged("Configuration updated for queue '" + id + "' ('" + queue.Name + "')", token);

				// review all data in the group cache ...
				Config.SaveIfPending();

				{ // refresh PnP properties
					// Runs after the settings are saved; the properties and resources it returns
					// are not read afterwards in this method.
					Win32PlatformProperties properties;
					DeviceResources resources;
					queue.TryGetDriverStoreProperties(out properties, out resources, false);
				}

				// notify the change
				if (queue.Type == QueueType.UniversalPrint)
					Context.Server.ConfigHasChanged("universal-queues");
				else
					Context.Server.ConfigHasChanged("queues");
			}
			catch (Exception e)
			{
				// The XML body is left out of the error context and shown as "...".
				throw CrystalAWD.ReportError("CrystalQueue.UpdateInfo," + id + ",...", e);
			}
		}

		/// <summary>Edit the cost config of a queue</summary>
		/// <param name="sessionId">Crystal session id</param>
		/// <param name="id"></param>
		/// <param name="xml"></param>
		/// <returns></returns>
		public void UpdateCostInfo([NotNull] string sessionId, [NotNull] string id, [NotNull] string xml)
		{
			// <queue ...> with <cost/>
			try
			{
				Contract.NotNull(id, nameof(id));
				Contract.NotNullOrEmpty(xml, nameof(xml));

				// Same sequence as UpdateInfo, except the raw XML string goes straight to the
				// queue's cost update, with no parsing here.
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalQueue.UpdateCostInfo({id}) by {token}");

				// The queue lookup does not throw when the id is unknown; the check below turns a
				// null result into an ArgumentException.
				var queue = Context.GetQueue(id, required: false);
				if (queue == null) throw new ArgumentException("Printing queue '" + id + "' not found", nameof(id));

				// check if this admin can see it
				Crystal.EnsureQueueIsVisibleByAdmin(queue, token);

				// update the queue
				queue.UpdateCostInfo(xml, true);

				// audit!
				Context.AuditConfigChanged("Cost configuration updated for queue '" + id + "' ('" + queue.Name + "')", token);

				// save changes
				Config.Save();
			}
			catch (Exception e)
			{
				// Unlike UpdateInfo, this method saves unconditionally with Config.Save and sends
				// no change notification.
				throw CrystalAWD.ReportError("CrystalQueue.UpdateCostInfo," + id + ",...", e);
			}
		}

		/// <summary>Edit the cost config of a queue group</summary>
		/// <param name="sessionId">Crystal session id</param>
		/// <param name="id"></param>
		/// <param name="xml"></param>
		public void UpdateGroupCostInfo([NotNull] string sessionId, [NotNull] string id, [NotNull] string xml)
		{
			// <checkout/> or <cost/>
			try
			{
				Contract.NotNull(id, nameof(id));
				Contract.NotNullOrEmpty(xml, nameof(xml));

				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalQueue.UpdateGroupCostInfo({id}) by {token}");

				// Groups are looked up with required set to false, so an unknown id yields null
				// and is rejected just below.
				var group = Context.GetGroup(id, false);
				if (group == null) throw new ArgumentException("The queue group " + id + " is unknown", nameof(id));

				// check if this admin can see it
				Crystal.EnsureQueueGroupIsVisibleByAdmin(group, token);

				// update the group
				group.UpdateCostInfo(xml, true);

				// audit!
				Context.AuditConfigChanged("Cost configuration updated for queue group '" + id + "' ('" + group.Name + "')", token);

				// save changes
				Config.Save();
			}
			catch (Exception e)
			{
				// The group cost update is the group-level counterpart of UpdateCostInfo, with the
				// same save and audit order.
				throw CrystalAWD.ReportError("CrystalQueue.UpdateGroupCostInfo," + id + ",...", e);
			}
		}

		/// <summary>Removes a queue group that no queue uses</summary>
		/// <param name="sessionId">Crystal session id</param>
		/// <param name="id"></param>
		public void DeleteGroup([NotNull] string sessionId, [NotNull] string id)
		{
			try
			{
				Contract.NotNull(id, nameof(id));

				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalQueue.DeleteGroup({id}) by {token}");

				var group = Context.GetGroup(id, false);
				if (group == null) throw new ArgumentException("The queue group " + id + " is unknown", nameof(id));

				// check if this admin can see it
				Crystal.EnsureQueueGroupIsVisibleByAdmin(group, token);

				// A group that any queue still uses cannot be deleted; the message gives the
				// number of member queues.
				var members = group.GetMembers();
				if (members.Count > 0) throw new InvalidOperationException($"Cannot delete queue group '{id}' because it is currently used by {members.Count} queues");

				// remove the group from the caches, then from the config
				Context.RemovePrinterGroup(group);
				// The group is taken out of the context caches first; its XML node is then
				// detached from its parent.
				XmlNode node = group.ConfigNode.Node, parent = node?.ParentNode;
				if (parent != null)
				{
					// The parent node is locked so that no other code that locks the same node
					// changes its children while one is removed.
					lock (parent)
					{
						_ = parent.RemoveChild(node);
					}
				}
				// When the node has no parent, only the caches are updated, but the settings are
				// saved either way.
				Config.Save();

				// Listeners are notified before the audit entry, which still reads group.Name from
				// the removed object.
				PrinterQueueGroup.NotifyConfigChange(Context);
				Context.AuditConfigChanged("Queue group '" + id + "' ('" + group.Name + "') deleted", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.DeleteGroup," + id, e);
			}
		}

		/// <summary>Replaces the configuration of a queue group</summary>
		/// <param name="sessionId">Crystal session id</param>
		/// <param name="id"></param>
		/// <param name="xml">&lt;group id="..."&gt; node</param>
		public void UpdateGroupInfo([NotNull] string sessionId, [NotNull] string id, [NotNull] string xml)
		{
			try
			{
				Contract.NotNull(id, nameof(id));
				Contract.NotNullOrEmpty(xml, nameof(xml));

				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalQueue.UpdateGroupInfo({id}) by {token}");

				var group = Context.GetGroup(id, false);
				if (group == null) throw new ArgumentException("The queue group " + id + " is unknown", nameof(id));
				Crystal.EnsureQueueGroupIsVisibleByAdmin(group, token);

				// The configuration is replaced with the version raised by one, a new item guid,
				// and both local and UTC timestamps of the change.
				group.SetConfig(xml, null, group.ItemVersion + 1, null, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());

				PrinterQueueGroup.NotifyConfigChange(Context);
				Context.AuditConfigChanged("Configuration updated for queue group '" + id + "' ('" + group.Name + "')", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.UpdateGroupInfo," + id + ",...", e);
			}
		}

		/// <summary>Replaces the configuration (server/local) of the local server</summary>
		public void UpdateServerInfo([NotNull] string sessionId, [NotNull] string id, [NotNull] string xml)
		{
			try
			{
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalQueue.UpdateServerInfo({id}) by {token}");
				// Only the local server can be edited, addressed either as "@local" or by its
				// actual server id.
				if (id != "@local" && id != Context.ServerId) throw new InvalidOperationException("The server " + id + " is unknown");

				Context.Server.UpdateQueueInfo(xml);

				// SaveIfPending writes only when the server update left changes pending.
				Config.SaveIfPending();
				Context.AuditConfigChanged($"Configuration updated for server '{id}' ('{Context.Server.Name}')", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.UpdateServerInfo," + id + ",...", e);
			}
		}

		/// <summary>Creates a queue group from its configuration</summary>
		/// <param name="sessionId">Crystal session id</param>
		/// <param name="infos">&lt;group id="..."&gt; node, as GetCreateGroupInfo proposes it</param>
		/// <returns>The id of the new group</returns>
		public string CreateGroup([NotNull] string sessionId, [NotNull] string infos)
		{
			try
			{
				Contract.NotNullOrEmpty(infos, nameof(infos));
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				// The payload is parsed and its root checked here; id checks, duplicate detection
				// and saving are left to AddGroup.
				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(infos);
				}
				catch (XmlException e)
				{
					throw new ArgumentException("Invalid XML data! " + e.Message, e);
				}
				if (doc.DocumentElement?.Name != "group") throw new ArgumentException("Root node 'group' expected!", nameof(infos));
				// Returns the id read from the group node's id attribute.
				return AddGroup(token, doc.DocumentElement);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.CreateGroup,...", e);
			}
		}

		/// <summary>Creates a queue group from the configuration of another one</summary>
		public string CloneGroup(string sessionId, string parentGroup, string groupId, string groupName, string groupDescription, bool clone)
		{
			try
			{
				// Resolves the session to an admin token and defers to the token overload, which
				// does the visibility check on the model group.
				return CloneGroup(Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All), parentGroup, groupId, groupName, groupDescription, clone);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError($"CrystalQueue.CloneGroup,{parentGroup},{groupId}", e);
			}
		}

		/// <summary>Creates the queue group <paramref name="groupId"/> from the configuration of <paramref name="parentGroup"/>; a clone stays synchronized with its model, a duplicate does not</summary>
		/// <returns>The id of the new group</returns>
		public string CloneGroup(Token token, string parentGroup, string groupId, string groupName, string groupDescription, bool clone)
		{
			if (Sioux.IsInfo) Sioux.Info($"CrystalQueue.CloneGroup({parentGroup}, {groupId}, {clone}) by {token}");
			// Only the model's id is validated here; the new groupId is validated later in
			// AddGroup.
			ValidateQueueGroupId(parentGroup);
			var model = Context.GetGroup(parentGroup, false);
			if (model == null) throw new ArgumentException("The queue group " + parentGroup + " is unknown", nameof(parentGroup));
			Crystal.EnsureQueueGroupIsVisibleByAdmin(model, token);

			// A deep copy is taken so that editing the new node leaves the model's settings
			// untouched.
			var node = (XmlElement)model.ConfigNode.Node.CloneNode(true);
			// Every attribute of the copy is dropped, including the model's id and any version or
			// guid attributes, before the new id is set.
			node.Attributes.RemoveAll();
			node.SetAttribute("id", groupId);
			// Model, clone and parent markers are cleared so the copy does not inherit the model's
			// role or its link to another group.
			node.RemoveNodeIfFound("is-model");
			node.RemoveNodeIfFound("is-clone");
			node.RemoveNodeIfFound("parent-group");
			// An empty name falls back to the group id, and a null description becomes an empty
			// string.
			node.CreateNodeIfMissing("group-name").InnerText = string.IsNullOrEmpty(groupName) ? groupId : groupName;
			node.CreateNodeIfMissing("group-description").InnerText = groupDescription ?? string.Empty;
			if (clone)
			{
				// Only a clone gets a parent-group link to the model and an is-clone flag; a
				// duplicate stays independent.
				node.CreateNodeIfMissing("parent-group", model.Id);
				node.CreateNodeIfMissing("is-clone", "true");
			}
			// The copy then goes through the same add path as a group created from scratch.
			return AddGroup(token, node);
		}

		/// <summary>Adds a new &lt;group&gt; node to the configuration and the context</summary>
		private string AddGroup(Token token, XmlElement node)
		{
			// The id must be present and valid before the groups lock is taken.
			var id = node.GetAttribute("id");
			if (string.IsNullOrEmpty(id)) throw new ArgumentException("The queue group id is missing");
			ValidateQueueGroupId(id);

			PrinterQueueGroup group;
			// The existence check and the insert share one write lock, so two concurrent requests
			// with the same id cannot both pass the check.
			using (ThreadMaster.GetWriteLock(Context.PrinterGroupsLock))
			{
				if (Context.GetGroup(id, false) != null) throw new InvalidOperationException("The queue group " + id + " already exists");
				// The node is appended to the config before the group object is built from it,
				// because the constructor receives the appended node.
				var added = Context.ConfigQueueGroups.AppendChild(node);
				try
				{
					group = new PrinterQueueGroup(Context, added);
					Context.AddPrinterGroup_NeedsLocking(group);
				}
				catch
				{
					// If building or registering the group fails, the appended node is removed
					// again so the settings keep no group the context does not know.
					added.ParentNode?.RemoveChild(added);
					throw;
				}
			}
			// Saving and notification happen after the write lock is released.
			Config.Save();

			PrinterQueueGroup.NotifyConfigChange(Context);
			Context.AuditConfigChanged("Queue group '" + id + "' ('" + group.Name + "') created", token);
			return id;
		}

		/// <summary>Imports the configuration of a queue of another server as an external queue</summary>
		public void ImportExternal(string sessionId, string id, string xml)
		{
			try
			{
				var token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo) Sioux.Info($"CrystalQueue.ImportExternal({id}) by {token}");

				// Imports or updates the external queue in a single call; the value of the out
				// parameter is discarded.
				ExternalQueue.ImportOrUpdateExternal(Context, id, xml, false, null, out _);
				Config.SaveIfPending();
				Context.AuditConfigChanged("External queue '" + id + "' imported", token);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.ImportExternal," + id + ",...", e);
			}
		}

		/// <summary>
		/// Derives the id from the device's Id, not from its display name.
		/// </summary>
		public string ExtractId(IHALDevice printer)
		{
			return ExtractId(printer.Id);
		}

		/// <summary>
		/// Turns a printer name into a queue id of the form PREFIX.NAME, where the prefix is the
		/// server id or the print server found in a UNC path. Example: "\\srv1\HP LaserJet 4000
		/// Series" gives prefix "SRV1" and name "HPLASERJET4000SERIES". SERIES is dropped, LASERJET
		/// becomes LJ and "000" becomes K, so "HPLJ4K" goes to the character filter and the result
		/// is "SRV1.HPLJ4K".
		/// </summary>
		public string ExtractId(string name)
		{
			// The set of uppercase letters, digits, underscore and hyphen that KTL.FilterChars is
			// given below.
			const string REJECT = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_-";
			// Default prefix when the name is not a UNC path with a server part.
			string id = this.Context.ServerId.ToUpperInvariant();

			// Accents, case and all spaces and tabs are normalized first, so every replacement
			// below matches uppercase text with no blanks.
			name = KTL.RemoveAccents(name).ToUpperInvariant().Replace(" ", "").Replace("\t", "");
			// remove stuff at start like \\printerserver\
			if (name.StartsWith(@"\\", StringComparison.Ordinal))
			{
				// The search starts at index 2, past the leading backslashes; a UNC name with no
				// further backslash keeps the server-id prefix.
				int p = name.IndexOf('\\', 2);
				if (p > 0)
				{
					// The print server part replaces the server id as the prefix, and only the
					// text after it remains as the name.
					id = name.Substring(2, p - 2);
					name = name.Substring(p + 1);
				}
			}
			// change brand names...
			name = name.Replace("XEROX", "XRX");
			name = name.Replace("EPSON", "EP");
			name = name.Replace("LEXMARK", "LX");
			name = name.Replace("RICOH", "RH");
			name = name.Replace("TOSHIBA", "TOSH");
			name = name.Replace("KONICAMINOLTA", "KM");
			name = name.Replace("KONICA", "KN");
			name = name.Replace("MINOLTA", "MN");
			name = name.Replace("KYOCERA", "KYO");
			name = name.Replace("MITA", "M");
			name = name.Replace("BROTHER", "BRH"); // hl-dcp-fax-mfc
			name = name.Replace("SAMSUNG", "SMG");
			name = name.Replace("SHARP", "SH");
			name = name.Replace("SAGEM", "SAG");
			name = name.Replace("MICROSOFT", "MS");
			// model names
			name = name.Replace("SERIES", "");
			name = name.Replace("LASERJET", "LJ");
			name = name.Replace("DESKJET", "DJ");
			name = name.Replace("DESIGNJET", "DSJ");
			name = name.Replace("BUSINESS", "B");
			name = name.Replace("INKJET", "IKJ");
			name = name.Replace("DOCUMENTCENTRE", "DCT");
			name = name.Replace("DOCUCOLOR", "DC");
			name = name.Replace("DOCUPRINT", "DP");
			// WORKCENTREPRO comes before WORKCENTRE, which would otherwise leave "PRO" behind.
			name = name.Replace("WORKCENTREPRO", "WCP");
			name = name.Replace("WORKCENTRE", "WC");
			name = name.Replace("PHASER", "PHZ");
			name = name.Replace("MAGICOLOR", "MGC");
			name = name.Replace("OPTRA", "OP");
			name = name.Replace("STYLUS", "S");
			name = name.Replace("STUDIO", "STD");
			// COLORPASS must run before COLOR, and DOCUMENTCENTRE before the later DOCUMENT rule.
			name = name.Replace("COLORPASS", "CP");
			name = name.Replace("ADVANCED", "ADV");
			name = name.Replace("COLOR", "C");
			name = name.Replace("PHOTO", "P");
			// protocols
			name = name.Replace("PCL6", "");
			name = name.Replace("PCL5C", "");
			name = name.Replace("PCL5", "");
			name = name.Replace("PCL", "");
			name = name.Replace("POSTSCRIPT", "");
			// common words
			name = name.Replace("PRINTER", "PRN");
			name = name.Replace("IMPRIMANTE", "PRN");
			name = name.Replace("OFFICE", "OFF");
			name = name.Replace("DOCUMENT", "DOC");
			name = name.Replace("IMAGE", "IMG");
			name = name.Replace("WRITER", "WTR");
			// Any run of three zeros becomes K, so 4000 becomes 4K and 10000 becomes 10K.
			name = name.Replace("000", "K");
			name = name.Replace("SALLE", "S");
			name = name.Replace("PUBLIC", "PUB");
			name = name.Replace("ESPACE", "ESP");
			name = name.Replace("COULOIR", "CL");
			name = name.Replace("ESPACE", "ESP");
			name = name.Replace("ETAGE", "ETG");
			name = name.Replace("FLOOR", "FLR");
			name = name.Replace("SERVICE", "SRV");
			name = name.Replace("DEPARTMENT", "DPT");
			name = name.Replace("COMPTABILITE", "COMPTA");
			name = name.Replace("COMMERCIALE", "COMM");
			name = name.Replace("MARKETING", "MKTG");
			name = name.Replace("ETUDIANT", "ETU");
			name = name.Replace("STUDENT", "STU");
			name = name.Replace("SCIENCE", "SCI");
			name = name.Replace("MEDECINE", "MED");
			name = name.Replace("DROITS", "DRT");
			name = name.Replace("LETTRES", "LTR");
			name = name.Replace("SALES", "SLZ");
			name = name.Replace("ROOM", "R");
			name = name.Replace("BUILDING", "BDG");
			name = name.Replace("1ER", "1");
			name = name.Replace("2EME", "2");
			name = name.Replace("3EME", "3");
			name = name.Replace("4EME", "4");
			name = name.Replace("5EME", "5");
			name = name.Replace("2ND", "2");

			// flush all bad chars
			name = KTL.FilterChars(name, REJECT);
			// A name left empty gets a generated name with the current timestamp.
			if (name.Length == 0)
			{
				name = "NEWPRINTER" + DateTime.Now.ToDateTimeString();
			}
			else if (Char.IsDigit(name[0]))
			{
				// A name starting with a digit gets a "P" prefix, so "4K" becomes "P4K".
				name = "P" + name;
			}
			// The prefix and name are joined with a dot.
			id += "." + name;
			return id;
		}

		/// <summary>
		/// Session-based entry point that resolves an admin token and returns the same XML response
		/// as the token overload.
		/// </summary>
		public string GetCreateInfo(string session_id, string shared, string group)
		{
			try
			{
				var token = this.Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				return GetCreateInfo(token, shared, group);
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalQueue.GetCreateInfo," + shared + "," + group, e);
			}
		}

		/// <summary>
		/// Builds the XML response for the new-queue form: session, roles, server and license info,
		/// then an &lt;awd:config&gt; block with a proposed queue. That block is filled in only
		/// when a shared printer is named. It is followed by the lists the form needs (filters,
		/// pricings, groups, pools, queues, directories, print system, geosites) and, when an IP
		/// lookup ran, the matching geosite candidates.
		/// </summary>
		public string GetCreateInfo(Token token, string shared, string group)
		{
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose($"CrystalQueue.GetCreateInfo({shared}, {group}) by {token}");
			}

			try
			{
				// check partner
				bool pmv = Crystal.CheckProductFamily(CrystalProducts.All);

				StringBuilder builder;
				var lp = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

				// The response is opened once here and closed by CloseResponse at the end; every
				// Output call in between appends to the same builder.
				builder = s_builder.OpenResponse();
				Crystal.OutputSessionInfo(builder, token);
				Crystal.OutputRolesInfo(builder, token);
				Crystal.OutputServerInfo(builder, false);
				Crystal.OutputLicenseInfo(builder, false);

				// An empty printer name is treated as no printer, giving the empty <queue/>
				// template.
				if (shared != null && shared.Length == 0) shared = null;

				// check parameters
				if (String.IsNullOrEmpty(group)) group = "default";
				// An unknown group falls back to "default"; only when "default" is also missing
				// does the request fail.
				var srv_group = Context.GetGroup(group, required: false) ?? Context.GetGroup("default", required: false);
				if (srv_group == null)
				{
					throw new ArgumentException("Queue group not found and the 'default' group is missing! Please check the configuration file", nameof(group));
				}

				// check if this admin can see it
				Crystal.EnsureQueueGroupIsVisibleByAdmin(srv_group, token);

				// These locals are set inside the printer branch and read again after
				// </awd:config> for the device info and the geosite candidate block.
				IHALDevice printer = null;
				string ip = null;
				List<GeoSite> sites = null;
				IPAddress matchStart = null;
				IPAddress matchEnd = null;

				// The numeric arguments to the builder calls are indentation depths.
				s_builder.WriteLine(builder, "<awd:config>", 1);
				if (shared != null)
				{
					// The named device must exist and be valid; no queue is proposed for an
					// unknown printer.
					printer = Context.GetDeviceById(shared);
					if (printer == null || !printer.IsValid)
					{
						throw new ArgumentException("The printer '" + shared + "' does not exist!", nameof(shared));
					}

					// A printer already monitored by a queue, either directly or through its "
					// Shadow" device, cannot get a second queue.
					var queue = this.Context.GetQueueByDeviceName(shared);
					if (queue != null)
					{
						throw new InvalidOperationException("The printer '" + shared + "' is already monitored by queue '" + queue.Name + "' (" + queue.Id + ")");
					}

					queue = this.Context.GetQueueByDeviceName(shared + " Shadow");
					if (queue != null)
					{
						throw new InvalidOperationException("The shadow printer '" + shared + " Shadow' is already monitored by queue '" + queue.Name + "' (" + queue.Id + ")");
					}
					
					string queueId = ExtractId(printer);
					if (Context.GetQueue(queueId, required: false) != null)
					{
						int n = 1;
						// When the derived id is taken, a counter is appended: if "SRV1.HPLJ4K"
						// exists, "SRV1.HPLJ4K1", then "SRV1.HPLJ4K2" and so on are tried until
						// one is free.
						while (Context.GetQueue(queueId + n, required: false) != null)
						{
							++n;
						}
						queueId += n;
					}

					s_builder.Write(builder, "<queue", 2);
					s_builder.WriteAttribute(builder, "id", queueId);
					s_builder.WriteAttribute(builder, "enabled", "true");
					// The proposed queue is enabled but paused.
					s_builder.WriteAttribute(builder, "paused", "true");
					s_builder.WriteLine(builder, ">", 0);

					s_builder.WriteTextNode(builder, "queue-name", printer.Id, 3);
					s_builder.WriteTextNode(builder, "queue-description", printer.Description, 3);
					s_builder.WriteTextNode(builder, "queue-group", srv_group.Id, 3);
					s_builder.WriteTextNode(builder, "queue-location", printer.Location, 3);
					// The proposed queue takes its type, color, duplex and large-format settings
					// from its group.
					s_builder.WriteTextNode(builder, "queue-type", "USEGROUP", 3);
					s_builder.WriteTextNode(builder, "queue-color", "group", 3);
					s_builder.WriteTextNode(builder, "queue-duplex", "group", 3);
					s_builder.WriteTextNode(builder, "queue-large", "group", 3);

					// shared printer
					{
						// shared printer
						string sharedName = printer.Id;
						s_builder.WriteTextNode(builder, "prn-shared", sharedName, 3);

						// shadow
						var shadow = Context.GetDeviceById(shared + " Shadow");
						// Port details start from the shared printer and are replaced by the
						// shadow's only when the shadow uses a different port.
						string port = printer.Port;
						var infos = printer.GetPortInfos();
						if (shadow != null && shadow.IsValid)
						{
							s_builder.Write(builder, "<prn-shadow autocreate=\"false\">", 3);
							s_builder.WriteText(builder, shadow.Id);
							s_builder.WriteLine(builder, "</prn-shadow>", 0);
							if (shadow.Port != port)
							{
								port = shadow.Port;
								infos = shadow.GetPortInfos();
							}
						}
						else
						{
							// With no valid shadow device, the template asks for one to be created
							// automatically.
							s_builder.WriteLine(builder, "<prn-shadow autocreate=\"true\"/>", 3);
						}

						// IP detection, device-infos and monitors are written only when the port
						// reports a printer address.
						if (infos != null && !String.IsNullOrEmpty(infos.PrinterIP))
						{
							ip = infos.PrinterIP;
							// A port address that is not a literal IP is resolved once through
							// DNS; on a non-fatal failure only a warning is logged, and ip keeps
							// the host name, which then fails the IP parse used for geosite
							// matching.
							if (!IPAddressHelpers.IsValidIP(ip))
							{
								// the address is incorrectly configured as a DNS name. Let's make one final attempt at resolving it
								try
								{
									ip = this.Context.Dns.GetHostIp(ip);
								}
								catch (Exception e) when (!e.IsFatalError())
								{
									Sioux.Warning($"Failed to resolve IP address for port address '{ip}' or printer '{shared}': [" + e.GetType().Name + "] " + e.Message);
								}
							}
							Sioux.Info("Autodetected IP address " + infos.PrinterIP + " (snmp " + (infos.SnmpKey == null ? "n/a" : "***") + ") for '" + printer.Name + "' (" + port + ")");
							s_builder.WriteLine(builder, "<device-infos>", 0);
							// device-ip is written from the port's original address, not from the
							// address resolved above.
							s_builder.WriteTextNode(builder, "device-ip", infos.PrinterIP, 1);
							if (!String.IsNullOrEmpty(infos.SnmpKey))
							{
								s_builder.WriteTextNode(builder, "device-snmp-read-community", infos.SnmpKey, 1);
							}
							s_builder.WriteLine(builder, "</device-infos>", 0);
							// The NETMON monitor is enabled only when the product family check
							// passes.
							if (pmv)
							{
								s_builder.WriteLine(builder, "<monitors><NETMON enabled=\"true\"/></monitors>", 0);
							}
							else
							{
								s_builder.WriteLine(builder, "<monitors><NETMON enabled=\"false\"/></monitors>", 0);
							}
						}

						// try to match the geosite based on the ip's
						string selectedSite = null;
						// A geosite is preselected only when the device IP parses and exactly one
						// site matches; with no match or several matches geosite-id is "$unknown".
						if (IPAddress.TryParse(ip, out IPAddress deviceIpAddr) && Context.GeoSitesManager.TryGetMatchesForIp(deviceIpAddr, out matchStart, out matchEnd, out sites) && sites.Count == 1)
						{	
							selectedSite = sites[0]?.Id;
						}
						s_builder.WriteTextNode(builder, "geosite-id", selectedSite ?? "$unknown", 0);
						s_builder.WriteLine(builder, "<checkout>", 3);
						s_builder.WriteTextNode(builder, "pay-for-printing", false, 4);
						s_builder.WriteTextNode(builder, "use-group", true, 4);
						s_builder.WriteLine(builder, "<conditions/>", 4);
						s_builder.WriteLine(builder, "<payments>", 4);
						s_builder.WriteTextNode(builder, "use-group", true, 4);
						s_builder.WriteTextNode(builder, "no-pmv", true, 4);
						s_builder.WriteLine(builder, "</payments>", 4);
						s_builder.WriteLine(builder, "</checkout>", 3);
						s_builder.WriteLine(builder, "<cost>", 3);
						s_builder.WriteTextNode(builder, "use-group", true, 4);
						s_builder.WriteLine(builder, "</cost>", 3);
						s_builder.WriteLine(builder, "<redirect>", 3);
						s_builder.WriteTextNode(builder, "force-redirect", false, 4);
						s_builder.WriteTextNode(builder, "failure-redirect", false, 4);
						s_builder.WriteLine(builder, "</redirect>", 3);

						s_builder.WriteLine(builder, "<security>", 3);
						s_builder.WriteNodeAttribute(builder, "visibility", "default", "accept", 4);
						s_builder.WriteNodeAttribute(builder, "print", "default", "accept", 4);
						s_builder.WriteLine(builder, "<admin default=\"reject\">", 4);
						s_builder.WriteLine(builder, "<cond user=\"$ROLE_ADMINQUEUES\" type=\"accept\"/>", 5);
						s_builder.WriteLine(builder, "</admin>", 4);

						s_builder.WriteNodeAttribute(builder, "jobs_self", "default", "accept", 4);
						s_builder.WriteNodeAttribute(builder, "jobs_others", "default", "reject", 4);
						s_builder.WriteNodeAttribute(builder, "delete_self", "default", "accept", 4);
						s_builder.WriteNodeAttribute(builder, "delete_others", "default", "reject", 4);
						s_builder.WriteNodeAttribute(builder, "unblock_self", "default", "accept", 4);
						s_builder.WriteNodeAttribute(builder, "unblock_others", "default", "reject", 4);
						s_builder.WriteNodeAttribute(builder, "archive_self", "default", "accept", 4);
						s_builder.WriteNodeAttribute(builder, "archive_others", "default", "reject", 4);
						s_builder.WriteNodeAttribute(builder, "transfert_self", "default", "accept", 4);
						s_builder.WriteNodeAttribute(builder, "transfert_others", "default", "reject", 4);
						s_builder.WriteLine(builder, "</security>", 3);

						s_builder.WriteLine(builder, "<queue-config>", 3);
						// The win32 block is written only on the WIN32 print system; a null
						// desired mode is written as "keep".
						if (Context.PrintSystem.Id == "WIN32")
						{
							var emf = Win32Spool.DefaultEmfDesiredMode();
							var csr = Win32Spool.DefaultCsrDesiredMode();
							string emfText = emf == null ? "keep" : emf.Value ? "true" : "false";
							string csrText = csr == null ? "keep" : csr.Value ? "true" : "false";

							s_builder.WriteLine(builder, "<win32><emf-enabled>" + emfText + "</emf-enabled><csr-enabled>" + csrText + "</csr-enabled></win32>", 4);
						}

						s_builder.WriteLine(builder, "<spool-sending>", 4);
						// Protocol choice: no IPP URI gives RAW; a URI starting with https or ipps
						// gives IPPS; any other URI gives IPP.
						s_builder.WriteLine(builder, "<default-protocol>" + (String.IsNullOrEmpty(infos?.IppUri) ? "RAW" : infos.IppUri.StartsWith("https", StringComparison.OrdinalIgnoreCase) || infos.IppUri.StartsWith("ipps", StringComparison.OrdinalIgnoreCase) ? "IPPS" : "IPP") + "</default-protocol>", 5);
						s_builder.WriteLine(builder, "<printer-address>" + infos?.PrinterIP + "</printer-address>", 5);
						if (!String.IsNullOrEmpty(infos?.IppUri))
						{
							var uri = new Uri(infos.IppUri);
							// A scheme ending in "s", such as https or ipps, selects the <ipps>
							// element; any other scheme selects <ipp>.
							bool isHttps = uri.Scheme.EndsWith("s", StringComparison.OrdinalIgnoreCase);
							if (!isHttps)
								s_builder.WriteLine(builder, "<ipp><enabled>true</enabled><printer-uri>" + infos.IppUri + "</printer-uri></ipp>", 0);
							else
								s_builder.WriteLine(builder, "<ipps><enabled>true</enabled><printer-uri>" + infos.IppUri + "</printer-uri></ipps>", 0);
						}
						s_builder.WriteLine(builder, "</spool-sending>", 4);
						s_builder.WriteLine(builder, "</queue-config>", 3);

						s_builder.WriteLine(builder, "<backup>", 3);
						s_builder.WriteTextNode(builder, "use-group", true, 4);
						s_builder.WriteLine(builder, "</backup>", 3);
					}

					s_builder.WriteLine(builder, "</queue>", 2);
				}
				else
				{ // No printer
					// Without a printer the config block holds only an empty queue element.
					s_builder.WriteLine(builder, "<queue/>", 2);
				}

				s_builder.WriteLine(builder, "</awd:config>", 1);
				// Device details are added only for the valid printer found above.
				if (printer != null && printer.IsValid)
				{ // checkout options
					this.OutputDeviceInfo(builder, printer, false, true, lp);
				}

				// OUTPUT: FILTRE
				Crystal.Filters.OutputListFiltersInfo(builder, true, true, true, false, false, lp, false);

				// OUTPUT: PRICING
				Crystal.OutputListPricingsInfo(builder, false, false, lp);

				// OUTPUT: CODES
				if (pmv)
				{
					Crystal.OutputPmvCodesInfo(builder, false, lp);
				}

				// OUPUT: INSTANCES
				if (pmv)
				{
					Crystal.OutputListInstancesInfo(builder, false, lp);
				}

				// OUTPUT: QUEUE_GROUPS
				OutputQueueGroupsInfo(builder, true, token, lp);

				// OUTPUT: JOB_POOLS
				OutputJobPoolsInfo(builder, lp);

				// OUTPUT: QUEUES
				OutputQueuesInfo(builder, false, token, lp, CrystalQueueDetails.Compact);

				// OUTPUT: DIRECTORIES
				Crystal.Directories.OutputListDirectoriesInfo(builder, false);

				// OUTPUT: PRINT_SYSTEM
				OutputPrintSystemInfo(builder, this.Context.PrintSystem);

				// OUTPUT: BOX_INFO
				OutputBoxIds(builder);

				// GEOSITES
				Crystal.GeoSites.OutputListGeoSitesInfo(builder, CrystalGeoSite.CrystalGeoSiteDetails.IdNameOnly);

				// GEOSITES MATCH OF IP RANGE
				if (sites != null)
				{
					// Written whenever the geosite lookup assigned a candidate list, even when one
					// site was preselected, together with the address and the matched range
					// bounds.
					s_builder.Write(builder, "<awd:geosite-candidates", 1);
					s_builder.WriteAttribute(builder, "ip-address", ip);
					s_builder.WriteAttribute(builder, "begin", matchStart?.ToString());
					s_builder.WriteAttribute(builder, "end", matchEnd?.ToString());
					s_builder.WriteLine(builder, ">", 0);
					foreach(var site in sites)
					{
						s_builder.WriteTextNode(builder, "awd:candidate", site.Id, 2);
					}
					s_builder.WriteLine(builder, "</awd:geosite-candidates>", 1);
				}

				// Done!
				string xml = s_builder.CloseResponse(builder);

				return xml;
			}
			catch (Exception e)
			{
				// Errors are wrapped here with the printer and group arguments; the session
				// overload wraps them again with the same context.
				throw CrystalAWD.ReportError("CrystalQueue.GetCreateInfo," + shared + "," + group, e);
			}
		}

	}

}
