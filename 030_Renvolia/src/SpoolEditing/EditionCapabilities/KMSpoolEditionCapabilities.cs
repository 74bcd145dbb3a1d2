namespace Renvolia.SpoolEditing.EditionCapabilities
{
	using System;
	using Renvolia.Diagnostics;
	using Renvolia.FinishingEdition;
	using Renvolia.Watchdoc.PDL;

	/// <summary>Support des capacités de fractionnement de spool KM</summary>
	public class KMSpoolEditionCapabilities : SpoolEditionCapabilities
	{
		/// <summary>
		/// Messages are built only when IsProfile is on, so refusals cost nothing otherwise.
		/// </summary>
		private static readonly SiouxSink Sioux = new("SplEdit", "KMSpoolEditionCapabilities");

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
			// Either fact.SETQTY or fact.SETCOPIES allows a new count. A count equal to the
			// current one has already returned true.
			if (!supportsChangeCopies && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies, SET QTY, COPIES headers are all missing...");
			return supportsChangeCopies;
		}
        
		/// <summary>Indiques si le document peut changer son mode de plexage</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <param name="mode">Noouveau mode souhaité (mettre null, pour tester si la modification d'un mode est possible et retourner true si le mode n'a pas d'importance dans ce cas)</param>
		/// <returns>true si le changement de mode est possible sinon false avec loggage des raisons</returns>
		public override bool CanChangeDuplexMode(JobDocument job, string spoolLanguage, PlexingMode? mode)
		{
			// Duplex needs the exact language PJL/PCL-XL, which is stricter than the pjl prefix
			// used for copies and colour.
			if (job == null) return false;

			// Les spool avec un language différent de pjl/pcl-xl ne supportent pas la duplexation
			if (!spoolLanguage.Equals("PJL/PCL-XL", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode because spool format is not PJL/PCL-XL (" + spoolLanguage + ")");
				return false;
			}

			// Si aucun mode de plexage n'est donné en parametre, il y aura changement
			if (mode == PlexingMode.DuplexLongEdge && job.Duplex && job.DefaultFormat.IsLandscape) return true;
			// A null mode matches none of these shortcuts and is decided by the keys below. A
			// duplex landscape job counts as already long-edge.
			if (mode == PlexingMode.DuplexShortEdge && job.Duplex && !job.DefaultFormat.IsLandscape) return true;
			// Turning a duplex job into simplex still needs the keys below.
			if (mode == PlexingMode.Simplex && !job.Duplex) return true;

			// Vérifier si le job comporte un SET DUPLEX. Celui-ci signifie que l'imprimante supporte la duplexation
			bool supportsChangeDuplexMode = job.MetaExists("fact.SETDUPLEX") && job.MetaExists("fact.HasPCL-XLDuplexInfos");
			// Both keys are required, and only their presence is tested.
			if (!supportsChangeDuplexMode && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode, SET DUPLEX and PCLXL Duplex infos are missing...");
			return supportsChangeDuplexMode;
		}
        
		/// <summary>Indique si le spool supporte le passage en noir est blanc</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <returns>true si le job supporte le passage en noir et blanc, sinon false</returns>
		public override bool CanForceMono(JobDocument job, string spoolLanguage)
		{
			if (job == null) return false;

			// Les spool avec un language différent de pjl ne supportent pas le changement de mode noir et blanc (paramétrage pcl xl de SET COLOR SPACE/SET DRIVER COLOR SELECT)
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}

			// Si le spool n'est pas en couleur, on n'a même pas a regarder les infos de pjl pour le changement de mode de couleur
			if (!job.ColorFound) return true;

			// Reached only for a colour spool. Either key alone is enough to allow mono.
			bool supportsForceMono = job.MetaExists("fact.SETDRIVERCOLORSELECT") || job.MetaExists("fact.SETPLANESINUSE"); // Infos en pcl-xl encodé dans le pjl
			if (!supportsForceMono && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono, SET DRIVER COLOR SELECT and PLANESINUSE headers are missing...");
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

			// Les spool avec un language différent de pjl ne supportent pas le changement de mode de couleur
			// => En effet, dans le pjl en pcl-xl embarqué on ne trouve pas d'infos paramétrage en coleurs
			// 
			// ex extrait d'un header fact en couleurs : <REMOVED> <- elles sont bien embarquées dans le pjl encodé en pcl-xl (@PJL COMMENT PCLXLEMBEDDED)
			//		<<binary data in pcl-xl format, length=256, sampling_scale=2>>
			//		18-May-2013 11:46:08 SET RESOLUTION=600 SET ORIENTATION=PORTRAIT SETCOLMAP30BITS 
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
			// A null language gives -1 through ?? and is refused rather than throwing. PJL/PCL-XL
			// matches at index 4.
			if ((spoolLanguage?.IndexOf("pcl-xl", StringComparison.InvariantCultureIgnoreCase) ?? -1) < 0)
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanDeletePages because spool format is not PCL-XL (" + spoolLanguage + ")");
				return false;
			}
			return true;
		}
	}
}
