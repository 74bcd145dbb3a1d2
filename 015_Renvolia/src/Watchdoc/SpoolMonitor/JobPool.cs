using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Globalization.Wml;
using Renvolia.IO.Hashing;
using Renvolia.Reactive;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Threading.Scheduling;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Tags;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	[DebuggerDisplay("Id={Id}, Name={Name}")]
	public partial class JobPool : IJobPool, IReplicableItem
	{

		#region Logging...

		public static readonly SiouxSink Sioux = new SiouxSink("SPL", "JobPool");

		#endregion

		#region Private Members...

		/// <summary>XML Node pointing to <[job-pools]/job-pool[Id='\1']</summary>
		internal ConfigNode ConfigPool;

		/// <summary>Cached value for <see cref="RemoteQueueMode"/></summary>
		private string m_cachedMode;

		/// <summary>Cached value for <see cref="Tags"/></summary>
		private TagEvaluator m_cachedTags;

		#endregion

		#region Public Properties...

		/// <summary>Return the Watchdoc context that owns this pool.</summary>
		public WatchdocContext Context { get; }

		/// <summary>Short name (identifier) of the pool.</summary>
		public string Id { get; }

		/// <summary>Second name (displayed) of the pool.</summary>
		public string Name
		{
			// Falls back to Id when no pool-name is configured.
			get { return this.ConfigPool.GetString("pool-name", this.Id); }
		}

		/// <summary>Short description of the pool</summary>
		public string Description
		{
			get { return this.ConfigPool.GetString("pool-description", String.Empty); }
		}

		/// <summary>Remote Queue mode of the pool: Determines if and how jobs are depooled from remote queues matching this pool</summary>
		/// <remarks>Cache value stored in <see cref="m_cachedMode" /></remarks>
		public string RemoteQueueMode
		{
			// The cache is cleared only by ResetInternalCache. Config edits made any other way are
			// not seen until then.
			get { return m_cachedMode ?? ComputeMode(); }
		}

		/// <summary>
		/// The slow path is kept out of line so the getter stays small.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private string ComputeMode()
		{
			string mode = this.ConfigPool.GetString("remote-queue-mode", "OFF");
			m_cachedMode = mode;
			return mode;
		}

		/// <summary>Tag Evaluator used to match servers.</summary>
		public TagEvaluator Tags
		{
			// Two threads may both parse on a cold cache. Each stores a value parsed from the same
			// config.
			get { return m_cachedTags ?? ComputeTags(); }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private TagEvaluator ComputeTags()
		{
			var expr = TagEvaluator.Parse(this.ConfigPool.GetString("tags"));
			m_cachedTags = expr;
			return expr;
		}

		/// <summary>
		/// Must be called after the pool's XML changes, otherwise RemoteQueueMode and Tags keep
		/// returning the values parsed earlier.
		/// </summary>
		internal void ResetInternalCache()
		{
			m_cachedMode = null;
			m_cachedTags = null;
		}

		#endregion

		/// <summary>Returns the List of Queues inside this JobPool</summary>
		/// <returns>List of JobQueues (maybe empty)</returns>
		public List<JobQueue> GetMembers()
		{
			return this.Context.GetQueuesByTicketPool(this.Id);
		}

		public bool Accept(IServerView server)
		{
			Contract.NotNull(server, nameof(server));
			// Throws on a null server. The match uses the cached Tags, so it reflects the config
			// as of the last cache reset.
			return this.Tags.Match(server.Tags);
		}

		/// <summary>Constructor of a JobPool from an XML Definition</summary>
		/// <param name="context"></param>
		/// <param name="config"></param>
		public JobPool(WatchdocContext context, ConfigNode config)
		{
			this.Context = context;

			string id = config.GetString("@id", null);
			// A pool without an id cannot be indexed or replicated, so construction fails.
			if (String.IsNullOrEmpty(id)) throw new InvalidOperationException("Missing @id in job-pool configuration at " + config.XPath + " !");
			this.Id = id;

			string guid = config.GetString("@item-guid", null);
			if (String.IsNullOrWhiteSpace(guid))
			{ // The node does not contains a valid Guid (maybe this is the first time we see this guy?)
				// The two built-in pools get fixed GUIDs, and every other id gets one derived from
				// its name. That keeps a regenerated GUID equal to the one any other server
				// computed.
				switch (id)
				{
					case "local": guid = "57415443-4844-4f43-0008-000000000001"; break;
					case "global": guid = "57415443-4844-4f43-0008-000000000002"; break;
					default: guid = CreateNewGuidFromPoolId(this.Id); break;
				}

				//WARNING: we need to write it back to the underlying XML configuration so that the Guid is cached for the next startup !
				// => Use the ConfigNodes APIs and do NOT call XmlNode.SetAttribute(...)
				config.SetString("@item-guid", guid);
				// A freshly generated GUID starts the item at version 1.
				config.SetLong("@item-version", 1L);
				if (Sioux.IsVerbose) Sioux.Verbose("Generated new GUID {" + guid + "} for Job Pool '" + id + "'");
			}

			this.ItemGUID = guid;

			//note: keeps a reference to the QueueGroup's config node
			this.ConfigPool = config;

			//note: we need this !
			this.CommandStream = new JobTicketEventStream(this);
		}

		/// <summary>Create a named Guid for a Job Pool using its id.</summary>
		public static string CreateNewGuidFromPoolId(string id)
		{
			Contract.NotNull(id, nameof(id));

			// Prepend the XID-POOL to the hash: this guarantees that the GUID's are from a different namespace and won't collide with XID-QUEUES ou XID-CONFIG ones!
			var rawHash = Fnv1Hash64.FromBytes(Encoding.UTF8.GetBytes(id));
			// Deterministic, so every server derives the same GUID for the same id. The 16 hex
			// digits are split 4 + 12, e.g. "0123456789abcdef" ends the GUID with
			// "-0123-456789abcdef".
			var strHash = KTL.Swap64(rawHash).ToString("x16");

			return "57415443-4844-4f48-" + strHash.Substring(0, 4) + "-" + strHash.Substring(4);
		}

		internal static void NotifyConfigChange(WatchdocContext context)
		{
			context.Server.ConfigHasChanged("job-pools", false);
		}

		public static IEnumerable<IReplicableItem> ListReplicableItems(WatchdocContext context)
		{
			foreach (var pool in context.EnumJobPools())
			{
				if (pool == null) continue;
				// Only global pools are replicated, and the pool with id "local" is skipped even
				// if flagged global.
				if (pool.ItemScopeIsLocal) continue; // not a global pool

				if (pool.Id == "local") continue; //HACKHACK: To prevent the Local pool from being fowarded !

				yield return pool;
			}
		}

		internal static void InsertOrUpdateReplicableItem(WatchdocContext context, string owner, string id, string guid, long version, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			Contract.NotNull(xml, nameof(xml));

			// Replication is only accepted on a domain member that is not the master, and never
			// for items this server owns.
			if (owner == context.Server.Id) throw new ArgumentException("Cannot synch a Job Pool coming from ourselves!", nameof(owner));
			if (!context.Server.IsMemberOfDomain || context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			// The same lock as RemoveReplicableItem, so an insert and a delete of pools cannot
			// interleave.
			lock (context.JobPools)
			{
				var localExisting = context.GetJobPool(id, false /* avoid infinite recursions... ;) */);
				// A pool unknown by id but whose GUID is already used by another local id is
				// refused, so the config never holds two job-pool nodes with the same item-guid.
				if (localExisting == null)
				{
					var nodeByGuid = context.ConfigJobPools.SelectSingleNode("job-pool[@item-guid='" + guid + "']");
					if (nodeByGuid != null)
					{
						throw new InvalidOperationException("Job Pools configuration is out of synch: The pool with GUID '" + guid + "' is named '" + KTL.GetAttribute(nodeByGuid, "id", "?") + "' locally, but '" + id + "' on the master. Please delete or rename the local version of the pool and try again.");
					}
				}

				if (localExisting == null)
				{ // Create a new Job Pool
					var document = new XmlDocument();
					document.LoadXml(xml);

					// Unlike SetConfig, a malformed document surfaces here as the XmlException
					// from LoadXml.
					if (document.DocumentElement?.Name != "job-pool") throw new ArgumentException("Invalid XML syntax: Expecting a 'job-pool' root node but got: " + document.DocumentElement?.Name, nameof(xml));
					string xmlId = KTL.GetAttribute(document.DocumentElement, "id", null);
					if (xmlId != id) throw new ArgumentException("XML document does not match expected id ('" + xmlId + "' != '" + id + "')");

					//ajouter les attributs du GUID + version + propriétaire
					var node = context.ConfigJobPools.AppendChild(document.DocumentElement);
					// Looked up again by id so the ConfigNode wraps the node now inside the
					// job-pools section.
					var cnode = context.ConfigJobPools.GetConfigNode("job-pool[@id='" + id + "']");

					if (!String.IsNullOrEmpty(guid)) cnode.SetString("@item-guid", guid);
					// With no version given, no @item-version is written and ItemVersion reads 0.
					if (version > 0L) cnode.SetLong("@item-version", version);
					if (!String.IsNullOrEmpty(owner)) cnode.SetString("@item-owner", owner);

					localExisting = new JobPool(context, cnode);
					context.AddJobPool(localExisting);

					Config.SaveLater(); //write to file as soon as possible
				}
				else
				{ // Replace the existing Job Pool with the new one (check version for consistency?)

					// No log entry when the owner changes on a pool still at version 1 with no
					// modified date. A pool with no owner logs a takeover, and one edited
					// elsewhere logs a warning.
					if (localExisting.ItemOwner != owner)
					{
						if (String.IsNullOrEmpty(localExisting.ItemOwner))
						{ // takeover from a local version
							Sioux.Info(String.Format(
								"The configuration of local Job Pool '{0}' (version {1}, modified {2}) has been taken over by a Job Pool with same id from Master server '{3}' (version {4}, modified {5:O}, etag {6}) !",
									id, localExisting.ItemVersion, StringConverters.ToDateTimeString(localExisting.ItemLastModified),
									owner, version, modified, etag));
						}
						else if (localExisting.ItemVersion != 1L || localExisting.ItemLastModified != DateTime.MinValue)
						{ // being updated by another server 
							Sioux.Warning(String.Format(
								"The configuration of local Job Pool '{0}' (version {1}, modified {2}) will be overwritten by the config from Master server '{3}' (version {4}, modified {5:O}, etag {6}) !",
									id, localExisting.ItemVersion, StringConverters.ToDateTimeString(localExisting.ItemLastModified),
									owner, version, modified, etag));
						}
					}

					// Null tells SetConfig to leave @item-guid untouched, so only a differing
					// master GUID is written. SetConfig also updates ItemGUID to the written value.
					string newGuid = localExisting.ItemGUID != guid ? guid : null;

					if (newGuid != null)
					{
						Sioux.Warning("The local Job Pool '" + id + "' was using a different GUID ('" + localExisting.ItemGUID + "') than the same pool on the Master server ('" + guid + "'). The local version has been overwritten !");
					}

					localExisting.SetConfig(xml, newGuid, version, owner, modified, modifiedUtc, etag);

					Config.SaveLater(); //write to file as soon as possible
				}

			}
		}

		internal static void RemoveReplicableItem(WatchdocContext context, string owner, string id, string guid)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));

			if (owner == context.Server.Id) throw new ArgumentException("Cannot synch a job-pool coming from ourselves!", nameof(owner));
			if (!context.Server.IsMemberOfDomain || context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			lock (context.JobPools)
			{
				var localExisting = context.GetJobPool(id, false /* avoid infinite recursions ;) */);

				// Nothing to delete when no pool has this id. It is ignored if the GUID is
				// unknown, and refused if another pool holds the GUID.
				if (localExisting == null)
				{ // does not exist
					var nodeByGuid = Config.SelectSingleNode("job-pools/job-pool[@item-guid='" + guid + "']");
					if (nodeByGuid == null) return; // silently ignore
					throw new InvalidOperationException("Cannot delete Job Pool '" + id + "' with GUID '" + guid + "' because there is another pool '" + KTL.GetAttribute(nodeByGuid, "id", "?") + "' using the same GUID! You will need to update the config or server " + context.ServerId + " manually");
				}

				// The id matches but the GUID differs, so this is not the master's pool and it is
				// kept.
				if (localExisting.ItemGUID != guid)
				{
					throw new InvalidOperationException("Cannot delete Job Pool '" + id + "' because its GUID '" + localExisting.ItemGUID + "' is different than the GUID on the master '" + guid + "'. You will need to update the config of server " + context.ServerId + " manually");
				}

				// A pool still referenced locally is not deleted. Clearing the owner and is-global
				// turns it into a local pool, so ItemScopeIsLocal becomes true and
				// ListReplicableItems stops offering it.
				if (localExisting.IsUsed())
				{
					if (Sioux.IsDebug) Sioux.Debug("Creating local copy of Job Pool '" + id + "' (" + localExisting.Name + ") because it is used by at least one group or queue on server  " + context.ServerId + "...");

					// On réinitialise tous les attributs pour que ca ressemble a un pool créé localement !
					localExisting.ConfigPool.SetString("@item-owner", null);
					localExisting.ConfigPool.SetBoolean("is-global", false);
					Config.SaveLater();

					if (Sioux.IsInfo) Sioux.Info("Local copy of Job Pool '" + id + "' (" + localExisting.Name + ") has been created because it is still used on server " + context.ServerId + ".");
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Removing local copy of Job Pool '" + id + "' (" + localExisting.Name + ") from server " + context.ServerId);

					// remove from list in context
					context.RemoveJobPool(localExisting);

					// remove from config file
					var xnode = localExisting.ConfigPool.Node;
					// A null parent means the node is already detached, so there is nothing to
					// remove or save.
					var parent = xnode?.ParentNode;
					if (parent != null)
					{
						lock (parent)
						{
							parent.RemoveChild(xnode);
						}
						Config.SaveLater();
					}

					if (Sioux.IsInfo) Sioux.Info("Local copy of Job Pool '" + id + "' (" + localExisting.Name + ") has been removed from server " + context.ServerId);
				}
			}
		}

		/// <summary>Return the list of servers that can use this JobPool</summary>
		public List<IServerView> GetMatchingServers()
		{
			var server = this.Context.Server as MemberServer;
			// Empty when this server is not a MemberServer. Otherwise it returns live members that
			// are neither slaves nor standbys and whose tags match.
			return server == null ? new List<IServerView>(0) : server.DomainController.FindMembers(false, false, false, this.Accept).ToList();
		}

		#region IWatchdocReplicable implementation...

		public string ItemType { get { return "job-pool"; } }
		public string ItemGUID { get; private set; }
		public long ItemVersion { get { return this.ConfigPool.GetLong("@item-version", 0L); } }
		public string ItemLocalId { get { return this.Id; } }
		public bool ItemScopeIsLocal { get { return !this.ConfigPool.GetBoolean("is-global", false); } }
		public DateTime ItemLastModified { get { return this.ConfigPool.GetDate("@item-modified", DateTime.MinValue); } }
		public DateTime ItemLastModifiedUtc { get { return this.ConfigPool.GetDate("@item-modified-utc", DateTime.MinValue); } }
		public string ItemEtag { get { return this.ConfigPool.GetString("@item-etag", null); } }
		public string ItemOwner { get { return this.ConfigPool.GetString("@item-owner", null); } }
		public string ItemGetData(out string format)
		{
			format = "xml";
			return this.ConfigPool.OuterXml;
		}

		public bool IsUsed()
		{
			// A pool counts as used when some queue or group takes tickets from it, or when a
			// redirection source refers to it as "#" + Id.
			if (Context.IndexByJobTicketPool.Contains(this.Id)) return true;

			// note: currently, we don't distribute redirection rules, so we will not find any...
			if (Context.IndexRedirectionSources.Contains("#" + this.Id)) return true;

			return false;
		}

		public List<IReplicableItem> ItemGetDependencies() { return null; }

		public void SetConfig(string xml, string newGuid, long newVersion, string newOwner, DateTime dateModified, DateTime dateModifiedUtc, string etag)
		{
			// validate incoming xml
			var doc = new XmlDocument();
			// The document is parsed and checked before the lock is taken, so bad or mismatched
			// data throws without touching the live config node.
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException e)
			{
				throw new ArgumentException("Invalid XML data! " + e.Message, e);
			}
			if (doc.DocumentElement?.Name != "job-pool") throw new ArgumentException("Root node 'job-pool' expected!", nameof(xml));
			if (doc.DocumentElement.GetAttribute("id") != this.Id) throw new ArgumentException("This XML data is referencing a different Job Pool than " + this.Id + " (=" + doc.DocumentElement.GetAttribute("id") + ")");

			lock (this)
			{
				var xnode = this.ConfigPool.Node;
				if (xnode == null) throw new ArgumentException("Job Pool node '" + Id + "' not found in config", nameof(xml));

				// replace the inner xml with
				xnode.InnerXml = doc.DocumentElement.InnerXml;

				// update internal cached values
				ConfigPool.Update();

				// update version and meta attributes
				if (!string.IsNullOrEmpty(newGuid)) { ConfigPool.SetString("@item-guid", newGuid); this.ItemGUID = newGuid; }
				// Each meta attribute is written only when a value is given. A version of zero or
				// less, DateTime.MinValue, a null etag or an empty guid or owner keeps the current
				// local value.
				if (newVersion > 0L) ConfigPool.SetLong("@item-version", newVersion);
				if (dateModified != DateTime.MinValue) ConfigPool.SetDate("@item-modified", dateModified);
				if (dateModifiedUtc != DateTime.MinValue) ConfigPool.SetDate("@item-modified-utc", dateModifiedUtc);
				if (etag != null) ConfigPool.SetString("@item-etag", etag);
				if (!string.IsNullOrEmpty(newOwner)) ConfigPool.SetString("@item-owner", newOwner);

				// Runs after the new XML is in place, so the next RemoteQueueMode or Tags read
				// parses the replicated settings rather than the old cached ones.
				ResetInternalCache();
			}

			SynchConfigWithDatabase();
		}

		/// <summary>Apply all the run-time parameters to all servers that have an impact in the near future.</summary>
		internal void SynchConfigWithDatabase()
		{
			// nothing...
		}

		#endregion

		#region JobTicketPool...

		private sealed class JobTicketRegistration
		{
			public JobPool Pool { get; }
			public IJob Job { get; }
			public string JobId { get; }
			public string PoolId { get; }

			internal bool Alive { get; set; }

			public JobTicketRegistration(JobPool pool, IJob job)
			{
				this.Pool = pool;
				this.Job = job;
				this.JobId = job.JobId;
				this.PoolId = job.QueueId;
			}
		}

		[DebuggerDisplay("{Command,nq}(Job[{Registration.JobId}], Registration.QueueId)")]
		private sealed class JobTicketEvent
		{
			public string Command { get; }
			public JobTicketRegistration Registration { get; }

			public JobTicketEvent(string cmd, JobTicketRegistration reg)
			{
				this.Command = cmd;
				this.Registration = reg;
			}
		}

		/// <summary>Add a Job to the Ticket Queue Pool (if pool is whitelisted)</summary>
		/// <remarks>If the job has a concrete handle on a physical ticket pool, if will be added to it automatically, without going throw this method</remarks>
		public IDisposable RegisterTicket(IJob job)
		{
			//note: IWatchdocJob instances are themselves disposable !

			if (job.State == JobState.Done || job.State == JobState.Removed)
			{
				if (Sioux.IsProfile) Sioux.Profile($"Skipping registering of Job[{job.JobId}] on pool '{this.Id}' because it is already complete.");
				// Callers get null, not a handle, for jobs already Done or Removed.
				return null;
			}

			var reg = new JobTicketRegistration(this, job);

			lock (this.Lock)
			{
				// Registering the same JobId again replaces the earlier registration. Disposing
				// the older handle later then does nothing, because UnRegister checks reference
				// identity.
				this.RegistrationByJobId.TryGetValue(job.JobId, out var prevReg);
				this.RegistrationByJobId[job.JobId] = reg;

				if (Sioux.IsDebug) Sioux.Debug($"Queuing registration of ticket for Job[{job.JobId}] on pool '{this.Id}'...");
				// The add event is queued under Lock, so a later UnRegister for the same
				// registration can only queue its remove after it.
				PostAddTicket(reg);
			}

			//note: Disposable.Create is garanteed to only be called once, no matter what !
			return Reactive.Disposables.Disposable.Create(reg, x =>
			{
				x.Pool.UnRegister(x);
			});
		}

		private object Lock { get; } = new object();

		private Dictionary<string, JobTicketRegistration> RegistrationByJobId { get; } = new Dictionary<string, JobTicketRegistration>();

		private void UnRegister(JobTicketRegistration reg)
		{
			lock (this.Lock)
			{
				// Only the registration currently stored for this JobId may remove it. An older
				// handle must not remove a newer registration or queue a remove for it.
				if (!this.RegistrationByJobId.TryGetValue(reg.JobId, out var actualReg) || !ReferenceEquals(actualReg, reg))
				{ // the job has been registered again in the meantime ?
					return;
				}
				this.RegistrationByJobId.Remove(reg.JobId);

				lock (reg)
				{
					if (!reg.Alive)
					{
						reg.Alive = false;
						PostRemoveTicket(reg);
					}
				}
			}
		}

		/// <summary>Command Stream: Event class</summary>
		private sealed class JobTicketEventStream : BufferedMessageDispatcher<JobTicketEvent>
		{
			public JobPool Pool { get; }

			public JobTicketEventStream(JobPool pool)
			{
				this.Pool = pool;
			}

			public void Send(JobTicketEvent evt)
			{
				// ReSharper disable once RedundantArgumentDefaultValue
				Post(in evt);
			}

			protected override async Task Dispatch(Segment segment, CancellationToken ct)
			{
				// Events in a segment run one at a time in order. A failing event is logged and
				// the rest still run, unless cancellation was requested, which drops the remainder
				// of the segment. Fatal errors are not caught.
				foreach (var evt in segment)
				{
					try
					{
						await this.Pool.ExecuteCommand(evt, ct).ConfigureAwait(false);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						if (Sioux.IsWarning) Sioux.Warning($"Failed to execute JobTicket event '{evt.Command}' for Job[{evt.Registration?.JobId}]", e);
						if (ct.IsCancellationRequested) return;
					}
				}
			}

		}

		/// <summary>Hands a ticket event to the cluster's JobTicketManager (when the cluster runs), as the job queues notify their blocked jobs</summary>
		private Task ExecuteCommand(JobTicketEvent evt, CancellationToken ct)
		{
			var tickets = this.Context.ClusterEnabled ? this.Context.ClusterManager.JobTicketManager : null;
			if (tickets == null || ct.IsCancellationRequested) return Task.CompletedTask;

			var reg = evt.Registration;
			string userId = reg.Job.Token?.Account ?? reg.Job.Domain + "\\" + reg.Job.User;
			switch (evt.Command)
			{
				case "add": tickets.NotifyNewJob(userId, reg.PoolId, reg.JobId); break;
				case "remove": tickets.NotifyRemoveJobs(userId, reg.PoolId, reg.JobId); break;
				default: throw new NotSupportedException($"Unknown JobTicket command '{evt.Command}'");
			}
			return Task.CompletedTask;
		}

		private void PostAddTicket(JobTicketRegistration reg)
		{
			CommandStream.Send(new JobTicketEvent("add", reg));
		}

		private void PostRemoveTicket(JobTicketRegistration reg)
		{
			CommandStream.Send(new JobTicketEvent("remove", reg));
		}

		private JobTicketEventStream CommandStream { get; }

		#endregion

		/// <summary>Try to localize the config if required.</summary>
		/// <returns>True if a change was made, otherwise false</returns>
		internal bool LocalizeIfRequired(WmlLanguagePack wmlPack)
		{
			bool modified = false;

			lock (this)
			{
				var name = this.ConfigPool.GetString("pool-name", string.Empty);
				// Only values still holding a "$WML{" marker are translated, so a second call
				// changes nothing and returns false.
				if (name.StartsWith("$WML{", StringComparison.Ordinal))
				{
					this.ConfigPool.SetString("pool-name", wmlPack.Translate(name));
					modified = true;
				}
				var desc = this.ConfigPool.GetString("pool-description", string.Empty);
				if (desc.StartsWith("$WML{", StringComparison.Ordinal))
				{
					this.ConfigPool.SetString("pool-description", wmlPack.Translate(desc));
					modified = true;
				}
				if (modified)
				{
					// Any translation bumps the version (e.g. 3 to 4) and issues a new etag, so
					// the change is seen as a new revision of the item.
					this.ConfigPool.SetLong("@item-version", this.ItemVersion + 1L);
					this.ConfigPool.SetDate("@item-modified", DateTime.Now);
					this.ConfigPool.SetDate("@item-modified-utc", DateTime.UtcNow);
					this.ConfigPool.SetString("@item-etag", Guid.NewGuid().ToString());
				}
			}

			return modified;
		}

	}
}
