/*
 * Decides which spool edits are allowed for Xerox jobs, mostly by checking that the spool language
 * starts with "pjl" and that the header facts the edit needs were recorded in the job metadata.
 * The "CANON GENERIC" metadata flag switches the copy, duplex and mono checks from Xcpt header
 * facts to SET header facts. The user-name, billing-code and job-token checks share private
 * helpers that each read job facts. A value can be changed when its header exists, or added when
 * it is absent but a save-disposition start or template-attributes end marker is present. The
 * helpers ignore the language argument and return false for a null job.
 */
using System;

using Renvolia.Diagnostics;
using Renvolia.Watchdoc.PDL;
using Renvolia.FinishingEdition;


namespace Renvolia.SpoolEditing.EditionCapabilities
{
	public class XeroxSpoolEditionCapabilities : SpoolEditionCapabilities
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SplEdit", "XeroxSpoolEditionCapabilities");

		public override bool CanChangeUserName(JobDocument job, string spoolLanguage, string userName)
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
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeUserName because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			// A user name equal to the job's current one is granted with no header check.
			if (job.UserName == userName)
			{
				return true;
			}

			// Any one helper suffices, and they are tried in this order with short-circuiting. For
			// example, with no accounting-user-id fact but a template-attributes end fact,
			// CanAddJobAccountingUserId is true, so the result is true.
			canDo = CanChangeJobAccountingUserId(job, spoolLanguage)
				||
				CanAddJobAccountingUserId(job, spoolLanguage)
				||
				CanChangeJobOriginatingUserName(job, spoolLanguage)
				||
				CanChangeRequestingUserName(job, spoolLanguage);

			if (!canDo)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeUserName, XcptJobAccountingUserId, "
						+ "XcptJobSaveDispositionStart, XcptJobOriginatingUserName, XcptRequestingUserName and "
						+ "XcptJobTemplateAttributesEnd headers are missing...");
				}
			}

			return canDo;
		}

		public override bool CanChangeBillingCode(JobDocument job, string spoolLanguage, string code)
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
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeBillingCode because spool format is not PJL (" + spoolLanguage + ")");
				}

				return false;
			}

			// An unchanged code is granted. Otherwise, the account id header must either exist so
			// it can be changed, or be absent with one of the two markers present so it can be
			// added.
			if (job.Code == code)
			{
				return true;
			}

			canDo = 
				CanChangeJobAccountId(job, spoolLanguage)
				|| CanAddJobAccountId(job, spoolLanguage);

			if (!canDo)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeBillingCode, XcptJobAccountId, "
						+ "XcptJobSaveDispositionStart, XcptJobTemplateAttributesEnd headers are missing...");
				}
			}

			return canDo;
		}

		public override bool CanChangeCopies(JobDocument job, string spoolLanguage, int? nbCopies)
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

			if (nbCopies == job.NbCopies)
			{
				return true;
			}

			// With the flag set, either SETQTY or SETCOPIES suffices; without it, only the
			// XcptCopies fact counts. A missing flag reads as false.
			if (job.MetaGetBool("CANON GENERIC", false))
			{
				canDo = job.MetaExists("fact.SETQTY") || job.MetaExists("fact.SETCOPIES");
				if (!canDo)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies, SET QTY and SET COPIES headers are missing...");
					}
				}
			}
			else
			{
				canDo = job.MetaExists("fact.XCPTCOPIES");

				if (!canDo)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies, XcptCopies header is missing...");
					}
				}
			}

			return canDo;
		}

		public override bool CanChangeDuplexMode(JobDocument job, string spoolLanguage, PlexingMode? mode)
		{
			bool canDo = false;

			if (job == null)
			{
				return false;
			}

			// The whole language must equal "PJL/PCL-XL", ignoring case. "PJL" alone or a longer
			// value beginning with it fails here, while the other checks in this class accept any
			// PJL prefix.
			if (spoolLanguage.Equals("PJL/PCL-XL", System.StringComparison.OrdinalIgnoreCase) == false)
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode because spool format is not PJL/PCL-XL (" + spoolLanguage + ")");
				}

				return false;
			}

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

			// The flag selects the SETDUPLEX fact; without it the XcptSides fact is required.
			if (job.MetaGetBool("CANON GENERIC", false))
			{
				canDo = job.MetaExists("fact.SETDUPLEX");

				if (!canDo)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode, SET DUPLEX header is missing...");
					}
				}
			}
			else
			{
				canDo = job.MetaExists("fact.XCPTSIDES");

				if (!canDo)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode, XcptSides header is missing...");
					}
				}
			}

			return canDo;
		}

		public override bool CanForceMono(JobDocument job, string spoolLanguage)
		{
			bool canDo = false;

			if (job == null)
			{
				return false;
			}

			// This runs before the language test, so a job with no colour found is granted mono
			// even when its language is not PJL.
			if (job.ColorFound == false)
			{
				return true;
			}

			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono because spool format is not PJL/PCL-XL (" + spoolLanguage + ")");
				}

				return false;
			}

			if (job.ColorFound == false)
			{
				return true;
			}

			// A colour job needs SETRENDERMODE under the flag, or the XcptColorEffects fact
			// otherwise.
			if (job.MetaGetBool("CANON GENERIC", false))
			{
				canDo = job.MetaExists("fact.SETRENDERMODE");

				if (!canDo)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono, SET RENDER MODE header is missing...");
					}
				}
			}
			else
			{
				canDo = job.MetaExists("fact.XCPTCOLOR-EFFECTS");

				if (!canDo)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono, XcptColorEffects header is missing...");
					}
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

			// Page deletion needs only "pcl-xl" somewhere in the language. A null language yields
			// -1 through the fallback and is refused.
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

		/// <summary>
		/// Grants a job token when an accounting user id can be changed or added. No language test
		/// is made, and a null job gives false through the helpers.
		/// </summary>
		public override bool CanAddJobToken(JobDocument job, string spoolLanguage)
		{
			return
				CanChangeJobAccountingUserId(job, spoolLanguage)
				||
				CanAddJobAccountingUserId(job, spoolLanguage);
		}

		private bool CanChangeJobAccountingUserId(JobDocument job, string spoolLanguage)
		{
			return job?.MetaExists("fact.XCPTJOB-ACCOUNTING-USER-ID") ?? false;
		}

		/// <summary>
		/// This is exclusive with CanChangeJobAccountingUserId because it requires the
		/// accounting-user-id fact to be absent, so at most one of the two is true.
		/// </summary>
		private bool CanAddJobAccountingUserId(JobDocument job, string spoolLanguage)
		{
			return job != null
				&& !job.MetaExists("fact.XCPTJOB-ACCOUNTING-USER-ID")
				&& (job.MetaExists("fact.XCPTJOB-SAVE-DISPOSITIONSTART")
					||
					job.MetaExists("fact.XCPTJOB-TEMPLATE-ATTRIBUTESEND"));
		}

		private bool CanChangeJobAccountId(JobDocument job, string spoolLanguage)
		{
			return job?.MetaExists("fact.XCPTJOBACCOUNTID") ?? false;
		}

		private bool CanAddJobAccountId(JobDocument job, string spoolLanguage)
		{
			return job != null
				&& !job.MetaExists("fact.XCPTJOBACCOUNTID")
				&& (job.MetaExists("fact.XCPTJOB-SAVE-DISPOSITIONSTART")
					||
					job.MetaExists("fact.XCPTJOB-TEMPLATE-ATTRIBUTESEND"));
		}

		private bool CanChangeJobOriginatingUserName(JobDocument job, string spoolLanguage)
		{
			return job?.MetaExists("fact.XCPTJOB-ORIGINATING-USER-NAME") ?? false;
		}

		private bool CanChangeRequestingUserName(JobDocument job, string spoolLanguage)
		{
			return job?.MetaExists("fact.XCPTREQUESTING-USER-NAME") ?? false;
		}
	}
}
