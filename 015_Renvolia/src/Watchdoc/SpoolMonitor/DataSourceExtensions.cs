using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	/// <summary>Extension methods for billing codes</summary>
	public static class DataSourceExtensions
	{
		/// <summary>
		/// Return a new enumerable with just the Values (eg: project Value = i => i.Value)
		/// </summary>
		/// <remarks>You can include empty values</remarks>
		public static IEnumerable<string> SelectValues(this IEnumerable<BillingCode> enumerable)
		{
			// The null check runs at call time. The projection itself is deferred until the result
			// is enumerated.
			Contract.NotNull(enumerable, nameof(enumerable));
			// Null or empty values are kept, with no filtering.
			return enumerable.Select(bc => bc.Value);
		}

		/// <summary>
		/// Return a new enumerable with just the Labels (eg: project Value = i => i.Label)
		/// </summary>
		/// <remarks>You can include empty values</remarks>
		public static IEnumerable<string> SelectLabels(this IEnumerable<BillingCode> enumerable)
		{
			Contract.NotNull(enumerable, nameof(enumerable));
			return enumerable.Select(bc => bc.Label);
		}
	}
}
