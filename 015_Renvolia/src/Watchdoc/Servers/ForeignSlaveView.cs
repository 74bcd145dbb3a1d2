/*
 * Represents a domain slave server reached over HTTP(S), with the same cached-descriptor scheme as
 * the master view plus sync and last-contact fields. The constructor stores the URI and domain id
 * and creates the slave HTTP proxy. LoadInfos fetches the server descriptor through that proxy and
 * selects the member entry for the stored domain id. Identity, domain GUID and certificate stay
 * null until that call succeeds, and DomainId uses the constructor's value until then. The
 * membership state is always Member and the sync mode always Pull, whatever the descriptors say.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Runtime;
using Renvolia.Security.Certificates;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Servers.Proxies;

namespace Renvolia.Watchdoc.Servers
{
	[DebuggerDisplay("SLAVE, Domain={m_domainId}, Uri={m_uri}")]
	public sealed class ForeignSlaveView : IDomainSlaveView
	{

		private readonly Uri m_uri;
		private readonly string m_domainId;

		/// <summary>
		/// Set in the constructor; LoadInfos replaces it only when it is null, and it is where both
		/// cached descriptors come from.
		/// </summary>
		private IDomainSlaveProxy m_proxy;
		private ServerDescriptor m_serverInfo;
		/// <summary>
		/// The member entry for m_domainId inside m_serverInfo, refreshed on each successful
		/// LoadInfos.
		/// </summary>
		private DomainMemberDescriptor m_domainInfo;

		public ServerDescriptor GetCachedServerDescriptor()
		{
			return m_serverInfo;
		}

		public DomainMemberDescriptor GetCachedDomainMemberDescriptor()
		{
			return m_domainInfo;
		}

		public ForeignSlaveView(Uri uri, string domainId)
		{
			Contract.NotNull(uri, nameof(uri));
			Contract.NotNull(domainId, nameof(domainId));

			m_uri = uri;
			m_domainId = domainId;
			m_proxy = new WatchdocSlaveHttpProxy(this); // must be set before calling LoadInfos()
		}

		#region IServerView

		public string Id
		{
			[DebuggerStepThrough]
			get { return m_serverInfo?.Id; }
		}

		public string Guid
		{
			[DebuggerStepThrough]
			get { return m_serverInfo?.Guid; }
		}

		public string Name
		{
			// With no descriptor loaded, Id is null too, so Name is null as well.
			[DebuggerStepThrough]
			get { return m_serverInfo?.Name ?? Id; }
		}

		public Uri Uri
		{
			[DebuggerStepThrough]
			get { return m_uri; }
		}

		string IServerView.Version
		{
			[DebuggerStepThrough]
			get { return null; } // info n/a
		}

		string IServerView.Dns
		{
			[DebuggerStepThrough]
			get { return null; } // reverse DNS info n/a
		}

		string IServerView.DnsAlias
		{
			[DebuggerStepThrough]
			get { return null; } // DNS alias n/a
		}

		string IServerView.PublicAddress
		{
			[DebuggerStepThrough]
			get { return null; } // n/a for remote servers
		}

		string IServerView.GeoSite
		{
			[DebuggerStepThrough]
			get { return null; } // n/a for remote servers
		}

		HashSet<string> IServerView.Tags
		{
			// Returns a fresh empty set on each call, so changes made by callers are not kept.
			[DebuggerStepThrough]
			get { return new HashSet<string>(); } // n/a for remote servers
		}

		#endregion

		#region IDomainMemberView

		public string DomainId
		{
			// Gives the descriptor's id once loaded, and otherwise the domain id given to the
			// constructor.
			[DebuggerStepThrough]
			get { return m_domainInfo?.Id ?? m_domainId; }
		}

		public string DomainGuid
		{
			[DebuggerStepThrough]
			get { return m_domainInfo?.Guid; }
		}

		bool IServerView.IsAuthoritative
		{
			[DebuggerStepThrough]
			get { return false; }
		}

		bool IServerView.IsLocal
		{
			[DebuggerStepThrough]
			get { return false; }
		}

		public WatchdocServerType Type
		{
			[DebuggerStepThrough]
			get { return WatchdocServerType.DomainSlave; }
		}

		DomainMembershipState IDomainMemberView.MembershipState
		{
			[DebuggerStepThrough]
			get { return DomainMembershipState.Member; }
		}

		DomainMembershipOperation IDomainMemberView.MembershipOperation
		{
			[DebuggerStepThrough]
			get { return DomainMembershipOperation.None; }
		}

		IDomainControllerView IDomainMemberView.DomainController
		{
			[DebuggerStepThrough]
			get { return null; }
		}

		#endregion

		public ServerSynchMode SynchMode
		{
			// Fixed at Pull; nothing fetched from the server changes it.
			get { return ServerSynchMode.Pull; }
		}

		public IDomainSlaveProxy Proxy
		{
			get { return m_proxy; }
		}

		/// <summary>
		/// Plain settable values that nothing in this class reads or writes; they start as
		/// default(DateTime) and null.
		/// </summary>
		public DateTime LastSeenUtc { get; set; }

		public string LastAddress { get; set; }

		public X509Certificate2 ServerCertificate
		{
			get
			{
				var certBytes = m_domainInfo?.Certificate;
				// A new certificate is decoded from the cached bytes on each read; null if the
				// domain entry or its bytes are absent.
				return certBytes == null ? null : new X509Certificate2(certBytes);
			}
		}

		public RSA PublicKey
		{
			get
			{
				var cert = this.ServerCertificate;
				// Null whenever ServerCertificate is null, for example before LoadInfos.
				return cert == null ? null : CertificateHelper.GetPublicKey(cert);
			}
		}

		internal void LoadInfos()
		{
			if (m_proxy == null)
			{ // we need to rebuild our proxy

				m_serverInfo = null;
				// "http" and "https" match in any letter case; any other scheme throws
				// NotSupportedException.
				switch (m_uri.Scheme.ToLowerInvariant())
				{
					case "http":
					case "https":
					{
						m_proxy = new WatchdocSlaveHttpProxy(this);
						break;
					}
					default:
					{
						throw new NotSupportedException($"Doesn't know how to talk '{m_uri.Scheme}' with server at {m_uri}");
					}
				}
			}

			try
			{
				// grab the server info and extract the matching domain
				var si = m_proxy.GetServerDescriptor();
				m_serverInfo = si;
				// m_serverInfo is assigned first, so if this lookup throws, the server descriptor
				// is updated but the old domain entry stays.
				m_domainInfo = si.GetDomainById(m_domainId);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Wraps non-fatal errors with the URI and the inner exception's type name; fatal
				// ones propagate as they are.
				throw new InvalidOperationException($"Failed to obtain server information from {m_uri} : [{e.GetType().Name}] {e.Message}", e);
			}
		}

	}

}
