namespace Renvolia.SpoolEditing.EditionCapabilities
{
	using System;
	using Renvolia.Diagnostics;
	using Renvolia.FinishingEdition;
	using Renvolia.Watchdoc.PDL;

	/// <summary>Support des capacités de fractionnement de spool Ricoh</summary>
	public class RicohSpoolEditionCapabilities : SpoolEditionCapabilities
	{
		private static readonly SiouxSink Sioux = new("SplEdit", "EpsonSpoolEditionCapabilities");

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
			bool supportsChangeCopies = job.MetaExists("fact.SETQTY");
			// Only fact.SETQTY allows a new count here. Without it, any count other than the
			// current one is refused.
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
			if (job == null) return false;

			// Les spool avec un language différent de pjl ne supportent pas la duplexation
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				// Duplex accepts any language with the pjl prefix, where Lexmark, Sharp and KM
				// require the exact PJL/PCL-XL.
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}

			// Si aucun mode de plexage n'est donné en parametre, il y aura changement
			if (mode == PlexingMode.DuplexLongEdge && job.Duplex && job.DefaultFormat.IsLandscape) return true;
			// A null mode skips these shortcuts and is decided by the header. A duplex landscape
			// job counts as already long-edge, and a duplex portrait job counts as already
			// short-edge.
			if (mode == PlexingMode.DuplexShortEdge && job.Duplex && !job.DefaultFormat.IsLandscape) return true;
			// Turning a duplex job into simplex is not a no-op and still needs the header below.
			if (mode == PlexingMode.Simplex && !job.Duplex) return true;

			// Vérifier si le job comporte un SET DUPLEX. Celui-ci signifie que l'imprimante supporte la duplexation
			bool supportsChangeDuplexMode = job.MetaExists("fact.SETDUPLEX");
			// fact.SETDUPLEX alone is enough for this brand; no PCL-XL duplex info is required.
			if (!supportsChangeDuplexMode && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies, SET DUPLEX header is missing from spool");
			return supportsChangeDuplexMode;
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

			// Si le spool n'est pas en couleur, on n'a même pas a regarder les infos de pjl pour le changement de mode de couleur
			if (!job.ColorFound) return true;

			// Only fact.SETRENDERMODE is needed, and only for a colour spool, since a spool
			// without colour returned true above.
			bool supportsForceMono = job.MetaExists("fact.SETRENDERMODE");
			if (!supportsForceMono && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono, SET RENDERMODE header is missing from spool");
			return supportsForceMono;
		}
        
		/// <summary>Indique si le spool supporte le passage en noir est blanc</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <returns>true si le job supporte le passage en couleurs, sinon false</returns>
		public override bool CanForceColor(JobDocument job, string spoolLanguage)
		{
			// Colour is allowed only when colour was already found in the spool.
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
			// A null language gives -1 through ?? and is refused rather than throwing.
			if ((spoolLanguage?.IndexOf("pcl-xl", StringComparison.InvariantCultureIgnoreCase) ?? -1) < 0)
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanDeletePages because spool format is not PCL-XL (" + spoolLanguage + ")");
				return false;
			}
			return true;
		}
	}
}
