/*
 * Handles login and admin credential requests for a Canon MEAP device, building on the shared Java
 * WES auth controller. Login reads Mode and Login from the request body. In LOCAL mode it compares
 * the value with a configured device password and opens a local admin session. Any other mode goes
 * to the base PerformLogin, and for UI v3 the result is wrapped with home folder data.
 * AdminCredentials returns the configured device login with a hex SHA-1 of its password, and sets
 * a time-derived hash as the ETag.
 */
using Renvolia.Web.Mvc;

namespace Renvolia.WES.Canon.Meap.Controllers
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Collections.Caching;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.IO.Hashing;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.Profiles;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.WES;
	using Renvolia.WES.Controllers;
	using Renvolia.WES.Models;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Soap;
	using Renvolia.WES.Java;
	using System.Security.Authentication;
	using System.Threading.Tasks;

	public class CanonMeapAuthController : WesJavaAuthController
	{
		public CanonMeapAuthController([NotNull] WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		/// <inheritdoc />
		[HttpGetOrPost]
		public override async Task<DspResult> Login()
		{
			dynamic obj = this.RequestData;

			if (obj == null)
			{
				return Error(WesError.MissingBody());
			}

			string mode = obj.Mode;
			// In LOCAL mode the body's Login field is the value compared against the device
			// password.
			string password = obj.Login;


			if (mode == "LOCAL")
			{
				//
				// Local user login.
				// 

				bool overridePassword = Queue.ConfigNode.GetBoolean("netpod/wes/overrides/@device-password", false);
				// The queue-level password replaces the instance-level device/password only when
				// the override flag is true; either source falls back to "admin" when unset.
				string localPassword = overridePassword
					? Queue.ConfigNode.GetEncryptedString(this.Watchdoc.SecureConfig, "netpod/wes/device-password", "admin")
					: Instance.ConfigNode.GetEncryptedString(this.Watchdoc.SecureConfig, "device/password", "admin");

				if (password == localPassword)
				{
					var user = WesSession.CreateLocalAdminToken();
					var rights = WesSession.ComputeAdminRights(user);

					var maxLength = Instance.ConfigNode.GetInt("misc/fullname-max-len");

					var dorianUser = new WesDetailedUser(user, rights, maxLength);

					await WesSession.BeginNewSessionAsync(user.InternalUserId, user, rights, false, this.Cancellation);
					var resultUser = new WesLoginResult
					{
						User = dorianUser,
						SessionId = WesSession.GenerateNonceToken(dorianUser.Domain, dorianUser.Login, null, true)
					};
					return this.Result(resultUser);
				}
				else
				{
					// A wrong local password is rejected here without delegating to PerformLogin.
					return Error(WesError.InvalidUserCredentials());
				}
			}
			else
			{
				var (result, error) = await PerformLogin();
				if (error != null)
				{
					return Error(error);
				}

				if (WesSession.WesInstance.IsUiV3)
				{
					// The sub-path is read only when scan2folder is enabled; otherwise null is
					// passed into the home folder.
					var subPath = Instance.ConfigNode.GetBoolean("device/scan2folder/@enabled", false)
						? Instance.ConfigNode.GetString("device/scan2folder/subPath")
						: null;

					var homeFolder = WesDetailedUserHomeFolder.FromWesDetailedUser(result.User, subPath);
					var data = WesLoginResultHomeFolder.FromWesLoginResult(result, homeFolder);

					return this.Result(data);
				}
				else
				{
					return this.Result(result);
				}
			}
		}

		[HttpGet]
		public DspResult AdminCredentials()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.API, this.Request);

			var node = Instance.ConfigNode;
			var id = node.GetString("device/login", "7654321");
			var password = node.GetEncryptedString(this.Watchdoc.SecureConfig, "device/password", "7654321");

			// The FNV-1 64-bit hash of login, password and current ticks is formatted as uppercase
			// hex, so it differs between calls.
			string salt = Fnv1Hash64.FromString(id + password + DateTime.Now.Ticks, false).ToString("X");
			string saltSHA1;
			using (var sha1 = Renvolia.Security.Cryptography.HashAlgorithmHelper.CreateSha1())
			{
				sha1.Initialize();

				// The SHA-1 covers the password bytes alone, as 40 lowercase hex characters
				// without dashes.
				saltSHA1 = BitConverter.ToString(sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLowerInvariant();
			}

			var obj = new
			{
				id = id,
				pw = saltSHA1
			};

			// Quoted because an HTTP ETag value is a quoted string.
			string strSalt = "\"" + salt + "\"";
			SetCacheParameters(expires: null, lastModified: null, etag: strSalt);

			DspJsonResult res = Json(obj, CrystalJsonSettings.JsonCompact);
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, res, this.Response);
			return res;
		}
	}
}
