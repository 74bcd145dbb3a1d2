namespace Renvolia.Watchdoc.Servers.Proxies
{
	using System;
	using System.Net;
	using Renvolia;
	using Renvolia.Serialization.Json;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;

	/// <summary>Web Service and Controller for remote callbacks into the local Slave Service</summary>
	[PublicAPI]
	public class WatchdocSlaveHttpController : MvcController
	{

		private SlaveServer Slave { get; }

		/// <summary>Create a new HTTP Dispatcher for the Web server</summary>
		public WatchdocSlaveHttpController(SlaveServer server)
		{
			this.Slave = server;
		}

		protected override DspResult OnBeforeAction(object[] args)
		{
			// If the Slave is not ready yet, send a 503 error on this method
			if (!this.Slave.IsReady)
			{
				return DspResult.AsHttp(HttpStatusCode.ServiceUnavailable, "Server not ready");
			}
			return null;
		}

		/// <summary>Endpoint to respond on a Ping message</summary>
		[HttpGetOrPost("~/ping")]
		public DspResult Ping()
		{
			var body = this.BodyAsJsonObject();
			JsonObject pong;
			if (body == null)
			{ // GET /ping
				// A GET with no body returns this slave's own identity. A POST without a body is
				// rejected.
				if (!this.Request.IsGet) return MissingBody();

				pong = new JsonObject()
				{
					{ "From", this.Slave.Id },
					{ "Date", DateTimeOffset.Now },
					{ "Version", this.Slave.Version },
					{ "UID", this.Slave.Guid },
					{ "DomainId", this.Slave.DomainId },
				};
			}
			else
			{ // POST /ping
				// From and Date are required; Version and Uptime may be absent.
				string other = body.Get<string>("From", required: true);
				DateTime date = body.Get<DateTime>("Date", required: true);
				string version = body.Get<string>("Version");
				TimeSpan? uptime = body.Get<TimeSpan?>("Uptime");

				// The pong reports whatever OnPing returns. DomainId always comes from this slave.
				var reply = this.Slave.OnPing(other, date, version, uptime);
				pong = new JsonObject
				{
					{ "From", reply.Id },
					{ "Date", reply.Time },
					{ "Version", reply.Version },
					{ "UID", reply.Guid },
					{ "DomainId", this.Slave.DomainId },
				};
			}
			return Json(pong);
		}

		/// <summary>Endpoint to respond on a Metadata message</summary>
		[HttpGet("~/infos")]
		public DspResult GetServerDescriptor()
		{
			var metadata = this.Slave.GetServerDescriptor(true);
			return Json(metadata);
		}

		/// <summary>Notification sent by the Master over the Config Sync Channel</summary>
		[HttpPost("~/sync/notify")]
		public DspResult ConfigSyncNotification()
		{
			// The notification carries no payload, so the request body is not read.
			this.Slave.OnConfigSyncNotification(null);
			return DspResult.Success;
		}

		/// <summary>Notification sent by the Master when the Domain Map has changed</summary>
		[HttpPost("~/sync/domain-map-changed")]
		public DspResult DomainMapNotification()
		{
			var body = this.BodyAsJsonObject();
			// An empty or missing body is rejected before ETag is read.
			if (body.IsNullOrMissing()) return MissingBody();

			string eTag = body.Get<string>("ETag", required: true);
			this.Slave.OnDomainMapNotification(eTag);
			return DspResult.Success;
		}

		/// <summary>Master wants the Slave to leave the current Domain</summary>
		[HttpPost("~/control/leave-domain")]
		public DspResult LeaveDomain()
		{
			var body = this.BodyAsJsonObject();
			if (body.IsNullOrMissing()) return MissingBody();

			// Expects {"Domain":{"Id":...,"Guid":...}}, and both fields are required.
			var domain = body.GetObject("Domain", required: true);
			string id = domain.Get<string>("Id", required: true);
			string guid = domain.Get<string>("Guid", required: true);

			// If everything is okay, let's return a descriptor with our Guid and Server UID
			var descriptor = this.Slave.OnLeaveDomain(id, guid);

			return Json(descriptor);
		}

	}
}
