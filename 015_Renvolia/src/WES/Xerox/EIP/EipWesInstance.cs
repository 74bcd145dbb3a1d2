using Renvolia.Tools;
using Renvolia.WES.Scan;
using Renvolia.Watchdoc.Instances;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Renvolia.WES.Xerox.EIP
{
	/// <summary>Classe représentant une queue WES XEROX EIP</summary>
	[SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
	public sealed class EipWesInstance : WesInstance
	{
		// constructor
		public EipWesInstance(WatchdocContext context, string id) : base(context, id)
		{ }

		/// <summary>Gets or sets the security config.</summary>
		/// <value>The security config.</value>
		public EipSecurityConfig SecurityConfig
		{
			// Read on every access, so a config change takes effect on the next read without
			// restarting the instance.
			get
			{
				var mode = ConfigNode.GetString("device/locking/mode", "full");

				// Enum.TryParse is case-sensitive here. A missing or unparsable value such as
				// "Full" or "Services" falls back to full, the most locked mode.
				if (!Enum.TryParse(mode, out EipSecurityConfig.LockingMode lockingMode))
				{
					lockingMode = EipSecurityConfig.LockingMode.full;
				}

				if (lockingMode == EipSecurityConfig.LockingMode.full || lockingMode == EipSecurityConfig.LockingMode.services)
				{
					// AllLocked builds a new object on each read, so overwriting Mode here cannot
					// leak into other callers. Without this line, full would be reported as
					// services.
					var securityConfigFull = EipSecurityConfig.AllLocked;
					securityConfigFull.Mode = lockingMode;

					return securityConfigFull;
				}
				// In selective mode each service is read on its own and defaults to locked (true)
				// when its key is absent.
				var securityConfig = new EipSecurityConfig
				{
					Mode = lockingMode
					, Copy = ConfigNode.GetBoolean("device/locking/services/copy", true)
					, IDCardCopy = ConfigNode.GetBoolean("device/locking/services/idcardcopy", true)
					, ScanToMail = ConfigNode.GetBoolean("device/locking/services/scan2mail", true)
					, ScanToFile = ConfigNode.GetBoolean("device/locking/services/scan2file", true)
					, ScanToUsb = ConfigNode.GetBoolean("device/locking/services/scan2usb", true)
					, ScanToHome = ConfigNode.GetBoolean("device/locking/services/scan2home", true)
					, ServerFax = ConfigNode.GetBoolean("device/locking/services/serverfax", true)
					, InetFax = ConfigNode.GetBoolean("device/locking/services/inetfax", true)
					, EmbeddedFax = ConfigNode.GetBoolean("device/locking/services/embeddedfax", true)
					, SaveForReprint = ConfigNode.GetBoolean("device/locking/services/saveforreprint", true)
					, ReprintSavedJob = ConfigNode.GetBoolean("device/locking/services/reprintsavedjob", true)
					, MediaPrint = ConfigNode.GetBoolean("device/locking/services/mediaprint", true)
					, ScanTo = ConfigNode.GetBoolean("device/locking/services/scanto", true)
					, PrintFrom = ConfigNode.GetBoolean("device/locking/services/printfrom", true)
					, Device = ConfigNode.GetBoolean("device/locking/services/device", true)
				};

				return securityConfig;
			}
		}

		/// <summary>Checks if the authentication collector is made by Watchdoc.</summary>
		/// <value><c>true</c> if authentication collector is made by Watchdoc, else <c>false</c>.</value>
		public bool AuthByWatchdoc
		{
			get
			{
				// Ordinal, case-sensitive match. A missing key counts as "WD", but "wd" does not.
				return string.Equals(ConfigNode.GetString("auth/authentication-type", "WD"), "WD");
			}
		}

		public bool CheckCopyRight
		{
			get
			{
				return ConfigNode.GetBoolean("auth/rights/copy", true);
			}
		}

		public bool CheckEmailScanRight
		{
			get
			{
				return ConfigNode.GetBoolean("auth/rights/emailscan", true);
			}
		}

		public bool CheckOtherScanRight
		{
			get
			{
				return ConfigNode.GetBoolean("auth/rights/otherscan", true);
			}
		}

		/// <summary>
		/// Fax and print rights default to unchecked, unlike copy and scan rights, which default to
		/// checked.
		/// </summary>
		public bool CheckFaxRight
		{
			get
			{
				return ConfigNode.GetBoolean("auth/rights/fax", false);
			}
		}

		public bool CheckPrintRight
		{
			get
			{
				return ConfigNode.GetBoolean("auth/rights/print", false);
			}
		}

		/// <summary>Provides an override scanned user e-mail address.</summary>
		public string ForceUserEmail
		{
			get
			{
				// Null when not configured; callers must treat null as "no override".
				return ConfigNode.GetString("auth/force-user-email", null);
			}
		}

		public static readonly string DoxDefaultScanProfilesFile = "XeroxDoxScanProfiles.json";
		public static readonly string DoxDefaultScanValuesFile = "XeroxDoxDefaultValues.json";

		public override bool QuotaEnabled
		{
			get
			{
				// All three conditions must hold. Turning on quota/@enabled alone has no effect
				// without WES accounting and UI v3.
				return ConfigNode.GetBoolean("quota/@enabled", false) && WesAccounting && IsUiV3;
			}
		}

		public int JbaPollInterval
		{
			// Defaults to 60 when accounting/pollinterval is absent.
			get { return ConfigNode.GetInt("accounting/pollinterval", 60); }
		}

		public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
		{
			return XeroxEipSessionHandler.CreateFromQueue(queue, this);
		}

		/// <summary>
		/// Gets Renvolia' customized default scan values
		/// </summary>
		public override JsonObject DefaultScanValues
		{
			get
			{
				// Resolves to %data%/ScanProfilesData/XeroxDoxDefaultValues.json. Unlike
				// GetRenvoliaScanProfiles, there is no existence check first.
				var path = Path.Combine(PathEnv.MapPath("%data%"), "ScanProfilesData", DoxDefaultScanValuesFile);

				return CrystalJson.ParseObjectFrom(path);
			}
		}

		/// <summary>
		/// Récupère les profils de numérisation Renvolia par défaut pour l'imprimante Xerox EIP
		/// </summary>
		/// <param name="overridePath">Chemin du fichier de profils à récupérer, par défaut null (=Renvolia' default scan profiles)</param>
		/// <returns>listes des scan profiles</returns>
		/// <exception cref="FileNotFoundException">Il manque le fichier des scan profiles</exception>
		public static List<ScanProfile> GetRenvoliaScanProfiles(string overridePath = null)
		{
			// Only null selects the default file. An empty string is not null, so it replaces the
			// default path as given.
			var pathFile = overridePath ?? Path.Combine(PathEnv.MapPath("%data%"), "ScanProfilesData", DoxDefaultScanProfilesFile);

			// Checked up front so the exception names the missing path.
			if (!File.Exists(pathFile))
			{
				throw new FileNotFoundException("The file " + pathFile + " does not exist.");
			}

			var oProfilesData = CrystalJson.ParseObjectFrom(pathFile);

			// The profiles are read from the top-level "Profiles" member of the file.
			return oProfilesData.Get<List<ScanProfile>>("Profiles");
		}
	}
}
