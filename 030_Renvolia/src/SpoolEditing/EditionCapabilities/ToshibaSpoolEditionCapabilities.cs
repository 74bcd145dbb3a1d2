/*
 * Decides which spool edits are allowed for Toshiba jobs. Each check refuses a null job, then
 * requires a language starting with "pjl", except page deletion, which looks for "pcl-xl" anywhere
 * and tolerates a null language. A requested value that already agrees with the job's state is
 * granted outright. Otherwise, permission depends on header facts recorded in the job metadata.
 */
using System;

using Renvolia.Diagnostics;
using Renvolia.Watchdoc.PDL;
using Renvolia.FinishingEdition;


namespace Renvolia.SpoolEditing.EditionCapabilities
{

	public class ToshibaSpoolEditionCapabilities : SpoolEditionCapabilities
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SplEdit", "ToshibaSpoolEditionCapabilities");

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

			// Equal counts need no header, while a different count needs the SETCOPIES fact.
			if (job.NbCopies == nbCopies)
			{
				return true;
			}

			bool canDo = job.MetaExists("fact.SETCOPIES");

			if (!canDo)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies, SET COPIES header missing...");
				}
			}

			return canDo;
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
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			// A null mode matches none of these cases and goes on to the metadata check.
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

			// Outside the three states above, both the DSSC duplex comment fact and the PCL-XL
			// duplex fact must be present; either one alone gives false.
			bool canDo = job.MetaExists("fact.COMMENTDSSCDUPLEX") && job.MetaExists("fact.HasPCL-XLDuplexInfos");

			if (!canDo)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode, COMMENT DSSC DUPLEX header and PCL-XL duplex infos are missing...");
				}
			}

			return canDo;
		}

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
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			// A job in which no colour was found can be made mono without any header, while a
			// colour job needs the render-mode comment fact.
			if (job.ColorFound == false)
			{
				return true;
			}

			bool canDo = job.MetaExists("fact.COMMENTRENDERMODE");

			if (!canDo)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode, COMMENT RENDER MODE header is missing...");
				}
			}

			return canDo;
		}

		public override bool CanForceColor(JobDocument job, string spoolLanguage)
		{
			if (job == null)
			{
				return false;
			}

			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			// Forcing colour is allowed only when colour was found, so a PJL job with ColorFound
			// false gets false.
			return job.ColorFound;
		}

		public override bool CanDeletePages(JobDocument job, string spoolLanguage)
		{
			bool canDo = false;

			if (job == null)
			{
				return false;
			}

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
}
