/*
 * Answers the GetUserInfo SOAP request by reading the account id, finding the active session for
 * it, logging that session's user in again, and writing a user-info block of metadata properties
 * into the SOAP response. If the login fails, the queue's anonymous token is used instead. Extra
 * domain and auth-method properties are added only for newer device protocol versions.
 */
namespace Renvolia.WES.Sharp.OSA
{
	using System;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;
	using Renvolia.Web.Mvc.Soap;

	/// <summary>Web service SOAP OSA.</summary>
	public partial class SharpOsaSoapService : SoapWebService
	{

		[WebMethod(RequestName = "GetUserInfo")]
		public async Task<Renvolia.Web.Hosting.DspResult> GetUserInfo()
		{
			int accountId = SoapRequest.Method.Arg.UserInfo.AccountId;

			// An account id of 0 is treated as a missing or invalid node.
			if (accountId == 0)
			{
				string wrongvalue = SoapRequest.Method.Arg.UserInfo.AccountId;

				if (Sioux.IsError)
				{
					Sioux.Error("Wrong value in account-id node : '" + wrongvalue + "'.");
				}

				return this.ClientFault("Account-Id node is missing or Wrong value");
			}

			// An absent or unparsable device protocol version falls back to 1.0.0.19. The later
			// check is strict, so this fallback gets only the base properties.
			if (!System.Version.TryParse(OsaSession.OsaDevice.ProtocolVersion, out var protocol))
			{
				protocol = new Version(1, 0, 0, 19);
			}

			WesActiveSession? session = await OsaSession.GetActiveSessionAsync(accountId, this.Cancellation);
			if(session == null)
			{
				return this.ClientFault("Sync problem, please reboot the mfp.");
			}


			string login = session.Login;
			string domain = session.Domain;


			// The session's login and domain are authenticated again from the caller's remote
			// address.
			var user = await OsaSession.TryLoginUser(LoginMode.login, login, null, domain, this.ControllerContext.Request.RemoteAddress, this.Cancellation);
			if (!user.IsSuccess(out var token, out _))
			{
				// Force anonymous login

				token = await OsaSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);
			}

			// The body writes are placed between BeginResponse and EndResponse, and only then is
			// the SOAP result returned.
			this.BeginResponse();

			this.SoapResponse.Body
					.WriteLine("<user-info>", 1)
					.WriteField("account-id", accountId, 2)
					.WriteLine("<metadata>", 2)
						.WriteFieldWithAttribute("property", "sys-name", "login-name", token.Name, 3)
						.WriteFieldWithAttribute("property", "sys-name", "display-name", token.Name, 3)
						.WriteFieldWithAttribute("property", "sys-name", "email-address", !string.IsNullOrEmpty(token.EMail) ? token.EMail : string.Empty, 3)
						;
			
			if(protocol > new Version(1, 0, 0, 19))
			{
				this.SoapResponse.Body
						.WriteFieldWithAttribute("property", "sys-name", "domain", token.Domain ?? string.Empty, 3)
						.WriteFieldWithAttribute("property", "sys-name", "aliasedDomain", token.AliasedDomain ?? string.Empty, 3)
						.WriteFieldWithAttribute("property", "sys-name", "auth-method", "WATCHDOC", 3)
						;
			}

						// The metadata and user-info elements are closed whether or not the extra
						// properties were written.
						this.SoapResponse.Body
						.WriteLine("</metadata>", 2)
					.WriteLine("</user-info>", 1)
				;

			this.EndResponse();

			return this.Soap();

		}


	}
}
