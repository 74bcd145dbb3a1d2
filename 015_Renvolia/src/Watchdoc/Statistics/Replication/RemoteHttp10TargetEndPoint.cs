/*
 * Checks the outcome of each HTTP call made to a remote replication target, treating any status
 * other than 200 OK as a failure that is logged as a warning and raised as an exception.
 * Construction passes everything to the base class, and the settings hook leaves the settings
 * unchanged.
 */
namespace Renvolia.Watchdoc.Statistics.Replication
{
	using System;
	using System.Net;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Client;
	using static Renvolia.Web.Client.DspSettings;

	[System.Diagnostics.DebuggerDisplay("Client={m_client}, Url={m_urlBase}")]
	public sealed class RemoteHttp10TargetEndPoint : RemoteHttpTargetEndPoint
	{
		/// <summary>Version SiouxSink de cette classe</summary>
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "RemoteHttp10TargetEndPoint");

		public RemoteHttp10TargetEndPoint(DspWebClient client, string urlBase, StatDbVersion localDbVersion)
			: base(client, urlBase, localDbVersion)
		{
		}

		protected override void PrepareSettings(Base settings)
		{
			//NOOP
		}

		protected override void CheckSuccess(DspQuery query)
		{
			// Transport-level failures surface here first, so the status check below only sees
			// queries that got a response.
			query.ThrowIfFailed();

			// Only 200 counts as success; for example, a 204 or 302 is rejected just like a 500.
			if (query.Response.StatusCode != HttpStatusCode.OK)
			{ // server refused our requested
				if (Sioux.IsWarning) Sioux.Warning(String.Format("HTTP Request {0}{1} returned with status {2} {3}", m_client, query.Request.Url, query.Response.StatusCode, query.Response.ReasonPhrase));
				throw new InvalidOperationException(String.Format("Remote HTTP call to {0} returned unexpected status code {1} : {2}", query.Request.Url, query.Response.StatusCode, query.Response.ReasonPhrase));
			}

			// The numeric code is logged beside the enum name, so a successful call logs as "OK:
			// 200 OK".
			if (Sioux.IsProfile) Sioux.Profile(String.Format("HTTP Request to {0} returned with status {1}: {2} {3}", query.Request.Url, query.Response.StatusCode, (int)query.Response.StatusCode, query.Response.ReasonPhrase));

		}
	}

}
