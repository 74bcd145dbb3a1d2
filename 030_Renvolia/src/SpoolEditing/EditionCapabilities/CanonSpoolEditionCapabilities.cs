/*
 * Reports which spool edits are allowed for Canon jobs, judging from the spool language string and
 * the metadata facts recorded on the JobDocument. Each override returns false for a null job, then
 * tests the language with a case-insensitive substring search. A null language therefore also
 * yields false, and a value such as "PJL/PCL-XL" passes both the PJL and the PCL-XL tests.
 * Refusals are written to a static profiling sink.
 */
using System;

using Renvolia.Diagnostics;
using Renvolia.Watchdoc.PDL;
using Renvolia.FinishingEdition;


namespace Renvolia.SpoolEditing.EditionCapabilities
{

	public class CanonSpoolEditionCapabilities : SpoolEditionCapabilities
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SplEdit", "CanonSpoolEditionCapabilities");

		public override bool CanForceMono(JobDocument job, string spoolLanguage)
		{
			if (job == null)
			{
				return false;
			}

			if ((spoolLanguage?.IndexOf("pjl", StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
			{
				// Guarding on IsProfile means the message string is built only when profiling is
				// enabled.
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			return true;
		}

		public override bool CanChangeCopies(JobDocument job, string spoolLanguage, int? nbCopies)
		{
			if (job == null)
			{
				return false;
			}

			if ((spoolLanguage?.IndexOf("pjl", StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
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

			if ((spoolLanguage?.IndexOf("pcl-xl", StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode because spool format is not PCL-XL (" + spoolLanguage + ")");
				}

				return false;
			}

			// These three cases grant the request from job state alone. For example,
			// DuplexShortEdge on a duplex portrait job returns true. A null mode matches none of
			// them and falls through to the metadata check.
			if ((mode == PlexingMode.DuplexLongEdge) && job.Duplex && job.DefaultFormat.IsLandscape)
			{
				return true;
			}

			if ((mode == PlexingMode.DuplexShortEdge) && job.Duplex && !job.DefaultFormat.IsLandscape)
			{
				return true;
			}

			if ((mode == PlexingMode.Simplex) && !job.Duplex)
			{
				return true;
			}

			// Any other combination depends on the PCL-XL duplex fact having been recorded on the
			// job.
			bool canDo = job.MetaExists("fact.HasPCL-XLDuplexInfos");

			if (!canDo)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode, PCL-XL duplex infos are missing...");
				}
			}

			return canDo;
		}
	}
}
