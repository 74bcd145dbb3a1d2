/*
 * Declares paged listing of billing codes for a user's token, and a count for the same search
 * options.
 */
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
	public interface IListableDataSource
	{
		#region List Mode

		/// <summary>
		/// totalCount is returned through out, alongside the slice chosen by offset and count.
		/// </summary>
		List<BillingCode> ListCodes(DataSourceSearchOptions options,
									   Renvolia.Authentication.Token forUser,
									   int offset, int count, out int totalCount);

		int CountCodes(DataSourceSearchOptions options, Renvolia.Authentication.Token forUser);
		#endregion
	}
}
