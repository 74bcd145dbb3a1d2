/*
 * Two capability classes decide which spool edits are allowed for HP and Kyocera jobs. Both refuse
 * a null job first, then test the spool language. Most checks need the language to start with
 * "pjl", ignoring case, while the HP page-deletion check looks for "pcl-xl" anywhere in it. When a
 * requested value differs from the job's current one, HP falls back to recorded metadata facts;
 * Kyocera grants every request once the PJL test passes. Each class reports refusals through its
 * own static profiling sink.
 */
using System;

using Renvolia.Diagnostics;
using Renvolia.Watchdoc.PDL;
using Renvolia.FinishingEdition;


namespace Renvolia.SpoolEditing.EditionCapabilities
{

	public class HPSpoolEditionCapabilities : SpoolEditionCapabilities
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SplEdit", "HPSpoolEditionCapabilities");

		public override bool CanForceMono(JobDocument job, string spoolLanguage)
		{
			if (job == null)
			{
				return false;
			}

			// Only a prefix counts here: "PJL/PCL-XL" passes, but "PCL-XL/PJL" does not.
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			return true;
		}

		public override bool CanChangeDuplexMode(JobDocument job, string spoolLanguage, PlexingMode? mode)
		{
			bool canDo = false;

			if (job == null)
			{
				return false;
			}

			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			// Requests that agree with these job states are granted without metadata. For example,
			// DuplexLongEdge on a duplex landscape job returns true. A null mode matches none of
			// the three cases.
			if ((mode == PlexingMode.DuplexLongEdge) && job.Duplex == true && job.DefaultFormat.IsLandscape)
			{
				return true;
			}

			if ((mode == PlexingMode.DuplexShortEdge) && job.Duplex == true && !job.DefaultFormat.IsLandscape)
			{
				return true;
			}

			if ((mode == PlexingMode.Simplex) && job.Duplex == false)
			{
				return true;
			}

			// Every other request needs the PCL-XL duplex fact, even though the language test
			// above only required a PJL prefix.
			canDo = job.MetaExists("fact.HasPCL-XLDuplexInfos");

			if (!canDo)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode, spool does not have PCLXL duplex infos...");
				}
			}

			return canDo;
		}

		public override bool CanChangeCopies(JobDocument job, string spoolLanguage, int? nbCopies)
		{
			if (job == null)
			{
				return false;
			}

			bool canDo = false;

			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			// A requested count equal to job.NbCopies is granted directly; 3 requested on a 3-copy
			// job returns true whatever the metadata holds.
			if (nbCopies == job.NbCopies)
			{
				return true;
			}

			// Otherwise the spool needs either the SETQTY fact or its "HP" metadata flag set, and
			// MetaGetBool is given false as the fallback for a missing flag.
			canDo = job.MetaExists("fact.SETQTY") || job.MetaGetBool("HP", false);

			if (!canDo)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies, SET QTY header missing or spool not identified as potentialy an HP spool...");
				}
			}

			return canDo;
		}

		public override bool CanDeletePages(JobDocument job, string spoolLanguage)
		{
			bool canDo = false;

			if (job == null)
			{
				return false;
			}

			// Unlike the other HP checks, this one tolerates a null language and accepts "pcl-xl"
			// anywhere in it, so "PJL/PCL-XL" qualifies. No metadata is consulted.
			if ((spoolLanguage?.IndexOf("pcl-xl", StringComparison.InvariantCultureIgnoreCase) ?? -1) < 0)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanDeletePages because spool format is not PCL-XL (" + spoolLanguage + ")");
				}

				return false;
			}

			canDo = true;

			return canDo;
		}
	}

	/// <summary>
	/// Applies the same PJL-prefix test as HP but consults no metadata: every override that passes
	/// the null-job and language checks returns true.
	/// </summary>
	public class KyoceraSpoolEditionCapabilities : SpoolEditionCapabilities
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SplEdit", "HPSpoolEditionCapabilities");

		public override bool CanForceMono(JobDocument job, string spoolLanguage)
		{
			if (job == null)
			{
				return false;
			}

			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			return true;
		}

		public override bool CanChangeDuplexMode(JobDocument job, string spoolLanguage, PlexingMode? mode)
		{
			if (job == null)
			{
				return false;
			}

			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			if ((mode == PlexingMode.DuplexLongEdge) && job.Duplex == true && job.DefaultFormat.IsLandscape)
			{
				return true;
			}

			if ((mode == PlexingMode.DuplexShortEdge) && job.Duplex == true && !job.DefaultFormat.IsLandscape)
			{
				return true;
			}

			if ((mode == PlexingMode.Simplex) && job.Duplex == false)
			{
				return true;
			}

			// Reached when none of the cases above hold, so with a PJL language every mode, null
			// included, is granted.
			return true;
		}

		public override bool CanChangeCopies(JobDocument job, string spoolLanguage, int? nbCopies)
		{
			if (job == null)
			{
				return false;
			}

			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			if (job.NbCopies == nbCopies)
			{
				return true;
			}

			// A differing copy count is granted too, so the equality test above does not change
			// the result.
			return true;
		}

		public override bool CanDeletePages(JobDocument job, string spoolLanguage)
		{
			bool canDo = false;

			if (job == null)
			{
				return false;
			}

			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			// Page deletion here needs only the PJL prefix, not "pcl-xl" as in the HP class.
			canDo = true;

			return canDo;
		}
	}
}
