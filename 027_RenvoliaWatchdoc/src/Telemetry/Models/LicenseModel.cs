/*
 * Carries a license's state flags, owner names, dates, counters and keys as a plain settable
 * model, with a constructor that copies another instance property by property.
 */
namespace Renvolia.Watchdoc.Telemetry.Models
{
	using System;
	using System.Collections.Generic;

	public class LicenseModel
	{
		public LicenseModel() { }

		/// <summary>
		/// Source must not be null. Every property is assigned straight from source, and apart from
		/// Counters they are strings, dates or booleans.
		/// </summary>
		public LicenseModel(LicenseModel source)
		{
			this.IsValid = source.IsValid;
			this.Family = source.Family;
			this.ClientName = source.ClientName;
			this.ResellerName = source.ResellerName;
			this.CreationDate = source.CreationDate;
			// Counters is assigned by reference, so the copy and the source share one list, and
			// adding or removing counters through either shows in both.
			this.Counters = source.Counters;
			this.Expiration = source.Expiration;
			this.ExpireSoon = source.ExpireSoon;
			this.Expired = source.Expired;
			this.ClusterAllowed = source.ClusterAllowed;
			this.ClientEnabled = source.ClientEnabled;
			this.PreviewEnabled = source.PreviewEnabled;
			this.TelemetryEnabled = source.TelemetryEnabled;
			this.PayboxEnabled = source.PayboxEnabled;
			this.SerialNumber = source.SerialNumber;
			this.ServerKey = source.ServerKey;
			this.Error = source.Error;
		}

		public bool IsValid { get; set; }
		public string Family { get; set; }
		public string ClientName { get; set; }
		public string ResellerName { get; set; }
		public DateTime CreationDate { get; set; }
		public List<LicenseCounters> Counters { get; set; }
		public DateTime Expiration { get; set; }
		public bool ExpireSoon { get; set; }
		public bool Expired { get; set; }
		public bool ClusterAllowed { get; set; }
		public bool ClientEnabled { get; set; }
		public bool PreviewEnabled { get; set; }
		public bool TelemetryEnabled { get; set; }
		public bool PayboxEnabled { get; set; }
		public string SerialNumber { get; set; }
		public string ServerKey { get; set; }
		public string Error { get; set; }
	}
}
