/*
 * Gives the device its admin credentials and handles user login. Both credential actions pick
 * login and password the same way: queue values when the queue's override flags are set, otherwise
 * instance values, with "admin"/"admin00" as defaults. Both derive an ETag from a 64-bit FNV-1
 * hash of login plus password and return early when the client's cache validation for that ETag
 * succeeds. AdminCredentials sends the password as a lowercase SHA-1 hex digest.
 * AdminCredentials30 requires a secure connection and sends the password as read from
 * configuration, logging only a masked copy.
 */
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.IO.Hashing;
using Renvolia.Security.Cryptography;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Java;
using Renvolia.WES.Models;
using Renvolia.Tools;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Security;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Renvolia.WES.Kyocera
{
	[MvcController(ControllerName = "WesKyoAuth10", VirtualPath = "~/1.0/Auth")]
	public class KyoceraHyPASAuthController : WesJavaAuthController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "KyoceraHyPASAuthController");

		public KyoceraHyPASAuthController(WatchdocContext watchdoc)
			: base(watchdoc)
		{ }
		#region CB20-v3.0 Methods

		/// <summary>
		/// Obtention des login/password admin
		/// 20-v3.0:/1/adminCredentials
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		public DspResult AdminCredentials()
		{
			this.WesSession.Logger.DumpTextRequest(WesTraceLevel.API, this.Request);

			var nodeInstance = this.Instance.ConfigNode;
			var nodeQueue = this.Queue.ConfigNode;

			// Login and password overrides are separate flags, so the queue may override one while
			// the instance supplies the other.
			string login = nodeQueue.GetBoolean("netpod/wes/overrides/@device-login", false) ? nodeQueue.GetString("netpod/wes/device-login", "admin") : nodeInstance.GetString("device/login", "admin");
			string password = nodeQueue.GetBoolean("netpod/wes/overrides/@device-password", false) ? nodeQueue.GetEncryptedString(this.Watchdoc.SecureConfig, "netpod/wes/device-password", "admin00") : nodeInstance.GetEncryptedString(this.Watchdoc.SecureConfig, "device/password", "admin00");

			//compute ETAG, SSO users are ignored as cache is domain based not user based.
			ulong hash = Fnv1Hash64.FromString(login + password);
			// Hex formatting of the hash, e.g. 255 gives "FF"; the ETag then changes whenever the
			// login or password changes.
			string etag = hash.ToString("X");
			DspResult result;
			if (this.HttpContext.PerformClientCacheValidation(null, "\"" + etag + "\"", out result))
			{
				return result;
			}

			string hashedPass;
			using (SHA1 crypto = HashAlgorithmHelper.CreateSha1())
			{
				// Compute
				crypto.Initialize();
				byte[] hashedBytes = crypto.ComputeHash(Encoding.UTF8.GetBytes(password));
				// BitConverter yields "A1-B2-..."; removing dashes and lowercasing gives a
				// 40-character hex string.
				hashedPass = BitConverter.ToString(hashedBytes).Replace("-", string.Empty).ToLowerInvariant();
			}

			{
				string eTag = "\"" + etag + "\"";

				this.SetCacheParameters(null, null, eTag);
				var data = new { user = login, pass = hashedPass };
				DspJsonResult json = this.Json(data);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, json, this.Response);
				return json;
			}
		}
		#endregion
		#region CB20-v3.1 Methods

		/// <summary>
		/// Obtention des login/password admin
		/// 20-v3.0:/1/adminCredentials
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		public DspResult AdminCredentials30()
		{
			this.WesSession.Logger.DumpTextRequest(WesTraceLevel.API, this.Request);

			// The plain password is returned only over a secure connection; otherwise a 400
			// InvalidRequest error is sent.
			if (!this.Request.IsSecureConnection)
			{
				return this.Error(new WesError { Code = WesErrorCode.InvalidRequest, Reason = "OnlySSLAllowed" }, HttpStatusCode.BadRequest);
			}

			var nodeInstance = this.Instance.ConfigNode;
			var nodeQueue = this.Queue.ConfigNode;

			string login = nodeQueue.GetBoolean("netpod/wes/overrides/@device-login", false) ? nodeQueue.GetString("netpod/wes/device-login", "admin") : nodeInstance.GetString("device/login", "admin");
			string password = nodeQueue.GetBoolean("netpod/wes/overrides/@device-password", false) ? nodeQueue.GetEncryptedString(this.Watchdoc.SecureConfig, "netpod/wes/device-password", "admin00") : nodeInstance.GetEncryptedString(this.Watchdoc.SecureConfig, "device/password", "admin00");

			//compute ETAG, SSO users are ignored as cache is domain based not user based.
			ulong hash = Fnv1Hash64.FromString(login + password);
			string etag = hash.ToString("X");
			DspResult result;
			if (this.HttpContext.PerformClientCacheValidation(null, "\"" + etag + "\"", out result))
			{
				return result;
			}

			string eTag = "\"" + etag + "\"";

			this.SetCacheParameters(null, null, eTag);
			var obj = new { user = login, pass = password };
			DspJsonResult json = this.Json(obj);
			// The log gets a separate masked result; the returned json still holds the real
			// password.
			this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, this.Json(new { user = login, pass = "***" }), this.Response);
			return json;
		}

		public override async Task<DspResult> Login()
		{
			// PerformLogin returns either a login result or an error; an error is returned as it
			// is.
			var (login, error) = await this.PerformLogin();

			if (error != null)
			{
				return this.Error(error);
			}

			// With the "no_inter_srv" flag (default false), the reply carries the current WES
			// session id.
			if (this.Request.Params.AsBoolean("no_inter_srv", false))
				login.SessionId = this.WesSession.CurrentSessionId.ToString();

			return this.Result(login);
		}
		#endregion
	}
}
