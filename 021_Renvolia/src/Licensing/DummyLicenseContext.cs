/*
 * Supplies a fixed, in-memory license context built entirely from constructor values, so a license
 * can be validated without inspecting the real host. Empty product or environment lists accept any
 * value. Version checks pattern-match the string major.minor.upg. Metadata is a case-insensitive
 * dictionary that the caller fills, for example with root certificates, and IsRevokedKey returns
 * false for every key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Renvolia.Licensing
{
	[DebuggerDisplay("FQDNS={FullyQualifiedDnsName}, Version={MajorVersion}.{MinorVersion}.{UPGVersion}")]
	public sealed class DummyLicenseContext : ILicenseContext
	{
		public DummyLicenseContext(string fqdns, string[] macAddresses, string[] environments, string[] productCodes, int majorVersion, int minorVersion, int upgVersion)
		{
			this.FullyQualifiedDnsName = fqdns;
			// ServerName is the text before the first dot, so "host.a.b" gives "host". When there
			// is no dot, or the dot is at index 0, the whole FQDN is kept.
			int p = fqdns.IndexOf('.');
			this.ServerName = p > 0 ? fqdns.Substring(0, p) : fqdns;
			this.MACAddresses = macAddresses;
			this.Environments = environments ?? [];
			this.ProductCodes = productCodes ?? [];
			this.MajorVersion = majorVersion;
			this.MinorVersion = minorVersion;
			this.UPGVersion = upgVersion;
		}

		public string ServerName { get; }

		public string FullyQualifiedDnsName { get; }

		public string[] MACAddresses { get; }

		public string[] ProductCodes { get; }

		public string[] Environments { get; }

		public int MajorVersion { get; }

		public int MinorVersion { get; }

		public int UPGVersion { get; }

		public IReadOnlyCollection<string> GetProductCodes()
		{
			return this.ProductCodes.ToList().AsReadOnly();
		}

		public bool AcceptProductCode(string code)
		{
			return this.ProductCodes.Length == 0 || this.ProductCodes.Contains(code ?? string.Empty, StringComparer.OrdinalIgnoreCase);
		}

		public IReadOnlyCollection<string> GetEnvironments()
		{
			return this.Environments.ToList().AsReadOnly();
		}

		public bool AcceptEnvironment(string env)
		{
			return this.Environments.Length == 0 || this.Environments.Contains(env ?? string.Empty, StringComparer.OrdinalIgnoreCase);
		}

		public Version GetVersion()
		{
			// A negative UPGVersion yields a two-part Version, so (3, 2, -1) gives 3.2, while (3,
			// 2, 0) gives 3.2.0.
			return this.UPGVersion < 0
				? new Version(this.MajorVersion, this.MinorVersion)
				: new Version(this.MajorVersion, this.MinorVersion, this.UPGVersion);
		}

		public bool AcceptVersion(string ver)
		{
			return Renvolia.Tools.KTL.Like($"{this.MajorVersion}.{this.MinorVersion}.{this.UPGVersion}", ver, true);
		}

		private readonly Dictionary<string, object> m_meta = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object GetMetaData(string name)
		{
			return m_meta.TryGetValue(name, out var value) ? value : null;
		}

		public void SetMetaData(string name, object value)
		{
			m_meta[name] = value;
		}

		public bool IsRevokedKey(string key)
		{
			return false;
		}
	}
}
