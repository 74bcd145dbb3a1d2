namespace Renvolia.Watchdoc.Configuration
{
	using System;

	/// <summary>
	/// What to do when accessing URL / when no redirection done.
	/// </summary>
	public enum PodRedirect
	{
		/// <summary>
		/// Values are implicit, so AUTOJOBS is 0 here. The other redirect enums number the same
		/// names differently.
		/// </summary>
		AUTOJOBS,
		ALWAYSJOBS,
		ALWAYSHOME,
		ALWAYSCOPY,
		MfpJavaApp,
	}

	/// <summary>
	/// What to do with anonymous accesses on the NetPod
	/// </summary>
	public enum AuthAnonymousRedirect
	{
		ALWAYSHOME,
		ALWAYSCOPY,
		ALWAYSSCAN,
		ALWAYSFAX,
	}

	/// <summary>
	/// Type of authentication used for
	/// </summary>
	public enum AuthMode
	{
		NONE,
		PUK,
		PIN,
		LOGIN,
		LOGINPIN,
		LOGINPWD,
		SECRET,
	}

	/// <summary>
	/// The billing enums below number implicitly from 0, so add members only at the end.
	/// </summary>
	public enum BillingCodeSelectMode
	{
		FreeText,
		FilteredList,
		FullList
	}

	/// <summary>
	/// Miscellaneous enumeration type
	/// </summary>

	public enum BillingCodesDisplayMode
	{
		Both,
		Code,
		Label
	}

	public enum BillingCodesSearchMethod
	{
		Prefix,
		Contains
	}

	public enum BillingCodesSearchScope
	{
		Both,
		Code,
		Label
	}

	public enum ClusterStorage
	{
		/// <summary>
		/// TEST is -1 so that DISK stays at 0 and is what an unset value reads as.
		/// </summary>
		TEST    = -1,
		DISK    = 0,
		MEMORY  = 1,
		SQL     = 2,
	}

	/// <summary>
	/// Type of file to import using a data source configuration
	/// </summary>
	public enum DataSourceFileType
	{
		CSV,
		XML,
	}

	/// <summary>
	/// Reformating apply on each field found in a data source line
	/// </summary>
	public enum DataSourceTextFormat
	{
		Any,
		Alpha,
		AlphaNum,
		Num,
		Identifier,
		Regex,
	}

	public enum DatabaseType
	{
		Statistics,
		PMV,
		Cards,
	}

	/// <summary>
	/// Mode of secured connections that will be enabled
	/// </summary>
	public enum DeviceConnectionMode
	{
		SSLAUTO,
		SSLONLY,
		NOSSL,
	}

	/// <summary>
	/// Action that has to be applied on e-mail address found in XML Smart Mail script
	/// </summary>
	public enum DeviceEmailDestRestrict
	{
		NONE,
		FIXEDTO,
		TO,
		CC,
		BCC,
	}

	public enum DeviceForceAppType
	{
		WEB,
		TOUCHSCREEN
	}

	/// <summary>
	/// Lock modes
	/// </summary>
	public enum DeviceLockingMode
	{
		/// <summary>
		/// Member names are lowercase, and Enum.Parse matches names case-sensitively unless told to
		/// ignore case.
		/// </summary>
		full,
		services,
		selective,
	}

	/// <summary>
	/// What to do when accessing URL / when no redirection done.
	/// </summary>
	public enum EpsonHelloPodRedirect
	{
		AUTOJOBS,
		ALWAYSJOBS,
		ALWAYSHOME,
	}

	public enum FailoverOfflineMode
	{
		Emergency,
		Normal
	}

	public interface IConfigurationBuilder
	{
		string ItemType { get; }
		string GetItemKey();
		void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder);
	}

	/// <summary>
	/// Carries the fields for replicating an item: guid, version, etag, owner, the global and
	/// auto-sync flags, and the modification times.
	/// </summary>
	public interface IReplicableConfigurationBuilder : IConfigurationBuilder
	{
		string Id { get; set; }

		string ItemGuid { get; set; }

		long ItemVersion { get; set; }

		bool ItemGlobal { get; set; }

		DateTime? ItemModified { get; set; }

		DateTime? ItemModifiedUtc { get; set; }

		string ItemEtag { get; set; }

		string ItemOwner { get; set; }

		bool ItemAutoSync { get; set; }
	}

	public enum KmOpenApiPodRedirect
	{
		/// <summary>
		/// Unlike PodRedirect, NONE takes 0 here and AUTOJOBS takes 1.
		/// </summary>
		NONE,
		AUTOJOBS,
		ALWAYSJOBS,
	}

	/// <summary>
	/// Mode of secured connections that will be enabled
	/// </summary>
	public enum KyoceraHyPASDeviceConnectionMode
	{
		/// <summary>
		/// Here NOSSL is 1, while DeviceConnectionMode gives it 2, so map between them by name.
		/// </summary>
		SSLAUTO,
		NOSSL,
	}

	/// <summary>
	/// Types of logging available
	/// </summary>
	public enum MiscTraceLevel
	{
		/// <summary>
		/// Profile sits at -1, below Debug at 0, and None is highest at 6.
		/// </summary>
		Profile = -1,
		Debug,
		Verbose,
		Info,
		Warning,
		Error,
		Fatal,
		None
	}

	/// <summary>
	/// if and where to log
	/// </summary>
	public enum MiscTraceMode
	{
		NONE,
		FILE,
		DEVICE,
		ALL,
	}

	/// <summary>
	/// Encryption algorithms
	/// </summary>
	public enum PasswordEncryptionAlgorithm
	{
		/// <summary>
		/// aes is 0 and so is also the default.
		/// </summary>
		aes,
	}

	public enum PmvRuleResetMode
	{
		Add,
		Set,
		Remove,
	}

	public enum PmvRuleResetSchedule
	{
		Manual,
		Yearly,
		Monthly,
		Weekly,
		Daily,
		Periodic,
	}

	public enum PodPriceDisplay
	{
		NONE,
		PRICE,
		COST
	}

	public enum RicohSOPAuthAnonymousRedirect
	{
		ALWAYSHOME,
	}

	/// <summary>
	/// Mode of secured connections that will be enabled
	/// </summary>
	public enum SamsungXOADeviceConnectionMode
	{
		SSLAUTO,
		NOSSL,
	}

	public enum SamsungXOAMiscAuthenticationMode
	{
		BlockScreen,
		ShowMenu,
	}

	public enum SamsungXOAMiscScanToMode
	{
		FREE,
		SCANFROMME,
		SCANTOME
	}

	/// <summary>
	/// What to do when accessing URL / when no redirection done.
	/// </summary>
	public enum SharpOSAPodRedirect
	{
		/// <summary>
		/// ALWAYSASK is 1 here, which moves ALWAYSJOBS to 2 compared with PodRedirect.
		/// </summary>
		AUTOJOBS,
		ALWAYSASK,
		ALWAYSJOBS,
		ALWAYSHOME,
		ALWAYSSCAN,
		ALWAYSCOPY,
		ALWAYSFAX,
	}

	public enum SharpOSASecondAuthMode
	{
		PIN,
		PUK,
	}

	public enum StatisticsCleanupUnit
	{
		year,
		month,
		week,
		day,
		hour,
	}

	public enum StatisticsExportReplicationDirection
	{
		PUSH,
		PULL,
	}

	public enum StatisticsExportReplicationRemoteType
	{
		DIRECTSQL,
		MASTERSERVER,
		SERVICE,
	}

	public enum StatisticsExportReplicationScheduleType
	{
		MANUAL,
		H24,
		H6,
		H4,
		H1,
		M15,
		M5,
	}

	/// <summary>
	/// Type of authentication proposed by a Toshiba OpenPlatform MFP
	/// </summary>
	public enum ToshibaOPAuthenticationType
	{
		LDAP,
		MDS,
	}

	/// <summary>
	/// Session timeout choices for a Toshiba OpenPlatform MFP
	/// </summary>
	public enum ToshibaOPSessionTimeout
	{
		/// <summary>
		/// The underscores are needed because C# names cannot start with a digit. NoLimit is 0.
		/// </summary>
		NoLimit = 0,
		_15 = 15,
		_30 = 30,
		_45 = 45,
		_60 = 60,
		_75 = 75,
		_90 = 90,
		_105 = 105,
		_120 = 120,
		_135 = 135,
		_150 = 150,
	}

	/// <summary>
	/// Gets or sets the hexadecimal weekend mask with the 2 fixed
	/// bits (ORed with 0x80).
	/// </summary>
	/// <example><code>
	/// 0x81 // None
	/// 0xC1 // Saturday-Sunday
	/// 0xC2 // Thursday-Friday
	/// 0xC3 // Friday-Saturday
	/// </code>
	/// </example>
	public enum WeekendDays
	{
		/// <summary>
		/// Members hold the plain values 0 to 3. The hexadecimal masks in the example are not these
		/// values.
		/// </summary>
		None = 0,
		SaturdaySunday = 1,
		ThursdayFriday = 2,
		FridaySaturday = 3,
	}

	public enum WesInstanceOldAuthSelfReg
	{
		NONE,
		PUK,
	}

	public enum WesInstanceUiVersion
	{
		V2,
		V3,
		Prime
	}

	public enum WesSharpInstanceType
	{
		AUTH,
		NOAUTH,
	}

	public enum XeroxEipAuthenticationType
	{
		WD,
		XSA,
	}
}
