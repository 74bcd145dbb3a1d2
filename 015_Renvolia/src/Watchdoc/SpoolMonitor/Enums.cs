namespace Renvolia.Watchdoc.SpoolMonitor
{
	public static class Environments
	{
		public const string Development = "Development";
		public const string Staging = "Staging";
		public const string Production = "Production";
	}

	public enum PreviewFilterType
	{
		/// <summary>
		/// None is 0, the value of an unset filter type.
		/// </summary>
		None,
		OverlayDisabled,
		OverlayDenied,
		OverlayWarning,
		ConvertGrayscale,
		ConvertConjurerLCD,
		ConvertEliseLCD,
		ConvertPinehurstLCD,
		ForcePortrait,
		ForceLandscape,
		CanvasCentered,
		Thickness3D,
		PageNumber,
	}

	/// <summary>
	/// These options combine: DoNotCache | RequireAuthoritativeAnswer is 3, and Default is 0 with
	/// no option set.
	/// </summary>
	[System.Flags]
	public enum UserSettingOptions
	{
		Default = 0,
		DoNotCache = 1,
		RequireAuthoritativeAnswer = 2,
	}

	/// <summary>Watchdoc family code</summary>
	/// <remarks>This value is used by components to determine if they are compatible with this server implementation.</remarks>
	public enum WatchdocFamilyCode
	{
		/// <summary>Invalid family</summary>
		Unknown = -1,
		/// <summary>Legacy family</summary>
		[System.Obsolete]
		Legacy = 0,
		/// <summary>WAM family code</summary>
		[System.Obsolete]
		WAM = 1,
		/// <summary>Pro family code</summary>
		SE = 2,
		/// <summary>Experimental and unsupported</summary>
		[System.Obsolete]
		XE = 3,
		/// <summary>Express family</summary>
		[System.Obsolete]
		EXPRESS = 4,
		/// <summary>Sentinel family</summary>
		SENTINEL = 5,
		/// <summary>TakeAway family</summary>
		TAKEAWAY = 6
	}

	/// <summary>Watchdoc capabilities</summary>
	/// <remarks>This value is used by components to determine which capabilities are supported/allowed on this server</remarks>
	[System.Flags]
	public enum WatchdocFeatures : int
	{
		/// <summary>
		/// These bits combine. FamilyBit1 to FamilyBit3 occupy 0x20, 0x40 and 0x80, which together
		/// form the mask 0xE0.
		/// </summary>
		Demo                = 0x00000001,
		ClusterEnabled      = 0x00000002,
		ExtendedFlags       = 0x00000004,
		NetPodEnabled       = 0x00000008,
		PpdEnabled          = 0x00000010,
		FamilyBit1          = 0x00000020,
		FamilyBit2          = 0x00000040,
		FamilyBit3          = 0x00000080,
	}

	/// <summary>Licensing counter keys</summary>
	public static class WatchdocLicenseCounters
	{
		/// <summary>
		/// The values are the key strings themselves and differ from the member names, so look up
		/// by value, not by name.
		/// </summary>
		public const string QueuesNetworked = "FIR";
		public const string QueuesLocal = "FIL";
		public const string QueuesMonitored = "FIM";
		public const string UsersAllowed = "USR";

		public const string WesSharpOsa = "WesSharpOSA";
		public const string WesSamsungXoa = "WesSamsungXOA";
		public const string WesLexmarkEsf = "WesLexmarkESF";
		public const string WesKonicaMinoltaOpenAPI = "WesKMOpenAPI";
		public const string WesXeroxEip = "WesXeroxEIP";
		public const string WesRicohNX = "WesRicohNX";
		public const string WesCopicode = "WesCopicode";
		public const string WesCapService = "WesCapService";
		public const string WesOkisXP2 = "WesOkisXP2";
		public const string WesOkiOP = "WesOkiOP";
		public const string WesToshibaOP = "WesToshibaOP";
		public const string WesHPOXPD = "WesHPOXPD";
		public const string WesBrother = "WesBrother";
		public const string WesElatec = "WesElatec";
		public const string WesCanonMEAP = "WesCanonMEAP";
		public const string WesKyoceraHyPAS = "WesKyoceraHyPAS";
		/// <summary>
		/// The key here is WesPC, not a form of the member name.
		/// </summary>
		public const string WesWebClient = "WesPC";
		public const string WesEpsonHello = "WesEpsonHello";
	}
}
