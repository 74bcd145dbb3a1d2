
/*
 * Sealed property bags with public getters and setters and no logic. The four job models share
 * PriceDisplayMode and a Token of type WesUser. The last two models share the error fields and the
 * admin contact fields.
 */
namespace Renvolia.WES.Sharp.OSA
{
	public sealed class JobsViewModel
	{
		public string PriceDisplayMode { get; set; }
		public bool DisplayBag { get; set; }
		public int JobsCount { get; set; }
		/// <summary>
		/// These are full job records. JobsCount is set separately and is not derived from this
		/// list's Count.
		/// </summary>
		public System.Collections.Generic.IList<Renvolia.WES.Models.WesDetailedJob> Jobs { get; set; }
		public Renvolia.WES.Models.WesUser Token { get; set; }
	}

	public sealed class JobDetailsViewModel
	{
		public string PriceDisplayMode { get; set; }
		public bool EnableZoom { get; set; }
		public bool EnableEdit { get; set; }
		public int JobsCount { get; set; }
		public int JobIdWanted { get; set; }
		public Renvolia.WES.Models.WesDetailedJob JobWanted { get; set; }
		/// <summary>
		/// Unlike JobsViewModel.Jobs, this holds only integers next to the single full record in
		/// JobWanted. Nothing here ties JobIdWanted to JobWanted.
		/// </summary>
		public System.Collections.Generic.IList<int> Jobs { get; set; }
		public Renvolia.WES.Models.WesUser Token { get; set; }
	}

	public sealed class JobZoomViewModel
	{
		public string PriceDisplayMode { get; set; }
		public int JobIdWanted { get; set; }
		public Renvolia.WES.Models.WesDetailedJob JobWanted { get; set; }
		public Renvolia.WES.Models.WesUser Token { get; set; }
	}

	public sealed class JobEditViewModel
	{
		public string PriceDisplayMode { get; set; }
		/// <summary>
		/// The amounts are doubles, which fit the obsolete double overloads of FormatCost and
		/// FormatPrice.
		/// </summary>
		public System.Collections.Generic.List<double> CostList { get; set; }
		public Renvolia.WES.Models.WesDetailedJob Job { get; set; }
		public Renvolia.WES.Models.WesUser Token { get; set; }
	}

	public sealed class IndexViewModel
	{
		/// <summary>
		/// Each Enabled flag pairs with its Domain string by name only; nothing here links the two.
		/// </summary>
		public bool AuthCEnabled { get; set; }
		public bool AuthKEnabled { get; set; }
		public string AuthCDomain { get; set; }
		public string AuthKDomain { get; set; }
		public string AuthKMode { get; set; }
		public string AuthCSelfRegMode { get; set; }
		public string ErrorMessage { get; set; }
		public string AdminMail { get; set; }
		public string AdminName { get; set; }
		public string AdminPhone { get; set; }
		public string WatchdocVersion { get; set; }
		/// <summary>
		/// This is set independently of ErrorMessage; neither property is derived from the other.
		/// </summary>
		public bool HasError { get; set; }
	}

	public sealed class AutoLearnViewModel
	{
		public string Mode { get; set; }
		public string LoginFromCard { get; set; }
		public string ErrorMessage { get; set; }
		public string AdminMail { get; set; }
		public string AdminName { get; set; }
		public string AdminPhone { get; set; }
		public string WatchdocVersion { get; set; }
		/// <summary>
		/// As in IndexViewModel, this flag and ErrorMessage are set separately.
		/// </summary>
		public bool HasError { get; set; }
	}

}
