namespace Renvolia.Licensing
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using Renvolia.Serialization.Json;

	/// <summary>Developer/Demo License that does not report any error when unable to upload telemetry.</summary>
	public sealed class TelemetryFreeLicense : ILicense
	{
		/// <summary>
		/// A non-expiring license whose data starts out Valid. Its data has no Counters entry, Demo
		/// is false and Cluster is on, unlike DemoLicense. The same oem fallback as DemoLicense
		/// applies.
		/// </summary>
		public TelemetryFreeLicense(DateTime generationDate, string oem = null)
		{
			var data = new JsonObject
			{
				["Product"]   = "WATCHDOC",
				["Version"]   = VERSION_MASK,
				["Family"]    = "SE",
				["Name"]      = "FREE",
				["Customer"]  = "FREE",
				["Reseller"]  = "FREE",

				["Variables"] = new JsonObject
				{
					["OEM"] = oem ?? (Oem.IsOem ? Oem.Code : "")
				},

				["Features"] = new JsonObject
				{
					["Demo"]      = false,
					["Cluster"]   = FEATURE_CLUSTER,
					["Telemetry"] = FEATURE_TELEMETRY,
					["PnP"]       = FEATURE_PNP,
				},

			};

			this.m_generationDate = generationDate;
			this.m_attributes = data;
			// Stays Valid until Invalidate sets another code.
			this.m_status = LicenseStatusCode.Valid;
		}

		public const bool FEATURE_CLUSTER = true;
		public const bool FEATURE_TELEMETRY = true;
		public const bool FEATURE_PNP = true;

		public const string VERSION_MASK = "6.1.*";

		/// <summary>Returns the license key for this license</summary>
		public string Key { get { return string.Empty; } }

		/// <summary>Returns the SerialNumber for this System</summary>
		public string SerialNumber { get { return "00-00-00-00-00-00"; } }

		/// <summary>Returns false if the license is invalid and must be re-validated</summary>
		public bool IsValid { get { return true; } }

		/// <summary>Returns true if the expiration date has been reached or passed.</summary>
		public bool IsExpired { get { return false; } }

		/// <summary>Checks if the license has expired</summary>
		/// <returns>True if the license is valid, false if it has expired</returns>
		public bool CheckExpiration()
		{
			return !this.IsExpired;
		}

		/// <summary>Provides the current state of this license</summary>
		public LicenseStatusCode StatusCode
		{
			// IsExpired is always false here, so this always returns m_status.
			get { return this.IsExpired ? LicenseStatusCode.Expired : this.m_status; }
		}

		/// <summary>Returns the last validation error, if any</summary>
		public string LastError
		{
			// Always returns m_lastError, because the expired branch is never taken.
			get { return this.IsExpired ? "License Expired" : this.m_lastError; }
		}

		/// <summary>Returns the context of this license, if it has been validated, or null</summary>
		public ILicenseContext Context
		{
			get { return this.m_context; }
		}

		/// <summary>Returns the raw data stored in the license.</summary>
		public JsonObject Data
		{
			get { return this.m_attributes; }
		}

		public Dictionary<string, LicenseCounter> GetCounters()
		{
			// The data built above has no Counters entry.
			return LicenseCounter.ToCounters(this.m_attributes.GetObject("Counters"));
		}

		public Dictionary<string, LicenseVariable> GetVariables()
		{
			return LicenseVariable.ToVariables(this.m_attributes.GetObject("Variables"));
		}

		public Dictionary<string, LicenseFlag> GetFeatures()
		{
			return LicenseFlag.ToFlags(this.m_attributes.GetObject("Features"));
		}

		/// <summary>Returns the Date of generation</summary>
		public DateTime GenerationDate
		{
			get { return this.m_generationDate; }
		}

		/// <summary>Returns the Date of expiration</summary>
		public DateTime ExpirationDate
		{
			// MaxValue stands for "never expires"; it matches IsExpired always being false.
			get { return DateTime.MaxValue; }
		}

		/// <summary>Returns the date where the upgrade is not possible</summary>
		public DateTime UpgradeEndDate
		{
			get { return DateTime.MinValue; }
		}

		public bool IsUnderUpgrades
		{
			get { return false; }
		}

		/// <summary>Gets the product version granted by this license</summary>
		public string ProductVersion
		{
			get { return this.m_attributes.Get<string>("Version") ?? VERSION_MASK; }
		}

		public void Validate(ILicenseContext context, bool allowExceptions)
		{
			this.m_context = context;
		}

		public void Invalidate(LicenseStatusCode code, string message = null)
		{
			// Valid cannot be set back, so once invalidated, StatusCode keeps a non-Valid code.
			if (code == LicenseStatusCode.Valid) throw new InvalidOperationException();

			this.m_status = code;
			if (message != null) this.m_lastError = message;
		}

		public string Serialize()
		{
			return string.Empty;
		}

		private LicenseStatusCode m_status;
		private string m_lastError;
		private readonly DateTime m_generationDate;
		private ILicenseContext m_context;
		private readonly JsonObject m_attributes;
	}
}
