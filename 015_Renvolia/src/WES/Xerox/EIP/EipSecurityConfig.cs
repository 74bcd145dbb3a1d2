/*
 * Describes which device services are locked and under which locking mode, as a plain set of
 * flags. Two static presets build fresh instances: AllLocked has every flag true in services mode,
 * and AllUnlocked has every flag false in selective mode. Each read of a preset returns a new
 * object, so a caller may change Mode or a flag without affecting later reads.
 */
namespace Renvolia.WES.Xerox.EIP
{
	public class EipSecurityConfig
	{
		/// <summary>
		/// The configured mode is matched by name with Enum.TryParse without ignoring case, so
		/// these member names must match the configured strings exactly, in lower case.
		/// </summary>
		public enum LockingMode
		{
			full,
			services,
			selective,
			/// <summary>The device is not locked</summary>
			none
		}

		public LockingMode Mode { get; set; }

		public bool Copy { get; set; }

		public bool IDCardCopy { get; set; }

		public bool ScanToFile { get; set; }

		public bool ScanToMail { get; set; }

		public bool ScanToUsb { get; set; }

		public bool ServerFax { get; set; }

		public bool InetFax { get; set; }

		public bool EmbeddedFax { get; set; }

		public bool ScanToHome { get; set; }

		public bool SaveForReprint { get; set; }

		public bool ReprintSavedJob { get; set; }

		public bool CustomServices { get; set; }

		public bool MediaPrint { get; set; }

		public bool ScanTo { get; set; }

		public bool PrintFrom { get; set; }

		public bool Device { get; set; }

		public static EipSecurityConfig AllUnlocked
		{
			get
			{
				// ScanTo and PrintFrom are not set here and so keep the bool default false, like
				// every other flag.
				return new EipSecurityConfig
				{
					Mode = LockingMode.selective,
					Copy = false,
					IDCardCopy = false,
					EmbeddedFax = false,
					CustomServices = false,
					InetFax = false,
					ReprintSavedJob = false,
					SaveForReprint = false,
					ScanToFile = false,
					ScanToHome = false,
					ScanToMail = false,
					ServerFax = false,
					ScanToUsb = false,
					MediaPrint = false,
					Device = false
				};
			}
		}

		public static EipSecurityConfig AllLocked
		{
			get
			{
				return new EipSecurityConfig
				{
					Mode = LockingMode.services,
					Copy = true,
					IDCardCopy = true,
					EmbeddedFax = true,
					CustomServices = true,
					InetFax = true,
					ReprintSavedJob = true,
					SaveForReprint = true,
					ScanToFile = true,
					ScanToHome = true,
					ScanToMail = true,
					ServerFax = true,
					ScanToUsb = true,
					MediaPrint = true,
					ScanTo = true,
					PrintFrom = true,
					Device = true
				};
			}
		}
	}
}
