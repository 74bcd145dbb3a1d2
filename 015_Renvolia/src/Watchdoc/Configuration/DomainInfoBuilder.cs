/*
 * Describes the domain-info element of a domain: its identity, primary server, certificate, admin
 * contacts and sync mode. Validate lists problems as "Property:reason" codes and TryValidate joins
 * them. AppendXml fills in a missing certificate, throws on an invalid template, then writes the
 * id and replication attributes, one field per setting and, for mailbox sync, a nested
 * mode-mailbox section. The With methods return the same instance, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Servers.Domains;

namespace Renvolia.Watchdoc.Configuration
{
	[DebuggerDisplay("Id={Id}, Guid={ItemGuid}")]
	public class DomainInfoBuilder : IReplicableConfigurationBuilder
	{
		public string ItemType => "domain-info";

		public string GetItemKey() => this.Id!;

		public virtual IEnumerable<string> Validate()
		{
			if (string.IsNullOrEmpty(this.Id))
			{
				yield return "Id:missing";
			}
			// The id must already be upper case: "DOM1" passes and "Dom1" yields "Id:invalid",
			// while an empty id yields only "Id:missing".
			if (!string.IsNullOrEmpty(this.Id) && this.Id.ToUpperInvariant() != this.Id)
			{
				yield return "Id:invalid";
			}
			if (string.IsNullOrEmpty(this.Name))
			{
				yield return "Name:missing";
			}
			if (this.ItemVersion < 0)
			{
				yield return "ItemVersion:negative";
			}
			if (string.IsNullOrEmpty(this.PrimaryServer))
			{
				yield return "PrimaryServer:missing";
			}
			if (string.IsNullOrEmpty(this.DomainCertificate))
			{
				yield return "DomainCertificate:missing";
			}
		}

		public bool TryValidate(out string error)
		{
			error = string.Join(";", Validate());

			// True means invalid: with no Name and no PrimaryServer, error becomes
			// "Name:missing;PrimaryServer:missing".
			return error.Length != 0;
		}

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// The certificate is essential for exchanges P2P, so we need one.
			// If the certificate is missing, we can always generate one on the fly
			if (string.IsNullOrEmpty(this.DomainCertificate) && !string.IsNullOrEmpty(this.Id))
			{
				// This runs before validation, so "DomainCertificate:missing" can only be reported
				// when Id is empty. The generated certificate uses Id as its name when Name is
				// empty.
				var cert = MasterDomainControllerView.GenerateRootDomainCertOnly(this.Id, string.IsNullOrEmpty(this.Name) ? this.Id : this.Name);
				this.WithCertificate(cert);
			}

			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException($"The configuration template for {this.GetType().Name} '{this.Id}' is not valid: {error}");
			}
			builder.OpenElement("domain-info");
			builder.WriteAttribute("id", this.Id);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();
			builder.WriteField("group-name", this.Name);
			builder.WriteField("group-description", this.Description);
			builder.WriteField("primary-server", this.PrimaryServer);
			builder.WriteField("domain-certificate", this.DomainCertificate);
			builder.WriteField("printApi-salt", this.PrintApiSalt);
			builder.WriteField("admin-name", this.AdminName);
			builder.WriteField("admin-mail", this.AdminMail);
			builder.WriteField("admin-phone", this.AdminPhone);
			builder.WriteField("sync-mode", this.SynchMode.ToString());
			// This changes the builder itself: after a write in mailbox mode, MailBoxConfig keeps
			// the default config, and later writes reuse it.
			if (this.SynchMode == MasterSlaveSynchMode.MailBox && this.MailBoxConfig == null)
			{
				this.MailBoxConfig = new MailBoxConfigBuilder();
			}
			// For other sync modes the section is written only if a config was set explicitly.
			this.MailBoxConfig?.AppendXml(builder);

			builder.EndElement("domain-info");
		}

		#region Id / Name / PrimaryServer

		public string? Id { get; set; }

		public string? ItemGuid { get; set; }

		/// <summary>
		/// Must be zero or more; a negative value makes Validate report "ItemVersion:negative".
		/// </summary>
		public long ItemVersion { get; set; }
		public string? Name { get; set; }

		public string? Description { get; set; }

		public string? PrimaryServer { get; set; }

		public DomainInfoBuilder WithPrimary(string server)
		{
			this.PrimaryServer = (server);
			return this;
		}

#endregion

		#region Certificate...

		public string? DomainCertificate { get; set; }

		public DomainInfoBuilder WithCertificate(string base64Encoded)
		{
			this.DomainCertificate = (base64Encoded);
			return this;
		}

		public DomainInfoBuilder WithCertificate(Slice raw)
		{
			// Encodes only the Count bytes that start at Offset in the slice's backing array, not
			// the whole array.
			this.DomainCertificate = (Convert.ToBase64String(raw.Array, raw.Offset, raw.Count));
			return this;
		}

		public DomainInfoBuilder WithCertificate(X509Certificate2 certificate)
		{
			this.DomainCertificate = (MasterDomainControllerView.EncodeCertificate(certificate));
			return this;
		}

		#endregion

		public string? PrintApiSalt { get; set; }

		public string? AdminName { get; set; }
		public string? AdminMail { get; set; }
		public string? AdminPhone { get; set; }

		public MasterSlaveSynchMode SynchMode { get; set; }

		/// <summary>
		/// The replication metadata can be reached only through the interface, because these are
		/// explicit implementations.
		/// </summary>
		bool IReplicableConfigurationBuilder.ItemGlobal { get; set; }

		DateTime? IReplicableConfigurationBuilder.ItemModified { get; set; }

		DateTime? IReplicableConfigurationBuilder.ItemModifiedUtc { get; set; }

		string? IReplicableConfigurationBuilder.ItemEtag { get; set; }

		string? IReplicableConfigurationBuilder.ItemOwner { get; set; }

		bool IReplicableConfigurationBuilder.ItemAutoSync { get; set; }

		public MailBoxConfigBuilder? MailBoxConfig { get; set; }

	}

}
