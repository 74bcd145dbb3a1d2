/*
 * Fixed GUID strings for built-in records: pricings, profiles, queue groups, instances, roles,
 * queues, job pools, geographic sites, scan destinations and single configuration entries. Every
 * value shares the same first two groups. The third group is 4f43 for the built-ins and differs
 * for custom or generated ids. The fourth group numbers the category and the last group numbers
 * the entry within it. The class holds only constants, so nothing here runs or changes at run
 * time.
 */
namespace Renvolia.Watchdoc.HAL
{
#pragma warning disable 1591

	public static class DefaultGuids
	{
		/// <summary>
		/// Pricing entries use category 0001, and this category has no prefix constant.
		/// </summary>
		public const string PricingGratuit = "57415443-4844-4f43-0001-000000000001";
		public const string PricingAccounting = "57415443-4844-4f43-0001-000000000002";

		/// <summary>
		/// Profile templates use category 0002 and server profiles use 0003, with matching
		/// suffixes: the third entry of each is the supervision one.
		/// </summary>
		public const string ProfileTemplateWebAdmin = "57415443-4844-4f43-0002-000000000001";
		public const string ProfileTemplateQueueUsage = "57415443-4844-4f43-0002-000000000002";
		public const string ProfileTemplateSupervision = "57415443-4844-4f43-0002-000000000003";
		public const string ProfileServerWebAdmin = "57415443-4844-4f43-0003-000000000001";
		public const string ProfileServerQueueUsage = "57415443-4844-4f43-0003-000000000002";
		public const string ProfileSupervisionAdmin = "57415443-4844-4f43-0003-000000000003";

		/// <summary>
		/// Each prefix of this form ends with a hyphen after the fourth group, so appending a
		/// twelve-digit tail gives a full id: QueueGroupPrefix + "000000000001" equals
		/// QueueGroupDefault.
		/// </summary>
		public const string QueueGroupPrefix = "57415443-4844-4f43-0004-";
		public const string QueueGroupDefault = "57415443-4844-4f43-0004-000000000001";
		public const string QueueGroupRemote = "57415443-4844-4f43-0004-000000000002";
		public const string QueueGroupExternal = "57415443-4844-4f43-0004-000000000003";
		public const string QueueGroupVirtual = "57415443-4844-4f43-0004-000000000004";
		public const string QueueGroupUniversal = "57415443-4844-4f43-0004-000000000005";
		/// <summary>
		/// Custom queue groups use a different third group (4f47 instead of 4f43), so they never
		/// match QueueGroupPrefix. This prefix stops after the third group, which leaves a
		/// four-digit group, a hyphen and twelve digits (17 characters) to complete the
		/// 36-character id.
		/// </summary>
		public const string QueueGroupCustomPrefix = "57415443-4844-4f47-";

		public const string InstancePrefix = "57415443-4844-4f43-0005-";
		public const string InstanceWebDefault = "57415443-4844-4f43-0005-000000000001";
		public const string InstanceWebAccounting = "57415443-4844-4f43-0005-000000000002";

		/// <summary>
		/// Role suffixes count in decimal digits: ...0009 is followed by ...0010, not ...000a.
		/// RoleGuests (0001) and RoleGuest (0013) are distinct values despite their close names.
		/// </summary>
		public const string RolesPrefix = "57415443-4844-4f43-0006-";
		public const string RoleGuests = "57415443-4844-4f43-0006-000000000001";
		public const string RoleNoColor = "57415443-4844-4f43-0006-000000000002";
		public const string RoleNoScan = "57415443-4844-4f43-0006-000000000003";
		public const string RoleNoFax = "57415443-4844-4f43-0006-000000000004";
		public const string RoleNoPrint = "57415443-4844-4f43-0006-000000000005";
		public const string RoleNoUsbPrint = "57415443-4844-4f43-0006-000000000006";
		public const string RoleNoUsbScan = "57415443-4844-4f43-0006-000000000007";
		public const string RoleNoEmailScan = "57415443-4844-4f43-0006-000000000008";
		public const string RoleNoFolderScan = "57415443-4844-4f43-0006-000000000009";
		public const string RoleNoFtpScan = "57415443-4844-4f43-0006-000000000010";
		public const string RoleNoCopy = "57415443-4844-4f43-0006-000000000011";
		public const string RoleAdmin = "57415443-4844-4f43-0006-000000000012";
		public const string RoleGuest = "57415443-4844-4f43-0006-000000000013";
		public const string RoleAdminSystem = "57415443-4844-4f43-0006-000000000014";
		public const string RoleStats = "57415443-4844-4f43-0006-000000000015";
		public const string RoleAdminCost = "57415443-4844-4f43-0006-000000000016";
		public const string RoleAdminUsers = "57415443-4844-4f43-0006-000000000017";
		public const string RoleManagePmv = "57415443-4844-4f43-0006-000000000018";
		public const string RoleAdminPmv = "57415443-4844-4f43-0006-000000000019";
		public const string RoleAdminQueues = "57415443-4844-4f43-0006-000000000020";
		public const string RoleManageQueues = "57415443-4844-4f43-0006-000000000021";
		public const string RoleArchives = "57415443-4844-4f43-0006-000000000022";
		public const string RolePreview = "57415443-4844-4f43-0006-000000000023";
		public const string RoleViewPrivacy = "57415443-4844-4f43-0006-000000000024";
		public const string RoleSkyprint = "57415443-4844-4f43-0006-000000000025";

		public const string QueuePrefix = "57415443-4844-4f43-0007-";
		public const string QueueUniversalGlobal = "57415443-4844-4f43-0007-000000000001";

		public const string JobPoolPrefix = "57415443-4844-4f43-0008-";
		public const string JobPoolLocal = "57415443-4844-4f43-0008-000000000001";
		public const string JobPoolGlobal = "57415443-4844-4f43-0008-000000000002";
		/// <summary>
		/// Like QueueGroupCustomPrefix, this prefix uses its own third group (4f48) and ends right
		/// after it.
		/// </summary>
		public const string JobPoolCustomPrefix = "57415443-4844-4f48-";

		public const string GeoSitePrefix = "57415443-4844-4f43-0009-";
		public const string GeoSiteRoot = "57415443-4844-4f43-0009-000000000001";
		public const string GeoSiteUnknown = "57415443-4844-4f43-0009-000000000002";
		public const string GeoSiteCloud = "57415443-4844-4f43-0009-000000000003";
		public const string GeoSiteWorld = "57415443-4844-4f43-0009-000000000004";

		/// <summary>
		/// Category 0010 holds a single entry and has no prefix constant.
		/// </summary>
		public const string PmvRuleAccounting = "57415443-4844-4f43-0010-000000000001";

		public const string ScanDestinationPrefix = "57415443-4844-4f43-0011-";

		public const string ScanDestinationMail = "57415443-4844-4f43-0011-000000000001";
		public const string ScanDestinationMyMail = "57415443-4844-4f43-0011-000000000002";
		public const string ScanDestinationFolder = "57415443-4844-4f43-0011-000000000003";
		public const string ScanDestinationGoogleDrive = "57415443-4844-4f43-0011-000000000004";

		/// <summary>
		/// Document and transaction ids use the third groups 4f4a and 4f54. Only their prefixes are
		/// defined, and no full id of either kind is listed here.
		/// </summary>
		public const string DocumentIdPrefix = "57415443-4844-4f4a-";

		public const string TransactionIdPrefix = "57415443-4844-4f54-";

		/// <summary>
		/// Categories 0012 to 0018 each hold one configuration entry, always with the suffix
		/// 000000000001.
		/// </summary>
		public const string WindowsClientDefault = "57415443-4844-4f43-0012-000000000001";
		public const string NotificationConfig = "57415443-4844-4f43-0013-000000000001";
		public const string PasswordEncryptionConfig = "57415443-4844-4f43-0014-000000000001";
		public const string ClusterConfig = "57415443-4844-4f43-0015-000000000001";
		public const string SupervisionConfig = "57415443-4844-4f43-0016-000000000001";
		public const string IzlyConfig = "57415443-4844-4f43-0017-000000000001";
		public const string CurrenciesConfig = "57415443-4844-4f43-0018-000000000001";
	}

#pragma warning restore 1591
}
