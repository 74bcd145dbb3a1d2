/*
 * Keeps three semicolon-separated exception lists from configuration (logins, stations and IPs) in
 * static arrays, and answers whether a given value appears in one of them. Init loads the lists
 * under a write lock, either lazily on the first query or explicitly through Reset, and queries
 * scan the arrays under a read lock. When the configuration is not valid, no list is loaded and
 * every query returns false. Logins and stations match case-insensitively, while IPs must match
 * exactly.
 */
using System;
using System.Text;
using System.Threading;
using Renvolia.Threading;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Configuration;

namespace Renvolia.WES
{
	public static class WesAccountingHelper
	{

		private static readonly ReaderWriterLockSlim s_lock = new ReaderWriterLockSlim();

		private static string[] s_ipsException;
		private static string[] s_stationsException;
		private static string[] s_loginsException;
		private static bool s_initialized;
		private static bool s_unitTests;

		private static void Init(WatchdocContext context)
		{
			// Returns before setting s_initialized, so each later query calls Init again and falls
			// through to the s_unitTests check.
			if (!Config.IsValid)
			{
				s_unitTests = true;
				return;
			}
			using (ThreadMaster.GetWriteLock(s_lock))
			{
				// Force parsers for some more interesting ...
				var ple = context.ConfigSpool.GetString("accounting/forceparsers4logins", null);
				if (!string.IsNullOrEmpty(ple))
				{
					// For example, "admin;scanner" gives the entries "admin" and "scanner"; empty
					// segments such as in "a;;b" stay in the array as empty strings.
					s_loginsException = ple.Split(';');
				}
				else
				{
					// An empty array rather than null, so Array.Exists in the query methods simply
					// returns false.
					s_loginsException = new string[0];
				}
				var pls = context.ConfigSpool.GetString("accounting/forceparsers4stations", null);
				if (!string.IsNullOrEmpty(pls))
				{
					s_stationsException = pls.Split(';');
				}
				else
				{
					s_stationsException = new string[0];
				}
				var pli = context.ConfigSpool.GetString("accounting/forceparsers4ips", null);
				if (!string.IsNullOrEmpty(pli))
				{
					s_ipsException = pli.Split(';');
				}
				else
				{
					s_ipsException = new string[0];
				}
				// Set only after all three arrays are assigned and while the write lock is still
				// held, so a reader never sees a partial load.
				s_initialized = true;
			}
		}

		/// <summary>
		/// Reloads all three lists from the current configuration, replacing whatever the first
		/// lazy Init loaded.
		/// </summary>
		public static void Reset(WatchdocContext context)
		{
			WesAccountingHelper.Init(context);
		}

		public static bool IsLoginException(WatchdocContext context, string login)
		{
			if (!s_initialized)
			{
				// The context is needed only when the lazy load actually runs.
				Contract.NotNull(context, nameof(context));
				WesAccountingHelper.Init(context);
			}
			if (s_unitTests) return false; // For unit tests, we want to decompose accounting even for the admin login
			using (ThreadMaster.GetReadLock(s_lock))
			{
				// A login "ADMIN" matches a configured entry "admin".
				return Array.Exists(WesAccountingHelper.s_loginsException, (l) => string.Equals(login, l, StringComparison.OrdinalIgnoreCase));
			}
		}

		public static bool IsStationException(WatchdocContext context, string station)
		{
			if (!s_initialized)
			{
				Contract.NotNull(context, nameof(context));
				WesAccountingHelper.Init (context);
			}
			if (s_unitTests) return false; // For unit tests, we want to decompose accounting even for the admin login
			using (ThreadMaster.GetReadLock (s_lock))
			{
				return Array.Exists (WesAccountingHelper.s_stationsException, (s) => string.Equals (station, s, StringComparison.OrdinalIgnoreCase));
			}
		}

		public static bool IsIpException(WatchdocContext context, string ip)
		{
			if (!WesAccountingHelper.s_initialized)
			{
				Contract.NotNull(context, nameof(context));
				WesAccountingHelper.Init(context);
			}
			if (s_unitTests) return false; // For unit tests, we want to decompose accounting even for the admin login
			using (ThreadMaster.GetReadLock(s_lock))
			{
				// Ordinal comparison, so the text must be identical, character for character.
				return Array.Exists(WesAccountingHelper.s_ipsException, (i) => string.Equals(ip, i, StringComparison.Ordinal));
			}
		}

	}

}
