/*
 * Supplies the machine, product, environment and version facts that license validation compares
 * against through ILicenseContext. Values come from the WatchdocContext, HardwareInfo and the
 * spool monitor's version. Each Accept method is the matching check for the corresponding Get
 * method.
 */
using System;
using System.Collections.Generic;
using Renvolia.Diagnostics;
using Renvolia.Licensing;
using Renvolia.Networking;
using Renvolia.Tools;
using Renvolia.Watchdoc.Licensing;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	// ReSharper disable once InconsistentNaming
	public sealed class WatchdocLicenseContext : ILicenseContext
	{
		public WatchdocContext Context { get; }

		public WatchdocLicenseContext(WatchdocContext context)
		{
			Context = context;
		}

		public string ServerName => Context.ServerName;

		public string FullyQualifiedDnsName => HardwareInfo.GetComputerNameDnsFullyQualified();

		/// <summary>
		/// On Win32 there is one entry per adapter, kept at the adapter's index. An entry is null
		/// when the adapter's MAC is missing or not 6 bytes. The getter returns null when no
		/// adapters are found.
		/// </summary>
		public string[] MACAddresses
		{
			get
			{
				if (HardwareInfo.IsWin32)
				{
					var adapters = HardwareInfo.EnumNetworkAdapters();
					if (adapters == null || adapters.Length == 0) return null;

					var array = new string[adapters.Length];
					for (int i = 0; i < adapters.Length; i++)
					{
						var mac = adapters[i].MAC;
						array[i] = mac != null && mac.Length == 6 ? IPAddressHelpers.MACAddressToString(mac) : null;
					}
					return array;
				}

				return new [] { "00-01-02-03-04-05" };
			}
		}

		/// <summary>
		/// Lowercased here, while AcceptProductCode compares ignoring case, so the lowercase form
		/// still matches.
		/// </summary>
		public IReadOnlyCollection<string> GetProductCodes()
		{
			return new[] { Oem.Watchdoc.InternalLicenceCode.ToLowerInvariant() };
		}

		public IReadOnlyCollection<string> GetEnvironments()
		{
			return new[]
			{
				"SELFHOST"
			};
		}

		public Version GetVersion()
		{
			return AWDSpoolMonitor.Version;
		}

		public bool AcceptProductCode(string code)
		{
			return string.Equals(code, Oem.Watchdoc.InternalLicenceCode, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A null or empty environment is accepted as well as "SELFHOST".
		/// </summary>
		public bool AcceptEnvironment(string env)
		{
			return string.IsNullOrEmpty(env) || string.Equals(env, "SELFHOST", StringComparison.OrdinalIgnoreCase);
		}

		public bool AcceptVersion(string ver)
		{
			string version = $"{AWDSpoolMonitor.Version.Major}.{AWDSpoolMonitor.Version.Minor}.{AWDSpoolMonitor.Version.Build}";
			return KTL.Like(version, ver, ignoreCase: true);
		}

		public bool IsRevokedKey(string name)
		{
			if (string.IsNullOrEmpty(name)) return false;
			return false;
		}

		/// <summary>
		/// Only "ROOT_CERTIFICATES" is recognised. Any other name returns null.
		/// </summary>
		public object GetMetaData(string name)
		{
			if (name == "ROOT_CERTIFICATES")
			{ // WatchDoc Affichage Server's Root public certificate.
				return WatchdocServerCertificates.GetRootCertificates();
			}
			return null;
		}
	}

}
