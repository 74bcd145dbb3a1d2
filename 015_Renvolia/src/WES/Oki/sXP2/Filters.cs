namespace Renvolia.WES.Oki.sXP2
{
	/// <summary>
	/// Criteria for a search
	/// </summary>
	public class Filters
	{
		#region Properties

		/// <summary>
		/// Begin date and time of the search period
		/// </summary>
		public string FromDate;

		/// <summary>
		/// End date and time of the search period
		/// </summary>
		public string ToDate;

		/// <summary>
		/// Optional search pattern for user names
		/// </summary>
		public string UserName;

		/// <summary>
		/// Optional search pattern for user types
		/// </summary>
		public string UserType;

		/// <summary>
		/// Optional search pattern for account names
		/// </summary>
		public string AccountName;

		/// <summary>
		/// Optional search pattern for scenario names
		/// </summary>
		public string ScenarioName;

		/// <summary>
		/// Optional search pattern for process names
		/// </summary>
		public string ProcessName;

		#endregion

		#region Constructors

		/// <summary>
		/// Every field starts null, so no criterion is set by default. The dates stay as strings
		/// and are not parsed here.
		/// </summary>
		public Filters() {}
		#endregion
	}
}
