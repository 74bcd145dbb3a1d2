namespace Renvolia.Web.Client
{
	using System;
	using System.Net;

	/// <summary>Failure of a query of a <see cref="DspWebClient"/></summary>
	public class DspWebException : WebException
	{
		public DspWebException(DspQuery query, WebExceptionStatus status, string message = null, Exception innerException = null)
			: base(message ?? GetDefaultMessage(query, status), innerException, status, null)
		{
			this.Query = query;
		}

		public DspWebException(string message)
			: base(message)
		{ }

		/// <summary>Query that failed, or null if it failed before the query was created</summary>
		public DspQuery Query { get; }

		private static string GetDefaultMessage(DspQuery query, WebExceptionStatus status)
		{
			// a protocol error comes with the status of the response
			return query != null && status == WebExceptionStatus.ProtocolError
				? "The remote server returned an error: (" + ((int) query.Response.StatusCode).ToString() + ") " + query.Response.ReasonPhrase
				: "The query failed: " + status.ToString();
		}
	}

}
