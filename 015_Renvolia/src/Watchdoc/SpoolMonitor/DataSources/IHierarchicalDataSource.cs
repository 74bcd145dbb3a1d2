/*
 * Declares tree browsing over billing codes: listing the codes below a parent, either as a tree or
 * flat, with paging; walking the path to a code; and reading a user's last used codes.
 */
using System;
using System.Collections.Generic;
using Renvolia.Collections;
using Renvolia.Configuration;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Renvolia.Threading;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	using System.Data.Common;

	public interface IHierarchicalDataSource
	{
		#region Hierarchical Mode

		/// <summary>
		/// Each listing has two overloads, and the second adds a userName and a groups array beside
		/// the view. offset and count pick a slice, and every implementation must assign the out
		/// totalCount before it returns.
		/// </summary>
		List<BillingCodeHierarchical> ListCodesUnder(String parentCode,
													 DataSourceSearchOptions options,
													 IHierarchicalDataSourceView userView,
													 int offset, int count, out int totalCount,
													 bool isDeepSearch,
													 SelectableStatus selectableStatus,
													 bool activeOnly);
		List<BillingCodeHierarchical> ListCodesUnder(String parentCode,
													 DataSourceSearchOptions options,
													 IHierarchicalDataSourceView userView,
													 int offset, int count, out int totalCount,
													 bool isDeepSearch,
													 SelectableStatus selectableStatus,
													 bool activeOnly,
													 string userName, string[] groups);

		/// <summary>
		/// ListCodesFlatUnder takes the same parameters as ListCodesUnder. selectableStatus is one
		/// of three filters: SelectableOrHasChild, SelectableOnly or All.
		/// </summary>
		List<BillingCodeHierarchical> ListCodesFlatUnder(String parentCode,
													 DataSourceSearchOptions options,
													 IHierarchicalDataSourceView userView,
													 int offset, int count, out int totalCount,
													 bool isDeepSearch,
													 SelectableStatus selectableStatus,
													 bool activeOnly);
		List<BillingCodeHierarchical> ListCodesFlatUnder(String parentCode,
													 DataSourceSearchOptions options,
													 IHierarchicalDataSourceView userView,
													 int offset, int count, out int totalCount,
													 bool isDeepSearch,
													 SelectableStatus selectableStatus,
													 bool activeOnly,
													 string userName, string[] groups);

		/// <summary>
		/// GetCodePath accepts either the code's string or a BillingCodeHierarchical.
		/// </summary>
		List<BillingCodeHierarchical> GetCodePath(String parentCode, IHierarchicalDataSourceView userView);
		List<BillingCodeHierarchical> GetCodePath(BillingCodeHierarchical parentCode, IHierarchicalDataSourceView userView);

		List<BillingCodeHierarchical> LastUsedCodes(IHierarchicalDataSourceView userView);
		#endregion
	}
}
