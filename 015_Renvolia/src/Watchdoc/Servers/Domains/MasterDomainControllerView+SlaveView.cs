// ReSharper disable AccessToDisposedClosure
// ReSharper disable ClassCanBeSealed.Global

namespace Renvolia.Watchdoc.Servers.Domains
{
	using System.Collections.Generic;
	using Renvolia.Configuration;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;
	using Renvolia.Security.Certificates;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Tags;
	using System;
	using System.Security.Cryptography.X509Certificates;
	using System.Security.Cryptography;
	using Mono.Security.X509;
	using Renvolia.Diagnostics.Contracts;

	public sealed partial class MasterDomainControllerView
	{
		/// <summary>
		/// Holds what the master knows about one slave, backed by that slave's config node: each
		/// property is loaded by Refresh, and each Update method writes the new value both to the
		/// property and to the node, so the two stay in step.
		/// </summary>
		public sealed class SlaveView : IDomainSlaveView
		{
			private MasterDomainControllerView m_controller;
			/// <summary>
			/// Lazily decoded from config by ServerCertificate and dropped by Dispose.
			/// </summary>
			private X509Certificate2 m_certificate;
			private RSA m_publicKey;
			private ConfigNode m_config;
			/// <summary>
			/// Kept apart from Dns so that DnsAlias can fall back on Dns when no alias is stored.
			/// </summary>
			private string m_dnsAlias;

			public SlaveView(MasterDomainControllerView controller, string id, ConfigNode configSlave)
			{
				Contract.NotNull(controller, nameof(controller));
				Contract.NotNullOrEmpty(id, nameof(id));
				Contract.NotNull(configSlave.XPath, nameof(configSlave));

				this.m_controller = controller;

				this.Id = id;

				this.m_config = configSlave;
				// Refresh reads every value from m_config, so it must run after the node is
				// assigned.
				Refresh();
			}

			private void Refresh()
			{
				this.Guid = this.m_config.GetString("@guid", null);
				// A slave with no name attribute is shown under its id.
				this.Name = this.m_config.GetString("@name", this.Id);
				this.MembershipState = this.m_config.GetEnum("@state", DomainMembershipState.Unknown);
				this.MembershipOperation = this.m_config.GetEnum("@operation", DomainMembershipOperation.None);
				var uri = this.m_config.GetString("uri", null);
				// A missing or empty uri gives a null Uri; a malformed one makes the Uri
				// constructor throw here, during construction.
				this.Uri = !string.IsNullOrEmpty(uri) ? new Uri(uri) : null;

				this.SynchMode = this.m_config.GetEnum("synch-mode", ServerSynchMode.Pull);
				this.Version = this.m_config.GetString("version"); //ex: "1.0.0";
				this.Dns = this.m_config.GetString("dns", null);
				this.m_dnsAlias = this.m_config.GetString("dns-alias", null);
				this.PublicAddress = this.m_config.GetString("public-address", null);
				this.LastAddress = this.m_config.GetString("last-address", null);
				// Tags are compared ordinally, so "Lab" and "lab" are two different tags.
				this.Tags = new HashSet<string>(TagEvaluator.ParseTags(this.m_config.GetString("tags")), StringComparer.Ordinal);
				this.GeoSite = this.m_config.GetString("geosite-id", null);
			}

			public IDomainControllerView DomainController => this.m_controller;

			public string Id { get; }

			public string Guid { get; private set; }

			public string Name { get; private set; }

			public Uri Uri { get; private set; }

			public string DomainId => this.m_controller.Id;

			public string DomainGuid => this.m_controller.Guid;

			public bool IsAuthoritative => true;

			bool IServerView.IsLocal => false;

			public DomainMembershipState MembershipState { get; private set; }

			public DomainMembershipOperation MembershipOperation { get; private set; }

			public ServerSynchMode SynchMode { get; private set; }

			/// <summary>
			/// Only Push and Bidi allow sending; the Pull default read by Refresh gives false.
			/// </summary>
			public bool CanSendTo => this.SynchMode == ServerSynchMode.Push || this.SynchMode == ServerSynchMode.Bidi;

			public WatchdocServerType Type => WatchdocServerType.Slave;

			public IDomainSlaveProxy Proxy { get; private set; }

			public string Version { get; private set; }

			public void UpdateVersion(string value)
			{
				// Null or whitespace-only values are stored as null in both places. For example,
				// UpdateDns("  ") leaves Dns null and clears the config value.
				if (string.IsNullOrWhiteSpace(value))
				{
					this.Version = null;
					this.m_config.SetString("version", null);
				}
				else
				{
					this.Version = value;
					this.m_config.SetString("version", value);
				}
			}

			public string Dns { get; private set; }

			public void UpdateDns(string value)
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					this.Dns = null;
					this.m_config.SetString("dns", null);
				}
				else
				{
					this.Dns = value;
					this.m_config.SetString("dns", value);
				}
			}

			/// <summary>
			/// With dns "srv1" and no dns-alias stored, DnsAlias returns "srv1".
			/// </summary>
			public string DnsAlias => this.m_dnsAlias ?? this.Dns;

			public void UpdateDnsAlias(string value)
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					this.m_dnsAlias = null;
					this.m_config.SetString("dns-alias", null);
				}
				else
				{
					this.m_dnsAlias = value;
					this.m_config.SetString("dns-alias", value);
				}
			}

			public string PublicAddress { get; private set; }

			public void UpdatePublicAddress(string value)
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					this.PublicAddress = null;
					this.m_config.SetString("public-address", null);
				}
				else
				{
					this.PublicAddress = value;
					this.m_config.SetString("public-address", value);
				}
			}

			public HashSet<string> Tags { get; private set; }

			public void UpdateTags(IEnumerable<string> tags)
			{
				// Building a HashSet drops duplicates, so ["a","a","b"] is stored as two tags.
				var set = tags != null ? new HashSet<string>(tags, StringComparer.Ordinal) : null;
				if (set == null || set.Count == 0)
				{ // no more tags
					// Tags is never left null: a null or empty input gives an empty ordinal set
					// and clears the config value.
					this.Tags = set ?? new HashSet<string>(StringComparer.Ordinal);
					this.m_config.SetString("tags", null);
				}
				else
				{
					this.Tags = set;
					this.m_config.SetString("tags", TagEvaluator.CombineTags(set));
				}
			}

			public string GeoSite { get; private set; }

			public void UpdateGeosite(string value)
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					this.GeoSite = null;
					this.m_config.SetString("geosite-id", null);
				}
				else
				{
					this.GeoSite = value;
					this.m_config.SetString("geosite-id", value);
				}
			}

			/// <summary>Date de la dernière interraction avec ce serveur (communication, mise à jour, etc...)</summary>
			public DateTime LastSeenUtc
			{
				// The stored ticks are relabelled as UTC without conversion; a missing value reads
				// as DateTime.MinValue.
				get => new DateTime(this.m_config.GetDate("lastseen", DateTime.MinValue).Ticks, DateTimeKind.Utc);
				// Local times are converted to UTC before being stored, which matches the getter
				// reading the value back as UTC.
				set => this.m_config.SetDate("lastseen", value.ToUniversalTime());
			}

			public string LastAddress { get; private set; }

			public void UpdateLastAddress(string value)
			{
				// Unlike the other Update methods, the value is stored as given, with no
				// whitespace normalization.
				this.LastAddress = value;
				this.m_config.SetString("last-address", value);
			}

			internal void SetProxy(IDomainSlaveProxy proxy)
			{
				Contract.NotNull(proxy, nameof(proxy));
				this.Proxy = proxy;
			}

			internal void UpdateRegistrationStatus(DomainMembershipState state, DomainMembershipOperation operation)
			{
				// Passing Unknown keeps the current state while still overwriting the operation;
				// the controller uses this to move a slave from Candidate/JoinPending to
				// Member/None.
				if (state != DomainMembershipState.Unknown)
				{
					this.MembershipState = state;
					this.m_config.SetEnum("@state", state);
				}
				this.MembershipOperation = operation;
				this.m_config.SetEnum("@operation", operation);
			}

			public X509Certificate2 ServerCertificate
			{
				get
				{
					if (m_certificate == null)
					{
						var sBase64 = this.m_config.GetString("server-certificate", null);
						// When no certificate is stored, null is returned and nothing is cached,
						// so the config is read again on the next access.
						if (string.IsNullOrEmpty(sBase64)) return null;
						var certData = Convert.FromBase64String(sBase64);
						this.m_certificate = new X509Certificate2(certData);
					}
					return this.m_certificate;
				}
			}

			public RSA PublicKey
			{
				get
				{
					if (m_publicKey == null)
					{
						m_publicKey = CertificateHelper.GetPublicKey(ServerCertificate);
					}
					return this.m_publicKey;
				}
			}

			internal byte[] GenerateSecretPackage(string password)
			{
				Contract.NotNullOrEmpty(password, nameof(password));

				// This PKCS#12 blob is the one AddSlaveToDomain writes under
				// secrets/slave-certificate for a new slave.
				var sBase64 = this.m_config.GetString("secrets/slave-certificate", null);
				if (sBase64 == null) throw new InvalidOperationException("Private key is missing from slave metadata");

				var p12 = Convert.FromBase64String(sBase64);
				// The blob is opened with the built-in password and then re-protected with the
				// caller's password, which is what GetNewSlaveCredentials hands back to the slave.
				PKCS12 pkcs12 = CertificateHelper.LoadP12(p12, "<P12_PASSWORD>");
				return CertificateHelper.ResignP12(pkcs12, password);
			}

			public void Dispose()
			{
				// Both the proxy and the public key are disposed. The finally block clears the
				// references even if a dispose throws, so ServerCertificate and PublicKey rebuild
				// their values from config on the next access.
				try
				{
					this.Proxy?.Dispose();
					this.m_publicKey?.Dispose();
				}
				finally
				{
					this.Proxy = null;
					this.m_certificate = null;
					this.m_publicKey = null;
				}
			}
		}
	}
}
