using Renvolia.Web.Hosting;

namespace Renvolia.Watchdoc.DSP.Rest
{
	/// <summary>Correlation of a request with the client's own logs, kept in the request's items</summary>
	internal static class DspWebContextCorrelation
	{
		public const string CorrelationIdKey = "CorrelationId";
		public const string CorrelationKindKey = "CorrelationKind";

		/// <summary>Id under which the client logs this request</summary>
		public static void SetCorrelationId(this IDspWebContext context, string id) => context.Items[CorrelationIdKey] = id;

		/// <summary>Kind of client that gave the correlation id ("terminal", ...)</summary>
		public static void SetCorrelationKind(this IDspWebContext context, string kind) => context.Items[CorrelationKindKey] = kind;
	}
}
