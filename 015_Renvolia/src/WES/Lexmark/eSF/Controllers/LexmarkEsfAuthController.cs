/*
 * Serves the device authentication API under ~/1.0/Auth. A GET endpoint returns the device admin
 * login and a SHA-1 hex digest of its password, and uses a hash of the credentials as an ETag so
 * clients can revalidate their cached copy. Two POST login endpoints share one flow: end any
 * leftover session, check the licence and the body, then either open an anonymous session or
 * delegate to the private Login helper. That helper validates the request, authenticates through
 * WesSession, assigns a fresh session id, merges rights from configuration and issues a nonce.
 * Login and LoginOld differ only in the shape of the response they return.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.IO.Hashing;
using Renvolia.Security.Cryptography;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES.Java;
using Renvolia.WES.Models;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Tools;

namespace Renvolia.WES.Lexmark.eSF.Controllers
{
	[MvcController(ControllerName = "WesLxkAuth10", VirtualPath = "~/1.0/Auth")]
	public class LexmarkEsfAuthController : WesJavaAuthController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "WesLxkAuthCtrl");

		#region // Constructors //

		public LexmarkEsfAuthController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
			m_needsJobsAtLogin = false;
		}

		#endregion

		[HttpGet]
		public DspResult AdminCredentials()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.API, this.Request);

			//NOTES: le Lexmark eSF Connector 2.1 ne sait utiliser qu'un seul couple login/password pour s'authentifier auprès des serveurs WES (soit WES.DotNET ou WES.Java)
			// => par défaut, on met le login et password de l'imprimante, mais le firmware permet de forcer un couple pris ailleurs (ex: Shared Secret WES?)

			var globalConfig = Instance.ConfigNode;
			var queueConfig = Queue.ConfigNode;

			// Login and password are overridden independently: each queue-level value is used only
			// when its own flag is true. For example, with the login flag true and the password
			// flag false, the login comes from netpod/wes/device-login and the password from the
			// global device/password.
			bool overrideLogin = queueConfig.GetBoolean("netpod/wes/overrides/@device-login", false);
			bool overridePassword = queueConfig.GetBoolean("netpod/wes/overrides/@device-password", false);

			string deviceLogin = overrideLogin ? queueConfig.GetString("netpod/wes/device-login", string.Empty) : globalConfig.GetString("device/login", string.Empty);
			string devicePassword = overridePassword ? queueConfig.GetEncryptedString(this.Watchdoc.SecureConfig, "netpod/wes/device-password", string.Empty) : globalConfig.GetEncryptedString(this.Watchdoc.SecureConfig, "device/password", string.Empty);
			// A 64-bit FNV-1 hash of login followed by password, in hex, serves as the ETag, so
			// changing either credential changes the tag.
			string credentialsHash = Fnv1Hash64.FromString(deviceLogin + devicePassword).ToString("X" /* HEX */);

			// cache ?
			DspResult cachedResult;
			// When the client's validator matches the quoted hash, the supplied cached result is
			// returned before any password hashing or JSON building.
			if (this.HttpContext.PerformClientCacheValidation(null, "\"" + credentialsHash + "\"", out cachedResult))
			{
				return cachedResult;
			}

			string hashedPassword;
			using (SHA1 sha1 = HashAlgorithmHelper.CreateSha1())
			{
				sha1.Initialize();
				// BitConverter yields "AB-CD-…"; removing dashes and lowercasing gives 40
				// lowercase hex chars, and only this digest is sent, never the plain password.
				hashedPassword = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(devicePassword))).Replace("-", string.Empty).ToLowerInvariant();
			}

			// The same quoted form as in the validation above, so later requests are compared
			// against exactly the value sent here.
			var etag = "\"" + credentialsHash + "\"";
			this.SetCacheParameters(etag: etag);

			var result = this.Json(new AdminCredentialsResult(deviceLogin, hashedPassword));
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, this.Response);
			return result;
		}

		[HttpPost("~/1.0/Auth/Login")]
		public override async Task<DspResult> Login()
		{
			// A session still open on this context is closed first, so the new login never runs
			// inside the previous user's session.
			if (WesSession.IsUserConnected)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"User '{UserToken?.Name ?? "???"}' was still connected is the session {WesSession.CurrentSessionId}");
				}
				await WesSession.EndCurrentSessionAsync(this.Cancellation);
			}
			// The licence is checked before the request body is read, so an unlicensed server
			// answers with a licence error even for malformed requests.
			if (!WesSession.CheckLicenseValidity())
			{
				return Error(WesError.WesLicenseError(WesSession.WMLMessage("license/noweslicensedesc")));
			}
			if ((RequestData == null))
			{
				return Error(WesError.MissingBody());
			}
			string mode = this.RequestData.Mode;
			string domain = this.RequestData.Domain;
			string login = this.RequestData.Login;
			string password = this.RequestData.Password;
			// An exact, case-sensitive match on "ANON"; every other value, including other
			// casings, goes to the private Login, whose enum parsing ignores case.
			if (mode == "ANON")
			{
				if (Sioux.IsInfo)
				{
					Sioux.Info($"Queue[{this.QueueId}] Anonymous login triggered...");
				}

				// The anonymous path checks no credentials: rights come from the queue's anonymous
				// token, and the session is begun before the response is built.
				var token = await WesSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);
				var persona = WesSession.ComputeUserRights(token);
				//launching new session
				await WesSession.BeginNewSessionAsync("anonymous", token, persona, false, this.Cancellation);

				var response = new WesLoginResultHomeFolder
				{
					BillingCode = token.Code,
					HasJobs = false,
					SessionId = WesSession.GenerateNonceToken(token.Domain, token.Name),
					User = WesDetailedUserHomeFolder.FromWesDetailedUser(new WesDetailedUser(token, persona, null), null),
				};
				return this.Result(response);
			}
			else
			{
				var (result, fail) = await Login(mode, login, password, domain);
				if (fail != null)
				{
					return Error(fail);
				}
				// The result is converted into the home-folder response shape.
				var res = WesLoginResultHomeFolder.FromWesLoginResult(result, WesDetailedUserHomeFolder.FromWesDetailedUser(result.User, null) );
				return this.Result(res);
			}
		}

		/// <summary>
		/// Same flow as Login, but it returns the plain WesLoginResult and WesDetailedUser, without
		/// the home-folder conversion or the anonymous info log.
		/// </summary>
		[HttpPost("~/1.0/Auth/LoginOld")]
		public async Task<DspResult> LoginOld()
		{
			if (WesSession.IsUserConnected)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"User '{UserToken?.Name ?? "???"}' was still connected is the session {WesSession.CurrentSessionId}");
				}
				await WesSession.EndCurrentSessionAsync(this.Cancellation);
			}
			if (!WesSession.CheckLicenseValidity())
			{
				return Error(WesError.WesLicenseError(WesSession.WMLMessage("license/noweslicensedesc")));
			}
			if ((RequestData == null))
			{
				return Error(WesError.MissingBody());
			}
			string mode = this.RequestData.Mode;
			string domain = this.RequestData.Domain;
			string login = this.RequestData.Login;
			string password = this.RequestData.Password;
			if (mode == "ANON")
			{
				var token = await WesSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);
				var persona = WesSession.ComputeUserRights(token);
				//launching new session
				await WesSession.BeginNewSessionAsync("anonymous", token, persona, false, this.Cancellation);
				return this.Result(new WesLoginResult
				{
					BillingCode = token.Code,
					User = new WesDetailedUser(token, persona, null),
					HasJobs = false,
					SessionId = WesSession.GenerateNonceToken(token.Domain, token.Name),
				});
			}
			else
			{
				var (result, fail) = await Login(mode, login, password, domain);
				if (fail != null)
				{
					return Error(fail);
				}
				return this.Result(result);
			}	
		}


		/// <summary>
		/// Returns exactly one non-null member: (result, null) on success, (null, error) on any
		/// failure. The checks run in order: empty login, unknown mode, missing password, then
		/// authentication.
		/// </summary>
		private async Task<(WesLoginResult Result, WesError Error)> Login(string loginMode, string login, string password, string domain)
		{
			if (string.IsNullOrEmpty(login))
			{
				return (null, WesError.MissingArgument("Request.Login", "login cannot be empty"));
			}

			if (!Enum.TryParse(loginMode, true, out LoginMode mode))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Login attempt with unknown login mode [" + loginMode + "] on WES Java Device '" + this.QueueId + "'");
				}
				return (null, WesError.InvalidArgument("mode", "invalid login mode"));
			}

			// A password is required only for loginpwd and loginpin. Only null is rejected, so an
			// empty string passes on to WesSession.Login.
			if ((mode == LoginMode.loginpwd) || (mode == LoginMode.loginpin))
			{
				if (password == null)
				{
					return (null, WesError.MissingArgument("Request.Password", "password cannot be null"));
				}
			}

			var (result, fail) = await WesSession.Login(mode, login, password, domain, this.Request.RemoteAddress, this.Cancellation, true);
			if (fail != null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{this.QueueId}] Login failed : {fail.Code} - {fail.Reason}");
				}
				return (null, fail);
			}
			// Guards the case where authentication reports neither an error nor a result.
			if (result == null)
			{
				return (null, WesError.ServerError("unknown", "unknown error occurred"));
			}

			// Each successful login gets a new GUID as its session id.
			WesSession.CurrentSessionId = Guid.NewGuid();
			
			if (Sioux.IsInfo)
			{
				Sioux.Info("Queue[" + this.QueueId + "] Login successfull, computing lexmark custom rights");
			}

			var wesConfig = WesSession.WesInstance.ConfigNode;
			//device rights
			var rightsCfg = wesConfig.SelectSingleNode("rights/devicerights");
			if (rightsCfg != null)
			{
				// Each child element of rights/devicerights adds a right keyed by the element
				// name, with its boolean read from the node (default false).
				foreach (XmlNode childNode in rightsCfg.ChildNodes)
				{
					bool r = KTL.GetTagBool(childNode, ".", false);
					result.User.Rights.Add(childNode.Name, r);
				}
			}
			//other rights
			var other = wesConfig.SelectSingleNode("rights/others");
			if (other != null)
			{
				// Children of rights/others use the id attribute as the key and the granted
				// attribute as the value (default false); children without an id are skipped.
				foreach (XmlNode other1 in other.ChildNodes)
				{
					bool g = KTL.GetAttributeBool(other1, "granted", false);
					string i = KTL.GetAttribute(other1, "id");
					if (!string.IsNullOrEmpty(i))
					{
						result.User.Rights.Add(i, g);
					}
				}
			}

			// The nonce is generated only after the rights are merged, from the authenticated
			// user's domain and login.
			result.SessionId = WesSession.GenerateNonceToken(result.User.Domain, result.User.Login);

			if (Sioux.IsDebug)
			{
				Sioux.Debug("Queue[" + this.QueueId + "] login process finished, returning...");
			}

			return (result, null);
		}
	}
}
