using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.HAL
{

	/// <summary>Describes a Watchdoc server</summary>
	[DebuggerDisplay("Id={Id}, Version={Version}")]
	public sealed class ServerDescriptor
	{
		/// <summary>Unique name, or Plaquette for WMPS </summary>
		/// <remarks>Generated from Wdoc on first 'save' (empty before that). Unsigned varHex string[8].</remarks>
		public string Id { get; set; }

		/// <summary>Unique ID (persitent on first write)</summary>
		public string Guid { get; set; }

		/// <summary>Friendly name</summary>
		public string Name { get; set; }

		/// <summary>Version of the server</summary>
		public string Version { get; set; }

		/// <summary>Url of the server, or outside url</summary>
		public string Uri { get; set; }

		/// <summary>Canonical name of the Server in the DNS</summary>
		public string Dns { get; set; }

		/// <summary>DNS Alias</summary>
		public string DnsAlias { get; set; }

		/// <summary>Public Network Address</summary>
		public string PublicAddress { get; set; }

		/// <summary>List of tags (Insert tag, etc...)</summary>
		public string[] Tags { get; set; }

		/// <summary>Geographic Site of this instance</summary>
		public string GeoSite { get; set; }

		/// <summary>
		/// This may be null. Both lookups below then behave as if the array were empty.
		/// </summary>
		public DomainMemberDescriptor[] Domains { get; set; }

		/// <summary>Return the list of servers with a given role (old: master, wpms, web ...) </summary>
		public IEnumerable<DomainMemberDescriptor> GetDomainsByRole(WatchdocServerType role)
		{
			// This is an iterator, so nothing runs until the result is enumerated, and Domains is
			// read at that time. Members come back in array order. The result is empty when
			// Domains is null or no role matches.
			if (this.Domains != null)
			{
				foreach (var domain in this.Domains)
				{
					if (domain.Role == role) yield return domain;
				}
			}
		}

		/// <summary>Returns the Domain Member instance with a given ID</summary>
		public DomainMemberDescriptor GetDomainById(string id)
		{
			if (this.Domains != null)
			{
				foreach (var domain in this.Domains)
				{
					// The first match in array order wins, using ordinal string equality. The
					// method returns null when nothing matches. A null id matches a member whose
					// Id is null.
					if (domain.Id == id) return domain;
				}
			}
			return null;
		}
	}

	/// <summary>Describes an instance of a DomainMember (Wmps, Tomcat, etc...)</summary>
	[DebuggerDisplay("Id={Id}, Role={Role}")]
	public sealed class DomainMemberDescriptor
	{

		/// <summary>Role of this instance (old: master, wpms, web etc...) </summary>
		public WatchdocServerType Role { get; set; }

		/// <summary>[Incubation] New ID syntax for Instances (varHex string[8] : Primary key from AuthorityConfiguration DB comprimed in varbase256</summary>
		public string Id { get; set; }

		/// <summary>Internal unique ID of this instance</summary>
		public string Guid { get; set; }

		/// <summary>Signed Authority Certificate issued to this server instance</summary>
		public byte[] Certificate { get; set; }

	}

}
