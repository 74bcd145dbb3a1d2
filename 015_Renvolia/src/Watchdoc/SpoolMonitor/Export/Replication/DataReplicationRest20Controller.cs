using System;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.Statistics.Replication;

namespace Renvolia.Watchdoc.SpoolMonitor.Export.Replication
{
	/// <summary>Contrôleur REST pour la réplication des données Watchdoc (R2)</summary>
	public class DataReplicationRest20Controller : DataReplicationRestController
	{
		private static readonly string SessionHeader = "X-WD-SessionId";

		private static readonly string DefaultApplicationPath = "/stats/20/replication";
		private static readonly string AppId = "DataReplication20";

		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "DataReplicationRest20Controller");

		public ReplicationSessionManager SessionManager { get; set; }

		/// <summary>
		/// REST controller for replication protocol 2. Every request except versionCheck is bound
		/// to a replication session.
		/// </summary>
		public DataReplicationRest20Controller(WatchdocContext context, ReplicationSessionManager sessionManager) : base(context)
		{
			this.SessionManager = sessionManager;
		}

		public static MvcApplication CreateHandler(WatchdocContext ctx, string appPath = null)
		{
			var resolver = ctx.GetServices().BuildServiceProvider();

			if (appPath == null)
			{
				appPath = DefaultApplicationPath;
			}

			var app = new MvcApplication(AppId, appPath, resolver: resolver);

			// Each controller gets the session manager from the WatchdocContext resolved for that
			// request.
			app.Dispatcher.RegisterController<DataReplicationRest20Controller>((context) =>
			{
				var ctx = context.Resolver.Requires<WatchdocContext>();
				return new DataReplicationRest20Controller(ctx, ctx.ReplicationSessionManager);
			});
			return app;
		}

		/// <summary>
		/// Authentication runs first, and any non-null result ends the request before session
		/// handling.
		/// </summary>
		protected override DspResult OnBeforeAction(object[] args)
		{

			{
				var r = this.AuthenticateRequest();
				if (r != null) return r;
			}

			// An ordinal suffix match, so only URIs ending exactly in "versionCheck" skip the
			// session.
			if (!this.Request.Uri.EndsWith("versionCheck", StringComparison.Ordinal))
			{ // except for 'versionCheck', all operation require a valid session

				// session is mandatory
				string sid = this.Request.Headers.GetAsString(SessionHeader);
				if (!String.IsNullOrEmpty(sid))
				{ // they provided an existing session id, let's see if it is still valid
					this.State = this.SessionManager.GetSessionState(sid);
				}
				else
				{ // they don't have a session Id (so must be a new client), create a new session it & return it the the client
					// A client that does not send back the id from this header gets a new session
					// on every request.
					var r = this.SessionManager.CreateSessionState();
					this.State = r.Item1;
					sid = r.Item2;

					// save the session id inside the response headers
					this.Response.Headers.Add(SessionHeader, sid);
				}
			}

			return null; // OK
		}

		#region Global

		/// <summary>
		/// Reachable without a session, so clients can check the protocol version (2) before
		/// opening one.
		/// </summary>
		[HttpGet("~/versionCheck")]
		public DspResult VersionCheck()
		{
			var result = new { @protocolVersion = 2 };

			return this.Json(result);
		}

		[HttpPost("~/sessionClear")]
		public DspResult SessionClear()
		{
			// Removes the session that OnBeforeAction bound to this request.
			this.SessionManager.RemoveAndDisposeSession(this.State.Id);

			return this.Success();
		}

		#endregion
	}
}
