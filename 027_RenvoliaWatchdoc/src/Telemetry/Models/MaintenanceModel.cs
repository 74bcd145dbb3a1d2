/*
 * Reads the maintenance section of an XML configuration into typed settings: a global switch and
 * frequency, three blacklists and one settings object per scheduled task. The XmlNode constructor
 * selects each task's own child element and fills the matching BaseConfigTask subclass, passing
 * per-field default arguments to GetTag, GetTagBool and GetTagInt. The last three classes only
 * bundle a task or ids with extra data, and nothing in this file fills them.
 */
namespace Renvolia.Watchdoc.Telemetry.Models
{
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Xml;
	using Renvolia.Tools;
	using Renvolia.Diagnostics.Contracts;

	public class MaintenanceModel
	{
		public bool IsEnabled { get; set; }
		public string Frequency { get; set; }
		public List<string> DriversBlacklist { get; set; }
		public List<string> NamesBlacklist { get; set; }
		public List<string> ModelsBlacklist { get; set; }

		public PurgeJobsConfigTask PurgeJobsTask { get; set; }
		public DeleteQueuesConfigTask DeleteQueuesTask { get; set; }
		public CreateQueuesConfigTask CreateQueuesTask { get; set; }
		public CreateGroupsTask CreateGroupsTask { get; set; }
		public SyncConfigTask SyncTask { get; set; }
		public PurgeQueuesConfigTask PurgeQueuesTask { get; set; }

		public MaintenanceModel() { }

		public MaintenanceModel(XmlNode maintenanceNode)
		{
			// A null node throws through Contract.NotNull before any property is set.
			Contract.NotNull(maintenanceNode, nameof(maintenanceNode));

			this.IsEnabled = maintenanceNode.GetTagBool("enabled");
			// The second argument is the default passed to GetTag; this global default string
			// differs from the one passed for the sync and purge-queues tasks below.
			this.Frequency = maintenanceNode.GetTag("frequency", "00 02 * * *");
			// Each blacklist takes the text of the matching child elements, so a drivers-blacklist
			// element holding driver elements with texts A and B gives DriversBlacklist ["A",
			// "B"].
			this.DriversBlacklist = GetBlacklisted(maintenanceNode.SelectNodes("drivers-blacklist/driver"));
			this.ModelsBlacklist = GetBlacklisted(maintenanceNode.SelectNodes("models-blacklist/model"));
			this.NamesBlacklist = GetBlacklisted(maintenanceNode.SelectNodes("names-blacklist/name"));

			// PurgeJobs
			XmlNode purgeNode = KTL.SelectSingleNode(maintenanceNode, "purge-jobs");
			// Purge-jobs passes 48 as the Delay default and null as the Frequency default, unlike
			// the global Frequency above.
			this.PurgeJobsTask = new PurgeJobsConfigTask
			{
				IsEnabled = purgeNode.GetTagBool("enabled"),
				Delay = purgeNode.GetTagInt("delay", 48),
				Frequency = purgeNode.GetTag("frequency", default(string)),
				DeleteAllJobs = purgeNode.GetTagBool("delete-all")
			};

			// DeleteQueues
			XmlNode deleteQueuesNode = KTL.SelectSingleNode(maintenanceNode, "delete-queues");
			// Only DeleteBlackListedDriverHistory passes true as its default argument; the other
			// flags here pass none, and DeleteDisabledQueuesDelay is read without a default.
			this.DeleteQueuesTask = new DeleteQueuesConfigTask
			{
				IsEnabled = deleteQueuesNode.GetTagBool("enabled"),
				Frequency = deleteQueuesNode.GetTag("frequency", default(string)),
				DeleteDisabledQueues = deleteQueuesNode.GetTagBool("delete-disabled"),
				DeleteDisabledQueuesDelay = deleteQueuesNode.GetTagInt("delete-disabled-delay"),
				DeletePortMissmatch = deleteQueuesNode.GetTagBool("delete-port-missmatch"),
				DeleteDriverMissmatch = deleteQueuesNode.GetTagBool("delete-driver-missmatch"),
				DeleteBlackListedPrinterHistory = deleteQueuesNode.GetTagBool("delete-blacklisted-printer-history"),
				DeleteBlackListedDriverHistory = deleteQueuesNode.GetTagBool("delete-blacklisted-driver-history", true)
			};

			// CreateQueues
			XmlNode createQueuesNode = KTL.SelectSingleNode(maintenanceNode, "create-queues");
			this.CreateQueuesTask = new CreateQueuesConfigTask
			{
				IsEnabled = createQueuesNode.GetTagBool("enabled"),
				Frequency = createQueuesNode.GetTag("frequency", default(string)),
				CreateWes = createQueuesNode.GetTagBool("create-wes"),
				ObfuscateHistoryTitles = createQueuesNode.GetTagBool("obfuscate-titles-history"),
				ObfuscateSpoolTitles = createQueuesNode.GetTagBool("obfuscate-titles-spool")
			};

			// CreateGroups
			XmlNode createGroupsNode = KTL.SelectSingleNode(maintenanceNode, "create-groups");
			// Several values come from nested paths such as groupid/prefix and role/create-role,
			// so they sit in child elements below create-groups rather than directly under it.
			this.CreateGroupsTask = new CreateGroupsTask
			{
				IsEnabled = createGroupsNode.GetTagBool("enabled"),
				Frequency = createGroupsNode.GetTag("frequency", default(string)),
				Format = createGroupsNode.GetTag("format", default(string)),
				GroupIdPrefix = createGroupsNode.GetTag("groupid/prefix", default(string)),
				GroupIdSuffix = createGroupsNode.GetTag("groupid/suffix", default(string)),
				GroupNamePrefix = createGroupsNode.GetTag("groupname/prefix", default(string)),
				GroupNameSuffix = createGroupsNode.GetTag("groupname/suffix", default(string)),
				CreateRole = createGroupsNode.GetTagBool("role/create-role"),
				UserGroupTemplate = createGroupsNode.GetTag("role/user-group-template", default(string)),
				WebAdminTemplate = createGroupsNode.GetTag("role/web-admin-template", default(string))
			};

			// SyncMasterSlave
			XmlNode syncNode = KTL.SelectSingleNode(maintenanceNode, "sync-servers");
			// The sync-servers element feeds SyncConfigTask; its Frequency default is the same
			// string as purge-queues uses, not the global one.
			this.SyncTask = new SyncConfigTask
			{
				IsEnabled = syncNode.GetTagBool("enabled"),
				Frequency = syncNode.GetTag("frequency", "00 01 * * *"),
				SyncNotifications = syncNode.GetTagBool("notifications"),
				SyncFilters = syncNode.GetTagBool("filters"),
				SyncInstances = syncNode.GetTagBool("instances"),
				SyncDefaultInstance = syncNode.GetTagBool("instance-dflt")
			};

			// PurgeQueuesTask
			XmlNode purgeQueuesNode = KTL.SelectSingleNode(maintenanceNode, "purge-queues");
			// Delay and DeleteQueueDelay both default to 4, and DeleteQueue is read from the
			// delete-enabled tag.
			this.PurgeQueuesTask = new PurgeQueuesConfigTask
			{
				IsEnabled = purgeQueuesNode.GetTagBool("enabled"),
				Frequency = purgeQueuesNode.GetTag("frequency", "00 01 * * *"),
				Delay = purgeQueuesNode.GetTagInt("delay", 4),
				DeleteQueue = purgeQueuesNode.GetTagBool("delete-enabled"),
				DeleteQueueDelay = purgeQueuesNode.GetTagInt("delete-delay", 4)
			};
		}

		/// <summary>
		/// Returns a new list of each node's InnerText in document order; duplicates are kept, and
		/// an empty node list gives an empty list.
		/// </summary>
		private static List<string> GetBlacklisted(XmlNodeList blacklist)
		{
			var blacklistList = new List<string>();
			if (blacklist.Count > 0)
			{
				foreach (XmlNode entry in blacklist)
				{
					blacklistList.Add(entry.InnerText);
				}
			}

			return blacklistList;
		}
	}

	/// <summary>
	/// Switch and schedule string shared by every task settings class; the XmlNode constructor
	/// above sets both on each task it builds.
	/// </summary>
	[SuppressMessage("ReSharper", "MemberCanBeInternal")]
	public class BaseConfigTask
	{
		public bool IsEnabled { get; set; }
		public string Frequency { get; set; }
	}

	public class PurgeJobsConfigTask : BaseConfigTask
	{
		public bool DeleteAllJobs { get; set; }
		public int Delay { get; set; }
	}

	public class DeleteQueuesConfigTask : BaseConfigTask
	{
		public bool DeleteDisabledQueues { get; set; }
		public int DeleteDisabledQueuesDelay { get; set; }
		public bool DeletePortMissmatch { get; set; }
		public bool DeleteDriverMissmatch { get; set; }
		public bool DeleteBlackListedDriverHistory { get; set; }
		public bool DeleteBlackListedPrinterHistory { get; set; }
	}

	public class CreateQueuesConfigTask : BaseConfigTask
	{
		/// <summary>
		/// No XML tag is read for Simulate, so objects built by the XmlNode constructor keep it
		/// false.
		/// </summary>
		public bool Simulate { get; set; }
		public bool CreateWes { get; set; }
		public bool ObfuscateHistoryTitles { get; set; }
		public bool ObfuscateSpoolTitles { get; set; }
	}

	public class CreateGroupsTask : BaseConfigTask
	{
		public string GroupIdPrefix { get; set; }
		public string GroupNamePrefix { get; set; }
		public string GroupIdSuffix { get; set; }
		public string GroupNameSuffix { get; set; }
		public bool CreateRole { get; set; }
		public string UserGroupTemplate { get; set; }
		public string WebAdminTemplate { get; set; }
		public string Format { get; set; }
	}

	public class SyncConfigTask : BaseConfigTask
	{
		public bool SyncFilters { get; set; }
		public bool SyncNotifications { get; set; }
		public bool SyncInstances { get; set; }
		public bool SyncDefaultInstance { get; set; }
	}

	public class PurgeQueuesConfigTask : BaseConfigTask
	{
		public int Delay { get; set; }
		public bool DeleteQueue { get; set; }
		public int DeleteQueueDelay { get; set; }
	}

	/// <summary>
	/// Pairs one group id and name with a list of queue ids.
	/// </summary>
	public class CreateGroups
	{
		public string GroupId { get; set; }
		public string GroupName { get; set; }
		public List<string> QueuesIdToAssign { get; set; }
	}

	/// <summary>
	/// Bundles a SyncConfigTask with three configuration strings for filters, notifications and
	/// instances.
	/// </summary>
	[SuppressMessage("ReSharper", "MemberCanBeInternal")]
	public class SynchronizeMasterWithSlavesConfig
	{
		public SyncConfigTask SyncConfig { get; set; }
		public string FiltersConfiguration { get; set; }
		public string NotificationsConfiguration { get; set; }
		public string InstancesConfiguration { get; set; }
	}

	/// <summary>
	/// Bundles the create-groups settings with a string-to-string map of groups.
	/// </summary>
	public class CreateGroupsAndRoleConfig
	{
		public CreateGroupsTask CreateGroupsTask { get; set; }
		public Dictionary<string, string> NewGroupsToCreate { get; set; }
	}
}
