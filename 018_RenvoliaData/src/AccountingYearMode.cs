namespace Renvolia.Data
{

	/// <summary>Accounting year type (based on Civil Calendar)</summary>
	public enum AccountingYearMode
	{
		/// <summary>Civil Year (January first to December-31st)</summary>
		CivilYear = 0,
		/// <summary>Fiscal Year (ca be in the middle of the year, like April-6th)</summary>
		FiscalYear = 1,
		/// <summary>School Year (from end of summer to middle of year)</summary>
		SchoolYear = 2
	}

}
