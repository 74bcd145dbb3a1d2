/*
 * Exposes a single server's operations over HTTP: ping, server descriptor, and creating or joining
 * a domain. Each action reads the JSON body, checks the required fields, and hands the values to
 * the SingleServer given at construction, returning its result as JSON. The nested payload structs
 * are thin views over the request JSON that read fields by property name on each access, so JSON
 * keys must match those names.
 */
using System;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.Watchdoc.Servers.Proxies
{
	public class WatchdocSingleHttpController : MvcController
	{

		private SingleServer Single { get; }

		public WatchdocSingleHttpController(SingleServer server)
		{
			this.Single = server;
		}

		[HttpGetOrPost("~/ping")]
		public DspResult Ping()
		{
			// A missing body is accepted only for GET, which reports this server's own identity; a
			// POST without a body is answered with MissingBody.
			JsonObject? json = this.BodyAsJsonObject();
			bool isGet = false;
			if (json == null)
			{
				if (this.Request.IsGet) isGet = true;
				else return MissingBody();
			}

			string from, version, uid;
			DateTimeOffset date;
			if (!isGet)
			{
				// From and Date are read as required (second argument true), while Version and
				// Uptime are optional and may come back null.
				from = json!.Get<string>("From", true)!;
				DateTime time = json.Get<DateTime>("Date", true);
				string? remoteVersion = json.Get<string>("Version");
				TimeSpan? uptime = json.Get<TimeSpan?>("Uptime");
				(from, version, uid, date) = Single.OnPing(from, time, remoteVersion, uptime);
			}
			else
			{ // => report our own infos !
				// GET does not call OnPing; it answers with the local Id, Version and Guid and the
				// current local time.
				from = Single.Id;
				version = Single.Version;
				uid = Single.Guid;
				date = DateTimeOffset.Now;
			}

			// These field names are the ones the HTTP proxy's InternalPing reads back: From, Date,
			// Version and UID.
			var result = new
			{
				From = from,
				Date = date,
				Version = version,
				UID = uid
			};
			return Json(result);
		}

		[HttpGet("~/infos")]
		public DspResult GetServerDescriptor()
		{
			var result = Single.OnGetServerDescriptor();
			return Json(result);
		}

		/// <summary>
		/// ToJson and JsonPack both return the wrapped request object unchanged, so packing a
		/// payload re-emits exactly what was received.
		/// </summary>
		public readonly struct CreateDomainPayload : IJsonPackable
		{
			private readonly JsonObject Json;

			public CreateDomainPayload(JsonObject json)
			{
				this.Json = json;
			}

			public JsonObject ToJson() => this.Json;

			JsonValue IJsonPackable.JsonPack(CrystalJsonSettings? settings, ICrystalJsonTypeResolver? resolver) => this.Json;

			public DomainInfos? Domain
			{
				get
				{
					// nameof(Domain) makes the JSON key "Domain"; every access looks it up again
					// and builds a new DomainInfos, so callers below re-read the JSON on each use.
					var domain = this.Json.GetObject(nameof(Domain));
					if (domain == null) return null;
					return new DomainInfos(domain);
				}
			}
		}

		public readonly struct JoinDomainPayload : IJsonPackable
		{
			private readonly JsonObject Json;

			public JoinDomainPayload(JsonObject json)
			{
				this.Json = json;
			}

			public JsonObject ToJson() => this.Json;

			JsonValue IJsonPackable.JsonPack(CrystalJsonSettings? settings, ICrystalJsonTypeResolver? resolver) => this.Json;

			public DomainInfos? Domain
			{
				get 
				{
					var domain = this.Json.GetObject(nameof(Domain));
					if (domain == null) return null;
					return new DomainInfos(domain);
				}
			}
			public string? MasterUri => this.Json.Get<string>(nameof(MasterUri));
			public bool? Force => this.Json.Get<bool>(nameof(Force));
		}

		public readonly struct DomainInfos : IJsonPackable
		{

			private readonly JsonObject Json;

			public DomainInfos(JsonObject json)
			{
				this.Json = json;
			}

			public JsonObject ToJson() => this.Json;

			JsonValue IJsonPackable.JsonPack(CrystalJsonSettings? settings, ICrystalJsonTypeResolver? resolver) => this.Json;

			public string? Id => this.Json.Get<string>(nameof(Id));
			public string? Name => this.Json.Get<string>(nameof(Name));
			public string? Description => this.Json.Get<string>(nameof(Description));
		}

		[HttpPost("~/control/create-domain")]
		public DspResult CreateDomainAsMaster()
		{
			if (!this.Request.IsJsonBody) return this.MissingBody();

			var json = this.Request.GetBodyAsJson()!.AsObject(true);
			var payload = new CreateDomainPayload(json);

			// Domain, Domain.Id and Domain.Name must all be present and non-empty, otherwise the
			// request gets 400; Description is optional and passed through as-is.
			if (payload.Domain == null) return DspResult.BadRequest;
			if (string.IsNullOrEmpty(payload.Domain.Value.Id)) return DspResult.BadRequest;
			if (string.IsNullOrEmpty(payload.Domain.Value.Name)) return DspResult.BadRequest;
			
			var result = Single.OnCreateDomainAsMaster(payload.Domain.Value.Id!, payload.Domain.Value.Name!, payload.Domain.Value.Description);
			return Json(result);
		}

		[HttpPost("~/control/join-domain")]
		public DspResult JoinDomainAsSlave()
		{
			if (!this.Request.IsJsonBody) return this.MissingBody();

			var json = this.Request.GetBodyAsJson()!.AsObject(true);
			var payload = new JoinDomainPayload(json);

			if (payload.Domain == null) return DspResult.BadRequest;
			if (string.IsNullOrEmpty(payload.Domain.Value.Id)) return DspResult.BadRequest;
			// Joining requires Domain.Id and MasterUri; Domain.Name is not checked here.
			if (string.IsNullOrEmpty(payload.MasterUri)) return DspResult.BadRequest;

			var result = Single.OnJoinDomainAsSlave(payload.Domain.Value.Id!, payload.MasterUri!, payload.Force!.Value);
			return Json(result);
		}
	}
}
