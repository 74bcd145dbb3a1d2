namespace Renvolia.Licensing
{
	using System;
	using System.Collections.Generic;

	/// <summary>Host on which a license is validated: its identity, and the products, environments and versions that it accepts</summary>
	public interface ILicenseContext
	{
		/// <summary>Name of this server</summary>
		string ServerName { get; }

		/// <summary>Fully qualified DNS name of this server</summary>
		string FullyQualifiedDnsName { get; }

		/// <summary>MAC addresses of the network adapters of this server</summary>
		string[] MACAddresses { get; }

		/// <summary>Product codes accepted on this server</summary>
		IReadOnlyCollection<string> GetProductCodes();

		/// <summary>Returns true if a license for this product code can be used here</summary>
		bool AcceptProductCode(string code);

		/// <summary>Environments accepted on this server</summary>
		IReadOnlyCollection<string> GetEnvironments();

		/// <summary>Returns true if a license for this environment can be used here</summary>
		bool AcceptEnvironment(string env);

		/// <summary>Version of the product</summary>
		Version GetVersion();

		/// <summary>Returns true if a license for this version pattern can be used by this version of the product</summary>
		bool AcceptVersion(string ver);

		/// <summary>Returns true if this license key has been revoked</summary>
		bool IsRevokedKey(string key);

		/// <summary>Returns a value that the validator needs (ex: "ROOT_CERTIFICATES"), or null</summary>
		object GetMetaData(string name);
	}

}
