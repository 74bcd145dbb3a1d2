/*
 * Three POST endpoints forward workstation session events (logon, logoff and current user) from a
 * JSON body to the SSO manager, stamping each event with the current instant. Each endpoint
 * returns 503 when no SSO manager exists, and any exception thrown while reading the body or
 * calling the manager becomes a 500 carrying the exception message.
 */
namespace Renvolia.Watchdoc.DSP.Rest
{

	using System;
	using System.Net;
	using System.Threading.Tasks;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using NodaTime;

	public sealed partial class RestApi21Controller : ApiController
	{
		[HttpPost("~/2.1/user/logon")]
		public async Task<DspResult> UserLogon()
		{
			try
			{
				if (this.Watchdoc.SSOManager == null) return this.Failed(HttpStatusCode.ServiceUnavailable, "SSO Manager Not Enabled");

				var now = SystemClock.Instance.GetCurrentInstant();
				// The body must be a JSON object; HostName and User may be null.
				var data = this.Request.GetBodyAsJson().AsObject(true);
				var hostName = data.Get<string>("HostName", allowNull: true)!;
				var username = data.Get<string>("User", allowNull: true)!;

				await this.Watchdoc.SSOManager.LogonAsync(username, hostName, now, this.Cancellation);

				return this.Success();
			}
			catch (Exception e)
			{
				return this.Failed(HttpStatusCode.InternalServerError, e.Message);
			}
		}

		[HttpPost("~/2.1/user/logoff")]
		public async Task<DspResult> UserLogoff()
		{
			try
			{
				if (this.Watchdoc.SSOManager == null) return this.Failed(HttpStatusCode.ServiceUnavailable, "SSO Manager Not Enabled");

				var now = SystemClock.Instance.GetCurrentInstant();
				var data = this.Request.GetBodyAsJson().AsObject(true);
				// Logoff is keyed by host name alone, so no user is read.
				var hostName = data.Get<string>("HostName", allowNull: true)!;

				await this.Watchdoc.SSOManager.LogoffAsync(hostName, now, this.Cancellation);

				return this.Success();
			}
			catch (Exception e)
			{
				return this.Failed(HttpStatusCode.InternalServerError, e.Message);
			}
		}

		[HttpPost("~/2.1/user/current")]
		public async Task<DspResult> CurrentLoggedUser()
		{
			try
			{
				if (this.Watchdoc.SSOManager == null) return this.Failed(HttpStatusCode.ServiceUnavailable, "SSO Manager Not Enabled");

				var now = SystemClock.Instance.GetCurrentInstant();
				var data = this.Request.GetBodyAsJson().AsObject(true);
				var hostName = data.Get<string>("HostName", allowNull: true)!;
				var username = data.Get<string>("User");
				var sessionUptime = data.Get<TimeSpan>("SessionUptime", allowNull: true)!;

				// The session start is worked back from the uptime; for example, at 10:00 with an
				// uptime of 1:30 the user is recorded as connected since 08:30.
				await this.Watchdoc.SSOManager.UserConnectedAsync(username, hostName, now.Minus(Duration.FromTimeSpan(sessionUptime)), this.Cancellation);

				return this.Success();
			}
			catch (Exception e)
			{
				return this.Failed(HttpStatusCode.InternalServerError, e.Message);
			}
		}
	}
}
