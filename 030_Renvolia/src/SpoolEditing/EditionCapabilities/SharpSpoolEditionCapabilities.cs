namespace Renvolia.SpoolEditing.EditionCapabilities
{
	using System;
	using Renvolia.Diagnostics;
	using Renvolia.FinishingEdition;
	using Renvolia.Watchdoc.PDL;

	/// <summary>Support des capacités de fractionnement de spool sharp</summary>
	public class SharpSpoolEditionCapabilities : SpoolEditionCapabilities
	{
		/// <summary>
		/// Each refusal builds its message only when profiling is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new("SplEdit", "SharpSpoolEditionCapabilities");

		/// <summary>Indiques si le spool supporte le changement de nombre de copies</summary>
		/// <param name="job">Job à copier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <param name="nbCopies">Nombre de copies souhaitées (null = ne veut que savoir si le nombre de copie peut être changé en général)</param>
		/// <returns>Retourne true si le spool peut supporter un fractionnement.</returns>
		public override bool CanChangeCopies(JobDocument job, string spoolLanguage, int? nbCopies)
		{
			// spoolLanguage must not be null past this point, because StartsWith throws on a null
			// string.
			if (job == null) return false;

			// Les spool avec un language différent de pjl ne supportent pas les copies
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}

			// Déja bon
			if (job.NbCopies == nbCopies) return true;

			// Vérifier si le job comporte un SET QTY. Celui-ci signifie que l'imprimante supporte le changement de nombre de copies
			bool supportsChangeCopies = job.MetaExists("fact.SETQTY") || job.MetaExists("fact.SETCOPIES");
			// Either fact.SETQTY or fact.SETCOPIES is enough, and the new count is refused only
			// when both are missing.
			if (!supportsChangeCopies && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies, SET QTY and SET COPIES headers are both missing from spool");
			return supportsChangeCopies;
		}
        
		/// <summary>Indiques si le document peut changer son mode de plexage</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <param name="mode">Noouveau mode souhaité (mettre null, pour tester si la modification d'un mode est possible et retourner true si le mode n'a pas d'importance dans ce cas)</param>
		/// <returns>true si le changement de mode est possible sinon false avec loggage des raisons</returns>
		public override bool CanChangeDuplexMode(JobDocument job, string spoolLanguage, PlexingMode? mode)
		{
			// Duplex needs the exact language PJL/PCL-XL, so a plain PJL spool accepted by the
			// copy and colour checks is refused here.
			if (job == null) return false;

			// Les spool avec un language différent de pjl/pcl-xl ne supportent pas la duplexation
			if (!spoolLanguage.Equals("PJL/PCL-XL", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode because spool format is not PJL/PCL-XL (" + spoolLanguage + ")");
				return false;
			}

			// Si aucun mode de plexage n'est donné en parametre, il y aura changement
			if (mode == PlexingMode.DuplexLongEdge && job.Duplex && job.DefaultFormat.IsLandscape) return true;
			// A null mode skips every shortcut and goes to the header test. A duplex portrait job
			// counts as already short-edge.
			if (mode == PlexingMode.DuplexShortEdge && job.Duplex && !job.DefaultFormat.IsLandscape) return true;
			// Simplex is already satisfied only for a job that is not duplex.
			if (mode == PlexingMode.Simplex && !job.Duplex) return true;

			// Vérifier si le job comporte un SET DUPLEX. Celui-ci signifie que l'imprimante supporte la duplexation
			bool supportsChangeDuplexMode = job.MetaExists("fact.SETDUPLEX") && job.MetaExists("fact.HasPCL-XLDuplexInfos");
			// Both keys must exist, and either one alone refuses the change. Only the presence of
			// fact.HasPCL-XLDuplexInfos is tested, not its value.
			if (!supportsChangeDuplexMode && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode, SET DUPLEX header is missing or spool does not have PCL duplex infos");
			return supportsChangeDuplexMode;
		}
        
		/// <summary>Indique si le spool supporte le passage en noir est blanc</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <returns>true si le job supporte le passage en noir et blanc, sinon false</returns>
		public override bool CanForceMono(JobDocument job, string spoolLanguage)
		{
			// The colour test runs before the language test. A spool without colour therefore
			// returns true whatever its language, even with a null spoolLanguage.
			if (job == null) return false;

			// Si le spool n'est pas en couleur, on n'a même pas a regarder les infos de pjl pour forcer le mode de couleur
			if (!job.ColorFound) return true;

			// Les spool avec un language différent de pjl ne supportent pas le changement de mode noir et blanc (paramétrage pjl)
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}

			// Si le spool n'est pas en couleur, on n'a même pas a regarder les infos de pjl pour le changement de mode de couleur
			if (!job.ColorFound) return true;

			// Any one of these seven keys allows mono. The change is refused only when all of them
			// are missing.
			bool supportsForceMono = job.MetaExists("fact.SETCOLORMODE") || job.MetaExists("fact.SETPUREBLACK") || job.MetaExists("fact.SETRENDERMODEL") ||
									 job.MetaExists("fact.SETSRCCOLORCONV") || job.MetaExists("fact.SETPLANESINUSE") || job.MetaExists("fact.SETSOURCEPROFILE") ||
									 job.MetaExists("fact.SETOUTPUPPROFILE");
			if (!supportsForceMono && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono, SET COLOR MODE, RENDER MODEL, PLANESINUSE, PUREBLACK, COLOR CONV, SOURCE PROFILE, OUTPUT PROFILE headers are all missing...");
			return supportsForceMono;
		}
        
		/// <summary>Indique si le spool supporte le passage en noir est blanc</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <returns>true si le job supporte le passage en couleurs, sinon false</returns>
		public override bool CanForceColor(JobDocument job, string spoolLanguage)
		{
			if (job == null) return false;

			// Si le spool n'est pas en couleur, on n'a même pas a regarder les infos de pjl pour forcer le mode de couleur
			if (!job.ColorFound) return false;

			// Les spool avec un language différent de pjl ne supportent pas le changement de mode de couleur (mode couleur)
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}
            
			// Si le spool n'est pas en couleur, on ne peut pas le passer en couleur...
			return job.ColorFound;
		}

		/// <summary>Further checks if changing the computer name is possible</summary>
		/// <param name="job">Document to check</param>
		/// <param name="spoolLanguage">Spool language</param>
		/// <param name="computerName">Desired value</param>
		/// <returns>True if changing the computer name is possible, false otherwise</returns>
		public override bool CanChangeComputerName(JobDocument job, string spoolLanguage, string computerName)
		{
			if (job == null) return false;
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeComputerName because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}
			// string == is ordinal and case-sensitive, so PC1 and pc1 count as a change and go to
			// the header test. Two null names compare equal and return true.
			if (job.Station == computerName) return true;

			// Either the plain key or the W-suffixed key is enough.
			bool supportsInterface = job.MetaExists("fact.SETPCNAME") || job.MetaExists("fact.SETPCNAMEW");
			if (!supportsInterface && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono, SET PC NAME and PCNAMEW headers are all missing...");
			return supportsInterface;
		}
    
		/// <summary>Further checks if changing the job name is possible</summary>
		/// <param name="job">Document to check</param>
		/// <param name="spoolLanguage">Spool language</param>
		/// <param name="jobName">Desired value</param>
		/// <returns>True if changing the job name is possible, false otherwise</returns>
		public override bool CanChangeJobName(JobDocument job, string spoolLanguage, string jobName)
		{
			if (job == null) return false;

			// Les spool avec un language différent de pjl ne supportent pas le changement de nom de job
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeJobName because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}

			// This comparison is case-sensitive: Report and report count as different names and
			// need a header.
			if (job.Title == jobName) return true;

			// Either fact.SETJOBNAME or fact.SETJOBNAMEW allows the rename.
			bool supportsInterface = job.MetaExists("fact.SETJOBNAME") || job.MetaExists("fact.SETJOBNAMEW");
			if (!supportsInterface && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeJobName, SET JOBNAME and JOBNAMEW headers are all missing...");
			return supportsInterface;
		}
    
		/// <summary>Further checks if changing the user name is possible</summary>
		/// <param name="job">Document to check</param>
		/// <param name="spoolLanguage">Spool language</param>
		/// <param name="userName">Desired value</param>
		/// <returns>True if changing the user name is possible, false otherwise</returns>
		public override bool CanChangeUserName(JobDocument job, string spoolLanguage, string userName)
		{
			if (job == null) return false;

			// Les spool avec un language différent de pjl ne supportent pas le changement de nom d'utilisateur
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeUserName because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}

			// Same ordinal, case-sensitive comparison as for the job name, and two nulls match.
			if (job.UserName == userName) return true;

			// Any one of four keys is enough: the user name pair or the PC login ID pair.
			bool supportsInterface = job.MetaExists("fact.SETUSERNAME") || job.MetaExists("fact.SETUSERNAMEW") || job.MetaExists("fact.SETPCLOGINID") || job.MetaExists("fact.SETPCLOGINIDW");
			if (!supportsInterface && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeUserName, SET USERNAME, USERNAMEW, PCLOGINID and PCLOGINIDW headers are all missing...");
			return supportsInterface;
		}

		/// <summary>Further checks if adding a job token is possible</summary>
		/// <param name="job">Document to check</param>
		/// <param name="spoolLanguage">Spool language</param>
		/// <returns>True if adding a job token is possible, false otherwise</returns>
		public override bool CanAddJobToken(JobDocument job, string spoolLanguage)
		{
			if (job == null) return false;
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanAddJobToken because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}
			// A token relies on the same PC name keys as CanChangeComputerName, so a spool that
			// allows one allows the other. There is no already-equal shortcut here, because no
			// value is passed in to compare.
			bool supportsInterface = job.MetaExists("fact.SETPCNAME") || job.MetaExists("fact.SETPCNAMEW");
			if (!supportsInterface && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanAddJobToken, SET PCNAME, PCNAMEW headers are all missing...");
			return supportsInterface;
		}

		/// <summary>Indique si le spool peut supporter le retrait des pages</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <returns>Retourne true si le job supporte les suppression de pages...</returns>
		public override bool CanDeletePages(JobDocument job, string spoolLanguage)
		{
			if (job == null) return false;
			// A null language gives -1 through ?? and is refused. pcl-xl may appear anywhere in
			// the name.
			if ((spoolLanguage?.IndexOf("pcl-xl", StringComparison.InvariantCultureIgnoreCase) ?? -1) < 0)
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanDeletePages because spool format is not PCL-XL (" + spoolLanguage + ")");
				return false;
			}
			return true;
		}
	}
}
