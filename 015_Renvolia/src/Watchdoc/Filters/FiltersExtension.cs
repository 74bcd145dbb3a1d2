namespace Renvolia.Watchdoc.Filters
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Set of static helper methods</summary>
	public static class FiltersExtension
	{

		/// <summary>Return the list of filter Id</summary>
		/// <param name="filters">List of filters</param>
		/// <returns>Identifier Array</returns>
		/// <remarks>Will return an empty array if <paramref name="filters"/> is empty</remarks>
		public static string[] ToIdArray(this IList<Filter> filters)
		{
			Contract.NotNull(filters);
			var ids = new string[filters.Count];
			// Order is kept. A null element throws NullReferenceException when its Id is read.
			for (int i = 0; i < ids.Length; i++) ids[i] = filters[i].Id;
			return ids;
		}

	}

}
