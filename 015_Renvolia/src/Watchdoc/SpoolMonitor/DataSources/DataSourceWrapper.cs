/*
 * Pairs a data source with a per-user view. SetUser builds a HierarchicalDataSourceView for
 * Hierarchical sources, filled by GatherUserInfo when the source is a SqlHierarchicalDataSource,
 * and a plain DataSourceView otherwise.
 */
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	public class DataSourceWrapper
	{

		public IDataSource DataSource;

		public DataSourceWrapper(IDataSource datasource)
		{
			Contract.NotNull(datasource, nameof(datasource));
			this.DataSource = datasource;
		}

		public DataSourceWrapper(IDataSource datasource, Token user)
		{
			Contract.NotNull(datasource, nameof(datasource));
			Contract.NotNull(user, nameof(user));
			this.DataSource = datasource;
			SetUser(user);
}

		/// <summary>
		/// Replaces UserView on each call. With the one-argument constructor, UserView stays null
		/// until this is called.
		/// </summary>
		public void SetUser(Token forUser)
		{
			Contract.NotNull(this.DataSource, "this.DataSource");

			if (this.DataSource.Kind == DataSourceKind.Hierarchical)
			{
				this.UserView = new HierarchicalDataSourceView(forUser);

				if (this.DataSource is SqlHierarchicalDataSource sqlDs)
				{
					sqlDs.GatherUserInfo((IHierarchicalDataSourceView) this.UserView);
				}
			}
			else
			{
				this.UserView = new DataSourceView(forUser);
			}
		}

		public IDataSourceView UserView { get; private set; }
	}
}
