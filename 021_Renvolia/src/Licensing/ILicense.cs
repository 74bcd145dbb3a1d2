namespace Renvolia.Licensing
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Serialization.Json;

	/// <summary>License of a product, that grants its rights once validated against a <see cref="ILicenseContext"/></summary>
	public interface ILicense
	{
		/// <summary>Unique identifier of the license</summary>
		string Key { get; }

		/// <summary>Serial number of the license</summary>
		string SerialNumber { get; }

		/// <summary>Returns false if the license is invalid and must be re-validated</summary>
		bool IsValid { get; }

		/// <summary>Returns true if the expiration date has been reached</summary>
		bool IsExpired { get; }

		/// <summary>Checks if the license has expired, and updates its status</summary>
		/// <returns>True if the license is valid, false if it has expired</returns>
		bool CheckExpiration();

		/// <summary>Current state of the license</summary>
		LicenseStatusCode StatusCode { get; }

		/// <summary>Last validation error, if any</summary>
		string LastError { get; }

		/// <summary>Context of the last validation, or null</summary>
		ILicenseContext Context { get; }

		/// <summary>Raw data of the license</summary>
		JsonObject Data { get; }

		Dictionary<string, LicenseCounter> GetCounters();

		Dictionary<string, LicenseVariable> GetVariables();

		Dictionary<string, LicenseFlag> GetFeatures();

		DateTime GenerationDate { get; }

		DateTime ExpirationDate { get; }

		/// <summary>Date after which the upgrades are no longer covered</summary>
		DateTime UpgradeEndDate { get; }

		/// <summary>Returns true if the hotfixes and upgrades are still covered</summary>
		bool IsUnderUpgrades { get; }

		/// <summary>Version of the product granted by this license</summary>
		string ProductVersion { get; }

		/// <summary>Checks the license against the host</summary>
		/// <param name="context">Host on which the license is used</param>
		/// <param name="allowExceptions">If true, a failed check throws a <see cref="LicenseException"/>; else only the status changes</param>
		void Validate(ILicenseContext context, bool allowExceptions);

		/// <summary>Marks the license as invalid, with an error code</summary>
		void Invalidate(LicenseStatusCode code, string message = null);

		/// <summary>Returns the content of the license as text</summary>
		string Serialize();
	}

}
