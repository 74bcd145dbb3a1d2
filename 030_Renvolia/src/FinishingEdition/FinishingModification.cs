namespace Renvolia.FinishingEdition
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;

	/// <summary>
	/// Objet de modification d'un job d'impression spool
	/// </summary>
	[DebuggerDisplay("Type={Type}")]
	public sealed class FinishingModification
	{
		#region Propriétés...

		/// <summary>
		/// Type de modification
		/// </summary>
		public FinishingOption Type { get; set; }
		/// <summary>
		/// Nb d'exemplaires (trouble le plan de pages)
		/// </summary>
		public int NbCopies { get; set; }
		/// <summary>
		/// Code associé au job
		/// </summary>
		public string JobToken { get; set; }
		/// <summary>
		/// Ordinateur émetteur
		/// </summary>
		public string ComputerName { get; set; }
		/// <summary>
		/// Titre du job
		/// </summary>
		public string JobName { get; set; }
		/// <summary>
		/// Nom d'utilisateur Xerox
		/// </summary>
		public string UserName { get; set; }
		/// <summary>
		/// Mot de passe Xerox
		/// </summary>
		public string Password { get; set; }
		/// <summary>
		/// Code d'analyse analytique associé au job
		/// </summary>
		public string BillingCode { get; set; }
		/// <summary>
		/// Bac d'alimentation
		/// </summary>
		public string Tray { get; set; }
		/// <summary>
		/// Magasin papier
		/// </summary>
		public string MediaSize { get; set; }
		/// <summary>
		/// Pages concernées (si null, attention, il faut déterminer le bon plan...)
		/// </summary>
		public List<int> PageNumbers { get; set; }
		#endregion

		#region Helpers...

		/// <summary>
		/// Object de type monochrome
		/// </summary>
		/// <returns></returns>
		public static FinishingModification ToMono()
		{
			// Each factory sets only the fields its Type uses. The other fields keep their
			// defaults: null strings, a null page list and zero copies.
			return new FinishingModification { Type = FinishingOption.ToMono };
		}
		/// <summary>
		/// Objet de type couleur
		/// </summary>
		/// <returns></returns>
		public static FinishingModification ToColor()
		{
			return new FinishingModification { Type = FinishingOption.Color };
		}
		/// <summary>
		/// Objet Bac
		/// </summary>
		/// <param name="tray"></param>
		/// <returns></returns>
		public static FinishingModification ChangeTray(string tray)
		{
			// The tray name is stored unchanged, and null is accepted.
			return new FinishingModification { Tray = tray, Type = FinishingOption.ChangeTray };
		}
		/// <summary>
		/// Objet Magasin
		/// </summary>
		/// <param name="mediaSize"></param>
		/// <returns></returns>
		public static FinishingModification ChangeMediaSize(string mediaSize)
		{
			// The media size is stored unchanged, and null is accepted.
			return new FinishingModification { MediaSize = mediaSize, Type = FinishingOption.ChangeMediaSize };
		}

		/// <summary>
		/// Objet de type duplex "long edge"
		/// </summary>
		/// <returns></returns>
		public static FinishingModification ToDuplexLongEdge()
		{
			return new FinishingModification { Type = FinishingOption.ToDuplexLongEdge };
		}

		/// <summary>
		/// Objet de type duplex "short edge"
		/// </summary>
		/// <returns></returns>
		public static FinishingModification ToDuplexShortEdge()
		{
			return new FinishingModification { Type = FinishingOption.ToDuplexShortEdge };
		}

		/// <summary>
		/// Objet de type simplex
		/// </summary>
		/// <returns></returns>
		public static FinishingModification ToSimplex()
		{
			return new FinishingModification { Type = FinishingOption.ToSimplex };
		}
		/// <summary>
		/// Objet pour suppression de page(s)
		/// </summary>
		/// <param name="pages"></param>
		/// <returns></returns>
		public static FinishingModification DeletePages(params int[] pages)
		{
			// ToList copies the array, so later changes to it do not affect this object. Calling
			// with no pages gives an empty list, not null. Passing a null array throws
			// ArgumentNullException.
			return new FinishingModification { Type = FinishingOption.DeletePages, PageNumbers = pages.ToList() };
		}
		/// <summary>
		/// Objet pour suppression de page(s)
		/// </summary>
		/// <param name="pgNbs"></param>
		/// <returns></returns>
		public static FinishingModification DeletePages(List<int> pgNbs)
		{
			// The caller's list is stored as is, so later changes to it show up here. A null
			// argument leaves PageNumbers null.
			return new FinishingModification { Type = FinishingOption.DeletePages, PageNumbers = pgNbs };
		}

		/// <summary>
		/// Objet pour modification du nb de copies
		/// </summary>
		/// <param name="nbCopies"></param>
		/// <returns></returns>
		public static FinishingModification ChangeCopies(int nbCopies)
		{
			// The count is stored as given, with no range enforced here. For example,
			// ChangeCopies(0) keeps NbCopies at 0.
			return new FinishingModification { Type = FinishingOption.ChangeCopies, NbCopies = nbCopies };
		}

		/// <summary>
		/// Objet pour modification/ajout token code job
		/// </summary>
		/// <param name="jobToken"></param>
		/// <returns></returns>
		public static FinishingModification AddJobToken(string jobToken)
		{
			return new FinishingModification { Type = FinishingOption.AddJobToken, JobToken = jobToken };
		}

		/// <summary>
		/// Objet pour modification Computer Name
		/// </summary>
		/// <param name="computerName"></param>
		/// <returns></returns>
		public static FinishingModification ChangeComputerName(string computerName)
		{
			return new FinishingModification { Type = FinishingOption.ChangeComputerName, ComputerName = computerName };
		}
		/// <summary>
		/// Objet pour modification Job Name
		/// </summary>
		/// <param name="jobName"></param>
		/// <returns></returns>
		public static FinishingModification ChangeJobName(string jobName)
		{
			return new FinishingModification { Type = FinishingOption.ChangeJobName, JobName = jobName };
		}
		/// <summary>
		/// Objet pour modification User Name
		/// </summary>
		/// <param name="userName"></param>
		/// <param name="password"></param>
		/// <returns></returns>
		public static FinishingModification ChangeUserName(string userName, string password = null)
		{
			// When the password is omitted, only the user name is carried and Password stays null.
			return new FinishingModification { Type = FinishingOption.ChangeUserName, UserName = userName, Password = password };
		}
		/// <summary>
		/// Objet pour modification Billing Code
		/// </summary>
		/// <param name="billingCode"></param>
		/// <returns></returns>
		public static FinishingModification ChangeBillingCode(string billingCode)
		{
			return new FinishingModification { Type = FinishingOption.ChangeBillingCode, BillingCode = billingCode };
		}
		#endregion
	}
}
