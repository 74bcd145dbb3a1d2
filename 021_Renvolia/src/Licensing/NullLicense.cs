/*
 * Represents a license that could not be loaded: it carries only a status code and a message,
 * holds no data, and returns empty or default results. Unless the two-argument constructor is
 * used, the status is the enum's default value and the message is "License not found". Invalidate
 * can change both but refuses Valid, and Validate never changes state.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Licensing
{
	public sealed class NullLicense : ILicense
	{
		public NullLicense()
		{
		}

		public NullLicense(LicenseStatusCode error, string message)
		{
			this.m_status = error;
			this.m_message = message;
		}

		public string Key => string.Empty;

		public string SerialNumber => string.Empty;

		/// <summary>
		/// True only when the status equals Valid, which only the two-argument constructor can set,
		/// since Invalidate rejects it.
		/// </summary>
		public bool IsValid => this.m_status == LicenseStatusCode.Valid;

		public bool IsExpired => this.m_status == LicenseStatusCode.Expired;

		public bool CheckExpiration()
		{
			return this.IsValid;
		}

		private LicenseStatusCode m_status;

		private string m_message = "License not found";

		private readonly JsonObject m_data = JsonObject.Empty;

		public LicenseStatusCode StatusCode => this.m_status;
		public string LastError => this.m_message;

		public ILicenseContext Context => null;
		public JsonObject Data => this.m_data;

		public Dictionary<string, LicenseCounter> GetCounters()
		{
			return new Dictionary<string, LicenseCounter>(StringComparer.Ordinal);
		}

		public Dictionary<string, LicenseVariable> GetVariables()
		{
			return new Dictionary<string, LicenseVariable>(StringComparer.Ordinal);
		}

		public Dictionary<string, LicenseFlag> GetFeatures()
		{
			return new Dictionary<string, LicenseFlag>(StringComparer.Ordinal);
		}

		public long Features => 0L;
		public bool GetFeature(string _)
		{
			return false;
		}

		public int GetCounter(string _)
		{
			return -1;
		}

		public string GetProperty(string _)
		{
			return null;
		}

		public string[] GetList(string _)
		{
			return null;
		}

		public DateTime GenerationDate => DateTime.MinValue;

		/// <summary>
		/// While the status is Expired, each read returns the current time; otherwise the license
		/// reports no expiry.
		/// </summary>
		public DateTime ExpirationDate => this.IsExpired ? DateTime.Now : DateTime.MaxValue;

		public DateTime UpgradeEndDate => DateTime.MinValue;

		public bool IsUnderUpgrades => true;

		public string ProductVersion => null;

		public void Validate(ILicenseContext context, bool allowExceptions)
		{
			// When allowExceptions is false, the call returns silently and leaves the status and
			// message as they were.
			if (allowExceptions) throw new LicenseException(LicenseStatusCode.NotFound, "NullLicense cannot be validated!");
		}

		public void Invalidate(LicenseStatusCode code, string message = null)
		{
			if (code == LicenseStatusCode.Valid) throw new InvalidOperationException();
			this.m_status = code;
			if (message != null) this.m_message = message;
		}

		public string Serialize()
		{
			return null;
		}
	}
}
