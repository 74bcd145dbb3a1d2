namespace Renvolia.Licensing
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using Renvolia.Serialization.Json;

	/// <summary>Demo License, for the Website and quick demos.</summary>
	public sealed class DemoLicense : ILicense
	{
		/// <summary>
		/// The license data is built in memory and expires NUMBER_DAYS after generationDate. The
		/// status starts as InvalidOrigin and is reported until expiry, unless Invalidate replaces
		/// it. A non-null oem, even an empty one, wins over Oem.Code; with no Oem, the value falls
		/// back to an empty string.
		/// </summary>
		public DemoLicense(DateTime generationDate, string oem = null)
		{
			var data = new JsonObject
			{
				["Product"]   = "WATCHDOC",
				["Version"]   = VERSION_MASK,
				["Family"]    = "SE",
				["Name"]      = "DEMO",
				["Customer"]  = "DEMO",
				["Reseller"]  = "DEMO",

				["Counters"] = new JsonObject
				{
					["FIR"] = NUMBER_FIRS,
					["FIL"] = NUMBER_FILS,
					["FIM"] = NUMBER_FIMS,
					["WesPC"] = NUMBER_WES,
					["WesGeneric"] = NUMBER_WES,
				},

				["Variables"] = new JsonObject
				{
					["OEM"] = oem ?? (Oem.IsOem ? Oem.Code : "")
				},

				["Features"] = new JsonObject
				{
					["Demo"]      = true,
					["Cluster"]   = FEATURE_CLUSTER,
					["Telemetry"] = FEATURE_TELEMETRY,
					["PnP"]       = FEATURE_PNP,
				},

			};

			this.m_generationDate = generationDate;
			// Expiry falls 40 days after generationDate, at the same time of day.
			this.m_expiration = generationDate.AddDays(NUMBER_DAYS);
			this.m_attributes = data;
			this.m_status = LicenseStatusCode.InvalidOrigin;
		}

		/// <summary>
		/// Counter values go into the data as JSON numbers, and ToCounter reads them back through
		/// ToInt32.
		/// </summary>
		public const double NUMBER_DAYS = 40;
		public const double NUMBER_FIRS = 100;
		public const double NUMBER_FILS = 100;
		public const double NUMBER_FIMS = 100;
		public const double NUMBER_WES = 25;
		public const bool FEATURE_CLUSTER = false;
		public const bool FEATURE_TELEMETRY = true;
		public const bool FEATURE_PNP = true;

		public const string VERSION_MASK = "6.1.*";

		/// <summary>Returns the license key for this license</summary>
		public string Key { get { return string.Empty; } }

		/// <summary>Returns the SerialNumber for this System</summary>
		public string SerialNumber { get { return "00-00-00-00-00-00"; } }

		/// <summary>Returns false if the license is invalid and must be re-validated</summary>
		public bool IsValid { get { return !this.IsExpired; } }

		/// <summary>Returns true if the expiration date has been reached or passed.</summary>
		public bool IsExpired { get { return this.m_expiration <= DateTime.Now; } }

		/// <summary>Checks if the license has expired</summary>
		/// <returns>True if the license is valid, false if it has expired</returns>
		public bool CheckExpiration()
		{
			return !this.IsExpired;
		}

		/// <summary>Provides the current state of this license</summary>
		public LicenseStatusCode StatusCode
		{
			// Once expired, Expired overrides any stored status, including one set by Invalidate.
			get { return this.IsExpired ? LicenseStatusCode.Expired : this.m_status; }
		}

		/// <summary>Returns the last validation error, if any</summary>
		public string LastError
		{
			// Once expired, this fixed text replaces any message stored by Invalidate.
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
			get { return this.m_expiration; }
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
			// Falls back to VERSION_MASK when the lookup yields null.
			get { return this.m_attributes.Get<string>("Version") ?? VERSION_MASK; }
		}

		/// <summary>
		/// Only records the context; status and expiry are unchanged.
		/// </summary>
		public void Validate(ILicenseContext context, bool allowExceptions)
		{
			this.m_context = context;
		}

		public void Invalidate(LicenseStatusCode code, string message = null)
		{
			// Invalidate can never restore Valid. A null message keeps the previous error text.
			if (code == LicenseStatusCode.Valid) throw new InvalidOperationException();

			this.m_status = code;
			if (message != null) this.m_lastError = message;
		}

		public string Serialize()
		{
			// Empty, like Key, because this license is built in code rather than read from a key.
			return string.Empty;
		}

		private LicenseStatusCode m_status;
		private string m_lastError;
		private readonly DateTime m_expiration;
		private readonly DateTime m_generationDate;
		private ILicenseContext m_context;
		private readonly JsonObject m_attributes;
	}
}
