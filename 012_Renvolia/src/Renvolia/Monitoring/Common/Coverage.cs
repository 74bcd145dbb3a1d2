using System;

namespace Renvolia.Monitoring.Common
{
	/// <summary>
	/// Stores coverage values, used in Geosite definition
	/// </summary>
	public enum Coverage
	{
		/// <summary>
		/// unknown is 0, so an unset value reads as unknown.
		/// </summary>
		unknown,

		/// <summary>
		/// An alias may name a member declared after it. It takes that member's value, so the
		/// aliases equal 1, 2 and 3.
		/// </summary>
		[Obsolete("Use 'Coverage.high' instead")]
		lowCoverage = low,

		low = 1,

		[Obsolete("Use 'Coverage.medium' instead")]
		middleCoverage = medium,

		medium = 2,

		[Obsolete("Use 'Coverage.high' instead")]
		highCoverage = high,

		high = 3
	}
}
