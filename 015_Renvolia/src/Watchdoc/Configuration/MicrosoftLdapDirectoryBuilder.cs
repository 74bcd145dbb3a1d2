/*
 * Describes a Microsoft LDAP directory: root DN, server, port, PIN and PUK flags, user id
 * attribute and search attributes. AppendXmlCore writes all of these inside a single ldap element.
 */
using Renvolia.Serialization.Xml;
using System;
using System.Collections.Generic;


namespace Renvolia.Watchdoc.Configuration
{
	public sealed class MicrosoftLdapDirectoryBuilder : DirectoryBuilder<MicrosoftLdapDirectoryBuilder>
	{
		public override string Authority => "LDAPAUTH";
		/// <summary>LDAP root dn (aka Directory Domain Name)</summary>
		public string LdapServerDn { get; set; }
		/// <summary>LDAP server name or address</summary>
		public string LdapServer { get; set; }
		/// <summary>
		/// 389 is the standard LDAP port, and WithLdapServer uses the same value when no port is
		/// given.
		/// </summary>
		public int LdapPort { get; set; } = 389;
		public bool LdapHasPukCode { get; set; } = true;
		public bool LdapHasPinCode { get; set; } = true;
		// LDAP attribute containing network user identifiers
		public string LdapUidAttribute { get; set; }
		public List<string> LdapSearchAttributes { get; set; } = new List<string>();

		public MicrosoftLdapDirectoryBuilder WithLdapServer(string server, int port = 389)
		{
			this.LdapServer = server;
			this.LdapPort = port;
			return this;
		}

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.BeginElement("ldap");
			builder.WriteField("ldap-server-dn", this.LdapServerDn);
			builder.WriteField("ldap-server", this.LdapServer);
			builder.WriteField("ldap-port", this.LdapPort);
			builder.WriteField("ldap-has-pukcode", this.LdapHasPukCode);
			builder.WriteField("ldap-has-pincode", this.LdapHasPinCode);
			builder.WriteField("ldap-uid-attribute", this.LdapUidAttribute);
			// The search attributes are joined into one pipe-separated field, e.g. cn and mail
			// give "cn|mail". An empty list writes no field.
			if (LdapSearchAttributes.Count > 0)
			{
				builder.WriteField("ldap-search-attribute", String.Join("|", LdapSearchAttributes));
			}
			builder.EndElement("ldap");
		}
	}
}
