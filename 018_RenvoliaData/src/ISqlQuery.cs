/*
 * A SQL query exposing its raw text, kind and settable proxy; Clear resets it.
 */
namespace Renvolia.Data
{
	public interface ISqlQuery
	{
		string RawSql { get; }

		string ToString();

		void Clear();

		QueryType QueryType { get; }

		SqlProxy Proxy { get; set; }
	}
}
