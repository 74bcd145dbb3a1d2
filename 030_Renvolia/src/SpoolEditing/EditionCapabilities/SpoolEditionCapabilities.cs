/*
 * Maps a printer brand to an object that says which job properties the spool editor may change. A
 * static dictionary holds one instance per brand, keyed by lowercase names, and GetInstance
 * lowercases the brand it is given and falls back to one shared base instance when no key matches.
 * The base class answers false to every change except forcing colour, which follows
 * job.ColorFound. Brand subclasses override the virtual checks. Lookups and the test-only
 * replacement method share one lock, so a replacement cannot happen while a lookup reads the
 * dictionary.
 */
using System.Collections.Generic;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition;
using Renvolia.Watchdoc.PDL;

namespace Renvolia.SpoolEditing.EditionCapabilities
{
	/// <summary>
	/// This class defines what the spool editor is able to change in the spool
	/// </summary>
	public class SpoolEditionCapabilities : IFinishingCapabilities
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SplEdit", "SpoolEditionCapabilities");
		/// <summary>
		/// Static initializers run in textual order, so this table is filled by constructing every
		/// brand subclass before s_default and s_lock exist; s_lock is only used inside methods,
		/// after the type is fully initialized.
		/// </summary>
		private static readonly Dictionary<string, SpoolEditionCapabilities> s_capabilities = GetDefaultCapabilities();
		/// <summary>
		/// Shared answer for any brand without a key, e.g. "xyz" lowercases to "xyz", is not found,
		/// and gets this base instance.
		/// </summary>
		private static readonly SpoolEditionCapabilities s_default = new SpoolEditionCapabilities();
		private static readonly object s_lock = new object();

		private static Dictionary<string, SpoolEditionCapabilities> GetDefaultCapabilities()
		{
			return new Dictionary<string, SpoolEditionCapabilities>
			{
				{ "sharp", new SharpSpoolEditionCapabilities() },
				{ "lexmark", new LexmarkSpoolEditionCapabilities() },
				{ "ricoh", new RicohSpoolEditionCapabilities() },
				{ "epson", new EpsonSpoolEditionCapabilities() },
				{ "km", new KMSpoolEditionCapabilities() },
				{ "xerox", new XeroxSpoolEditionCapabilities() },
				{ "toshiba", new ToshibaSpoolEditionCapabilities() },
				{ "hp", new HPSpoolEditionCapabilities() },
				{ "kyocera", new KyoceraSpoolEditionCapabilities() },
				{ "canon", new CanonSpoolEditionCapabilities() },
			};
		}

		/// <summary>
		/// Brand must be non-null and non-empty. Example: "KM" becomes "km" and returns the KM
		/// instance; the same object is returned on every call, so instances are shared by all
		/// callers.
		/// </summary>
		public static SpoolEditionCapabilities GetInstance(string brand)
		{
			Contract.NotNullOrEmpty(brand, nameof(brand));
			lock (s_lock)
			{
				return s_capabilities.TryGetValue(brand.ToLowerInvariant(), out var capa) ? capa : s_default;
			}
		}

		//for unit tests
		[System.Obsolete("only intended for unit tests, for production purpose add your specific instances to the m_capabilities dictionary in the static constructor")]
		public static void AddOrUpdateCapabilities(string brand, SpoolEditionCapabilities capa)
		{
			Contract.NotNullOrEmpty(brand, nameof(brand));
			Contract.NotNull(capa, nameof(capa));
			lock (s_lock)
			{
				// The key is stored exactly as passed, while GetInstance always lowercases before
				// looking up, so only a lowercase key here can ever be returned.
				s_capabilities[brand] = capa;
			}
		}

		/// <summary>
		/// A null job gives false with no log; any other job also gives false, with a profile-level
		/// trace naming the check.
		/// </summary>
		public virtual bool CanForceMono(JobDocument job, string spoolLanguage)
		{
			if (job == null)
			{
				return false;
			}
			if (Sioux.IsProfile) { Sioux.Profile($"Job[{job.SpoolId}] returning false to {nameof(CanForceMono)} because default {nameof(SpoolEditionCapabilities)} was used"); }
			return false;
		}

		public virtual bool CanForceColor(JobDocument job, string spoolLanguage)
		{
			if (job == null)
			{
				return false;
			}
			// The only base check that can return true: colour may be forced only when colour was
			// found in the job.
			return job.ColorFound;
		}
		public virtual bool CanChangeCopies(JobDocument job, string spoolLanguage, int? nbCopies)
		{
			if (job == null)
			{
				return false;
			}
			if (Sioux.IsProfile) { Sioux.Profile($"Job[{job.SpoolId}] returning false to {nameof(CanChangeCopies)} because default {nameof(SpoolEditionCapabilities)} was used"); }
			return false;
		}
		public virtual bool CanChangeDuplexMode(JobDocument job, string spoolLanguage, PlexingMode? mode)
		{
			if (job == null)
			{
				return false;
			}
			if (Sioux.IsProfile) { Sioux.Profile($"Job[{job.SpoolId}] returning false to {nameof(CanChangeDuplexMode)} because default {nameof(SpoolEditionCapabilities)} was used"); }
			return false;
		}
		public virtual bool CanChangeComputerName(JobDocument job, string spoolLanguage, string computerName)
		{
			if (job == null)
			{
				return false;
			}
			if (Sioux.IsProfile) { Sioux.Profile($"Job[{job.SpoolId}] returning false to {nameof(CanChangeComputerName)} because default {nameof(SpoolEditionCapabilities)} was used"); }
			return false;
		}
		public virtual bool CanChangeJobName(JobDocument job, string spoolLanguage, string jobName)
		{
			if (job == null)
			{
				return false;
			}
			if (Sioux.IsProfile) { Sioux.Profile($"Job[{job.SpoolId}] returning false to {nameof(CanChangeJobName)} because default {nameof(SpoolEditionCapabilities)} was used"); }
			return false;
		}
		public virtual bool CanChangeUserName(JobDocument job, string spoolLanguage, string userName)
		{
			if (job == null)
			{
				return false;
			}
			if (Sioux.IsProfile) { Sioux.Profile($"Job[{job.SpoolId}] returning false to {nameof(CanChangeUserName)} because default {nameof(SpoolEditionCapabilities)} was used"); }
			return false;
		}
		public virtual bool CanAddJobToken(JobDocument job, string spoolLanguage)
		{
			if (job == null)
			{
				return false;
			}
			if (Sioux.IsProfile) { Sioux.Profile($"Job[{job.SpoolId}] returning false to {nameof(CanAddJobToken)} because default {nameof(SpoolEditionCapabilities)} was used"); }
			return false;
		}

		public virtual bool CanChangeBillingCode(JobDocument job, string spoolLanguage, string billingCode)
		{
			if (job == null)
			{
				return false;
			}
			if (Sioux.IsProfile) { Sioux.Profile($"Job[{job.SpoolId}] returning false to CanAddChangeBillingCode because default {nameof(SpoolEditionCapabilities)} was used"); }
			return false;
		}

		public virtual bool CanDeletePages(JobDocument job, string spoolLanguage)
		{
			if (job == null)
			{
				return false;
			}
			if (Sioux.IsProfile) { Sioux.Profile($"Job[{job.SpoolId}] returning false to {nameof(CanDeletePages)} because default {nameof(SpoolEditionCapabilities)} was used"); }
			return false;
		}

		/// <summary>
		/// Returns false for every input, null job included, and writes no trace.
		/// </summary>
		public virtual bool CanChangeTray(JobDocument job, string spoolLanguage, string tray)
		{
			return false;
		}
	}
}
