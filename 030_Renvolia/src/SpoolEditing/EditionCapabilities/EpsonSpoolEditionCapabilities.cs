namespace Renvolia.SpoolEditing.EditionCapabilities
{
	using System;
	using Renvolia.Diagnostics;
	using Renvolia.FinishingEdition;
	using Renvolia.Watchdoc.PDL;

	/// <summary>Support des capacités de fractionnement de spool Epson</summary>
	public class EpsonSpoolEditionCapabilities : SpoolEditionCapabilities
	{
		private static readonly SiouxSink Sioux = new("SplEdit", "EpsonSpoolEditionCapabilities");

		/// <summary>Indiques si le spool supporte le changement de nombre de copies</summary>
		/// <param name="job">Job à copier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <param name="nbCopies">Nombre de copies souhaitées (null = ne veut que savoir si le nombre de copie peut être changé en général)</param>
		/// <returns>Retourne true si le spool peut supporter un fractionnement.</returns>
		public override bool CanChangeCopies(JobDocument job, string spoolLanguage, int? nbCopies)
		{
			// Once job is non-null, spoolLanguage must not be null, because StartsWith throws on a
			// null string.
			if (job == null) return false;

			// Les spool avec un language différent de pjl ne supportent pas les copies
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}

			// Déja bon
			if (nbCopies == job.NbCopies) return true;

			// Vérifier si le job comporte un SET QTY. Celui-ci signifie que l'imprimante supporte le changement de nombre de copies
			bool supportsChangeCopies = job.MetaExists("fact.SETQTY");
			// Only fact.SETQTY counts for this brand; fact.SETCOPIES is not looked at. A count
			// equal to the current one has already returned true above.
			if (!supportsChangeCopies && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies, SET QTY header is missing from spool");
			return supportsChangeCopies;
		}
        
		/// <summary>Indiques si le document peut changer son mode de plexage</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <param name="mode">Noouveau mode souhaité (mettre null, pour tester si la modification d'un mode est possible et retourner true si le mode n'a pas d'importance dans ce cas)</param>
		/// <returns>true si le changement de mode est possible sinon false avec loggage des raisons</returns>
		public override bool CanChangeDuplexMode(JobDocument job, string spoolLanguage, PlexingMode? mode)
		{
			// The no-op shortcuts below run before the language check. A request that matches the
			// current layout therefore succeeds whatever the spool language, and even with a null
			// spoolLanguage.
			if (job == null) return false;

			// Si aucun mode de plexage n'est donné en parametre, il y aura changement
			if (mode == PlexingMode.DuplexLongEdge && job.Duplex && job.DefaultFormat.IsLandscape) return true;
			if (mode == PlexingMode.DuplexShortEdge && job.Duplex && !job.DefaultFormat.IsLandscape) return true;
			// A null mode matches no shortcut and goes on to the language check. Simplex is a
			// no-op only for a job that is not already duplex.
			if (mode == PlexingMode.Simplex && !job.Duplex) return true;

			// Les spool avec un language différent de pjl/pcl-xl ne supportent pas la duplexation
			if (!spoolLanguage.Equals("PJL/PCL-XL", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode because spool format is not PJL/PCL-XL (" + spoolLanguage + ")");
				return false;
			}

			// Past the exact PJL/PCL-XL check every mode is accepted, with no duplex header
			// required.
			return true;
		}
        
		/// <summary>Indique si le spool supporte le passage en noir est blanc</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <returns>true si le job supporte le passage en noir et blanc, sinon false</returns>
		public override bool CanForceMono(JobDocument job, string spoolLanguage)
		{
			if (job == null) return false;

			// Les spool avec un language différent de pjl ne supportent pas le changement de mode de couleur (mode couleur)
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}

			// Mono is allowed on every PJL-prefixed spool, colour or not, with no header test.
			return true; // Pas besoin de header particulier pour forcer le mode mono avec EPSON!!! (en tous les cas pas avec le drivers 7 (non certifié WSD))
		}
        
		/// <summary>Indique si le spool supporte le passage en noir est blanc</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <returns>true si le job supporte le passage en couleurs, sinon false</returns>
		public override bool CanForceColor(JobDocument job, string spoolLanguage)
		{
			// Colour is allowed only when the spool already contains colour.
			if (job == null) return false;

			// Les spool avec un language différent de pjl ne supportent pas le changement de mode de couleur (mode couleur)
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}
            
			// Si le spool n'est pas en couleur, on ne peut pas le passer en couleur...
			return job.ColorFound;
		}

		/// <summary>Indique si le spool peut supporter le retrait des pages</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <returns>Retourne true si le job supporte les suppression de pages...</returns>
		public override bool CanDeletePages(JobDocument job, string spoolLanguage)
		{
			if (job == null) return false;
			// A null language yields -1 through ?? and is refused. The pcl-xl text may appear
			// anywhere in the name, so PJL/PCL-XL passes.
			if ((spoolLanguage?.IndexOf("pcl-xl", StringComparison.InvariantCultureIgnoreCase) ?? -1) < 0)
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanDeletePages because spool format is not PCL-XL (" + spoolLanguage + ")");
				return false;
			}
			return true;
		}
	}
}
