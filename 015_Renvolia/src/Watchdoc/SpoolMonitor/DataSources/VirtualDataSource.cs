using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{

	/// <summary>
	/// Provides data for a Virtual Billing Field
	/// </summary>
	public class VirtualDataSource : DataSourceBase
	{
		/// <summary>
		/// Creates a new 'Virtual' source
		/// </summary>
		public VirtualDataSource(DataSourceManager manager, string xpath)
			: base(manager, xpath, "virtual")
		{
		}

		public override SourceType SourceType
		{
			get { return SourceType.Virtual; }
		}

		public override DataSourceKind Kind
		{
			get { return DataSourceKind.FreeText; }
		}

		/// <summary>
		/// Nothing to load, because a virtual source has no stored values to refresh.
		/// </summary>
		protected override void RefreshInternal()
		{
		}

		protected override ValidationError ValidateInternal(string value, IDataSourceView userView = null)
		{
			//a null value is considered forbidden
			if (value == null) return ValidationError.Missing;

			// Any non-null text passes, including the empty string, since values are free text.
			return ValidationError.None;
		}

	}

}
