namespace Renvolia.Web.Data.Rql
{

	public static partial class RqlParser
	{
		/// <summary>Marker type of the aggregate calls (Sum, Average, Min, Max, Count), the only ones that Aggregate() accepts; never instantiated at runtime</summary>
		public struct Scalar
		{
		}
	}

}
