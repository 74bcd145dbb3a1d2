namespace Renvolia.SpoolEditing.EditionCapabilities
{
	using System;
	using Renvolia.Diagnostics;
	using Renvolia.FinishingEdition;
	using Renvolia.Watchdoc.PDL;

	/// <summary>Support des capacités de fractionnement de spool Lexmark</summary>
	public class LexmarkSpoolEditionCapabilities : SpoolEditionCapabilities
	{
		/// <summary>
		/// Static, so every instance shares one sink. Each refusal below builds and logs its
		/// message only when IsProfile is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new("SplEdit", "LexmarkSpoolEditionCapabilities");

		/// <summary>Indiques si le spool supporte le changement de nombre de copies</summary>
		/// <param name="job">Job à copier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <param name="nbCopies">Nombre de copies souhaitées (null = ne veut que savoir si le nombre de copie peut être changé en général)</param>
		/// <returns>Retourne true si le spool peut supporter un fractionnement.</returns>
		public override bool CanChangeCopies(JobDocument job, string spoolLanguage, int? nbCopies)
		{
			// spoolLanguage must not be null once job is non-null, because the Equals call below
			// throws NullReferenceException on a null string.
			if (job == null) return false;

			// Les spool avec un language différent de pjl ne supportent pas les copies
			if (!spoolLanguage.Equals("PJL/PCL-XL", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies because spool format is not PJL/PCL-XL (" + spoolLanguage + ")");
				return false;
			}

			// Si aucun nombre de copies n'est donné, la future valeur sera différente de la valeur actuelle.
			if (nbCopies.HasValue && job.NbCopies == nbCopies.Value) return true;

			// Tous les spools lexmark supportant le pjl/pcl-xl sont susceptibles de comporter un SET QTY
			// par contre seule certaine imprimante vont le comporter dans le spool, ainsi pour savoir
			// si l'on peut modifier le nombre de copies, on verifie la présence d'un SET QTY...
			bool supportsChangeCopies = job.MetaGetBool("fact.HasPCL-XLCopiesInfos", false);
			// A missing fact.HasPCL-XLCopiesInfos key reads as false, so a spool with no copies
			// info is refused. A null nbCopies always reaches this check, since the shortcut above
			// needs a value.
			if (!supportsChangeCopies && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies because spool does not contains PCLXL copies info...");
			return supportsChangeCopies;
		}

		/// <summary>Indiques si le document peut changer son mode de plexage</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <param name="mode">Noouveau mode souhaité (mettre null, pour tester si la modification d'un mode est possible et retourner true si le mode n'a pas d'importance dans ce cas)</param>
		/// <returns>true si le changement de mode est possible sinon false avec loggage des raisons</returns>
		public override bool CanChangeDuplexMode(JobDocument job, string spoolLanguage, PlexingMode? mode)
		{
			// Only the exact string PJL/PCL-XL passes, case ignored. A spool reported as plain PJL
			// is refused here.
			if (job == null) return false;

			// Les spool avec un language différent de pjl/pcl-xl ne supportent pas la duplexation
			if (!spoolLanguage.Equals("PJL/PCL-XL", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeDuplexMode because spool format is not PJL/PCL-XL (" + spoolLanguage + ")");
				return false;
			}

			// Si aucun mode de plexage n'est donné en parametre, il y aura changement
			if (mode == PlexingMode.DuplexLongEdge && job.Duplex && job.DefaultFormat.IsLandscape) return true;
			// mode is nullable, and a null mode equals none of these constants, so it skips every
			// shortcut. A duplex job in portrait counts as already short-edge, and a duplex
			// landscape job counts as already long-edge.
			if (mode == PlexingMode.DuplexShortEdge && job.Duplex && !job.DefaultFormat.IsLandscape) return true;
			if (mode == PlexingMode.Simplex) { return true; } // On accepte la demande, même si le job n'est pas en duplex à l'origine, car dans le printDriver c'est possible d'avoir un RECTO-VERSO dans le job de print management

			// Tous les spools lexmark supportant le pjl/pcl-xl sont susceptibles de comporter des infos
			// de plexage...
			return true;
		}

		/// <summary>Indique si le spool supporte le passage en noir est blanc</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <returns>true si le job supporte le passage en noir et blanc, sinon false</returns>
		public override bool CanForceMono(JobDocument job, string spoolLanguage)
		{
			// Any language starting with pjl passes, case ignored, so both PJL and PJL/PCL-XL
			// qualify.
			if (job == null) return false;
			if (!spoolLanguage.StartsWith("pjl", StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanForceMono because spool format is not PJL (" + spoolLanguage + ")");
				return false;
			}

			// Si le spool n'est pas en couleur, on n'a même pas a regarder les infos de pjl pour le changement de mode de couleur
			if (!job.ColorFound) return true;

			// Reached only for a colour spool. Both fact.SETLCOLORMODEL and fact.SETRENDERMODE
			// must be present, and either one alone refuses mono.
			bool supportsForceMono = job.MetaExists("fact.SETLCOLORMODEL") && job.MetaExists("fact.SETRENDERMODE");
			if (!supportsForceMono && Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanChangeCopies because spool does not contains SET RENDER MODE header.");
			return supportsForceMono;
		}

		/// <summary>Indique si le spool supporte le passage en noir est blanc</summary>
		/// <param name="job">Job à vérifier</param>
		/// <param name="spoolLanguage">Language du spool</param>
		/// <returns>Vrai si le job supporte le passage en couleurs, sinon false</returns>
		public override bool CanForceColor(JobDocument job, string spoolLanguage)
		{
			// Colour is allowed only when colour was already found in the spool, so a monochrome
			// spool is refused.
			if (job == null) return false;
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
			// IndexOf matches pcl-xl anywhere in the name, so PJL/PCL-XL gives 4 and passes. A
			// null language gives -1 through ?? and is refused instead of throwing.
			if ((spoolLanguage?.IndexOf("pcl-xl", StringComparison.InvariantCultureIgnoreCase) ?? -1) < 0)
			{
				if (Sioux.IsProfile) Sioux.Profile("Job[" + job.SpoolId + "] returning false to CanDeletePages because spool format is not PCL-XL (" + spoolLanguage + ")");
				return false;
			}
			return true;
		}
	}
}
