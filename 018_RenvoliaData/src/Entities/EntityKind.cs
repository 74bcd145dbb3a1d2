using Renvolia.Data.Entities;

namespace Renvolia.Data.Entities
{
	/// <summary>
	/// Oltp (0) is the value of an uninitialised field.
	/// </summary>
	public enum EntityKind
	{
		/// <summary>Online Transaction Processing (OLTP)</summary>
		Oltp = 0,
		/// <summary>Online Analytics and Reporting (OLAP) - Fact table</summary>
		Fact = 1,
		/// <summary>Online Analytics and Reporting (OLAP) - Dimension table</summary>
		Dimension = 2
	}
}
