namespace Renvolia.Web.Data.Rql
{

	public static partial class RqlParser
	{
		/// <summary>Marker type of the calls that return query results (Select, Values, Sort, First, ...); never instantiated at runtime</summary>
		public struct Result
		{
		}
	}

}
