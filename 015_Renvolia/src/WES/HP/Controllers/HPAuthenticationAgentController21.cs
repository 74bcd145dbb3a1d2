/*
 * Answers the SOAP calls an HP device makes to the version 2.1 authentication agent endpoint. Each
 * request is handled only when its serverContextId equals "WATCHDOC", ignoring case; any other
 * value yields a Failed result. GetPrePromptResult reserves the device's authentication context
 * and records the culture before deciding between Failed, Succeeded and Continued, then calls
 * LoginInitiate on the session. GetPostPromptResult reports the result after prompting, and
 * SignOutNotification ends the session and releases the context. Both result methods get user
 * credentials from BuildAuthenticationInfo, which reads the session's user token and, when
 * scan-to-folder is enabled, the configuration.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.IO;

using Renvolia.Diagnostics;
using Renvolia.ExpertSystem;
using Renvolia.Logging;
using Renvolia.Serialization;
using Renvolia.Spooling;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using Renvolia.WES.HP.SoapManagement;

namespace Renvolia.WES.HP.Controllers
{
	[WebService("~/2.1/AuthenticationAgent", true, ServiceName = "HpAuthentication21")]
	public class HPAuthenticationAgentController21 : HPSoapWebServiceBase
	{
		/// <summary>
		/// Shared by all instances; used here only to warn when a domain name is replaced.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(HPAuthenticationAgentController21));

		public HPAuthenticationAgentController21(WatchdocContext watchdoc) : base(watchdoc)
		{ }

		[WebMethod(RequestName = "GetPrePromptResult", SoapAction = "http://www.hp.com/schemas/imaging/OXPd/service/authenticationagent/2013/03/01/IAuthenticationAgentService/GetPrePromptResult", Template = "~/2.1/AuthenticationAgent/{queueId}")]
		public async Task<DspResult> GetPrePromptResult(string queueId)
		{
			// Request fields are read through dynamic binding; the header's MessageID is passed to
			// the reply builder below.
			dynamic getPromptResult = this.SoapRequest.Body.GetPrePromptResult;
			string serverContextId = getPromptResult.serverContextId;
			string messageId = this.SoapRequest.Header.MessageID;
			string authContextId = getPromptResult.authenticationContextId;

			var prePromptResult = new HPSoapMessageBuilder.PrePromptResult();

			if (string.Equals(serverContextId, "WATCHDOC", StringComparison.InvariantCultureIgnoreCase))
			{
				// Reserve auth context id.
				await this.HPSession.HPDevice.ReserveAuthContextId(authContextId, this.Cancellation);

				// get Culture code
				this.HPSession.Culture = getPromptResult.languageCode;

				// GetPrePromptResult
				if (!await this.HPSession.HPDevice.InitCardReaderIfNecessary(this.Cancellation) && this.HPSession.WesInstance.AuthCardEnabled)
				{
					prePromptResult.ResultCode = HPSoapMessageBuilder.PrePromptResultCode.Failed;
					prePromptResult.FailureMessage = "Waiting card reader initilization";
				}
				else if (this.HPSession.UserToken != null && !string.IsNullOrEmpty(authContextId) && await this.HPSession.HPDevice.IsAuthContextReserved(authContextId, this.Cancellation))
				{
					// A user is already logged in and the context is reserved, so credentials go
					// back without prompting.
					prePromptResult.ResultCode = HPSoapMessageBuilder.PrePromptResultCode.Succeeded;
					prePromptResult.AuthenticationInfo = BuildAuthenticationInfo();
				}
				else
				{
					// No user yet, so the device is told to go on.
					prePromptResult.ResultCode = HPSoapMessageBuilder.PrePromptResultCode.Continued;
				}
			}
			else
			{
				prePromptResult.ResultCode = HPSoapMessageBuilder.PrePromptResultCode.Failed;
			}

			// Runs on every path, including a mismatched serverContextId.
			this.HPSession.LoginInitiate();

			var soapResult = HPSoapMessageBuilder.GetPrePromptResult(messageId, prePromptResult);
			return Soap12(soapResult.SoapMessageBuilder);
		}

		[WebMethod(RequestName = "GetPostPromptResult", SoapAction = "http://www.hp.com/schemas/imaging/OXPd/service/authenticationagent/2013/03/01/IAuthenticationAgentService/GetPostPromptResult", Template = "~/2.1/AuthenticationAgent/{queueId}")]
		public DspResult GetPostPromptResult(string queueId)
		{
			dynamic getPromptResult = this.SoapRequest.Body.GetPostPromptResult;
			string serverContextId = getPromptResult.serverContextId;
			string messageId = this.SoapRequest.Header.MessageID;

			var postPromptResult = new HPSoapMessageBuilder.PostPromptResult();

			if (string.Equals(serverContextId, "WATCHDOC", StringComparison.InvariantCultureIgnoreCase))
			{
				// A null LoginCanceled counts as not canceled.
				if (this.HPSession.LoginCanceled.GetValueOrDefault(false))
				{
					postPromptResult.ResultCode = HPSoapMessageBuilder.PostPromptResultCode.Canceled;
				}
				else
				{
					// BuildAuthenticationInfo is called even on Failed; with no user token it
					// holds only AuthenticationType Other.
					postPromptResult.ResultCode = (this.HPSession.UserToken != null ? HPSoapMessageBuilder.PostPromptResultCode.Succeeded : HPSoapMessageBuilder.PostPromptResultCode.Failed);
					postPromptResult.AuthenticationInfo = BuildAuthenticationInfo();
					this.HPSession.Culture = getPromptResult.languageCode;
					// The cast gives the argument a static string type. The returned task is not
					// awaited, so the reply is built without waiting for the reservation.
					this.HPSession.HPDevice.ReserveAuthContextId((string)getPromptResult.authenticationContextId, this.Cancellation);
				}
			}
			else
			{
				postPromptResult.ResultCode = HPSoapMessageBuilder.PostPromptResultCode.Failed;
			}

			var soapResult = HPSoapMessageBuilder.GetPostPromptResult(messageId, postPromptResult);
			return Soap12(soapResult.SoapMessageBuilder);
		}

		[WebMethod(RequestName = "SignOutNotification", SoapAction = "http://www.hp.com/schemas/imaging/OXPd/service/authenticationagent/2013/03/01/IAuthenticationAgentService/SignOutNotification", Template = "~/2.1/AuthenticationAgent/{queueId}")]
		public async Task<DspResult> SignOutNotification(string queueId)
		{
			// The session ends first, whatever the request body holds.
			await this.HPSession.EndCurrentSessionAsync(this.Cancellation);

			//NOTE: may be null
			var authContextId = this.SoapRequest.Body.SignOutNotification.authenticationContextId;

			// The context is released only when the device sent a non-empty id.
			if (!string.IsNullOrEmpty(authContextId))
            {
				await this.HPSession.HPDevice.ReleaseAuthContext(authContextId, this.Cancellation);
			}

			return DspResult.Success;
		}

		/// <summary>
		/// Starts from an empty info with AuthenticationType Other and fills user fields only when
		/// the session has a user token.
		/// </summary>
		private HPSoapMessageBuilder.AuthenticationInfo BuildAuthenticationInfo()
		{
			var info = new HPSoapMessageBuilder.AuthenticationInfo { AuthenticatedUserInfo = new HPSoapMessageBuilder.AuthenticatedUserInfo { AuthenticationType = HPSoapMessageBuilder.AuthenticationType.Other } };

			if (this.HPSession.UserToken != null)
			{
				string domain, userName, password;
				string homePathKeyName = null;
				string homePath = this.HPSession.UserToken.HomeFolder;

				// Scan folder management
				if (this.HPSession.WesInstance.ConfigNode.GetBoolean("device/scan2folder/@enabled", false))
				{
					domain = this.HPSession.WesInstance.ConfigNode.GetString("device/scan2folder/domain", null);
					userName = this.HPSession.WesInstance.ConfigNode.GetString("device/scan2folder/login", null);
					password = this.HPSession.WesInstance.ConfigNode.GetEncryptedString(this.Watchdoc.SecureConfig, "device/scan2folder/password", null);
					homePathKeyName = this.HPSession.WesInstance.ConfigNode.GetString("device/scan2folder/key", "homeDirectory");

					// Sub path
					var subPath = this.HPSession.WesInstance.ConfigNode.GetString("device/scan2folder/subPath", null);
					if (!string.IsNullOrEmpty(subPath))
					{
						if (subPath.StartsWith("/", StringComparison.Ordinal))
						{
							subPath = subPath.Substring(1);
						}
						homePath = Path.Combine(homePath, subPath);
					}
				}
				else
				{
					// The device does not support - into domain, if present, we substitute the domain name as in Watchdoc
					domain = this.HPSession.UserToken.Domain;
					// Only matches after the first character. Example: "CORP-EU" has '-' at index
					// 4, so it is replaced by the upper-cased OEM name.
					if (domain.IndexOf("-", StringComparison.Ordinal) > 0 || domain.IndexOf("_", StringComparison.Ordinal) > 0 || domain.IndexOf(" ", StringComparison.Ordinal) > 0)
					{
						if (Sioux.IsWarning)
							Sioux.Warning("Queue[" + this.HPSession.QueueId + "] cannot give domain[" + domain + "] to HP device, illegal chars detected. Using '" + Renvolia.Oem.Watchdoc.Name.ToUpperInvariant() + "' instead...");

						domain = Renvolia.Oem.Watchdoc.Name.ToUpperInvariant();
					}
					userName = this.HPSession.UserToken.Name;
					password = this.HPSession.UserToken.Password;
				}

				info.AuthenticatedUserInfo.UserName = userName;
				info.AuthenticatedUserInfo.FullyQualifiedUserName = this.HPSession.UserToken.Account;
				info.AuthenticatedUserInfo.DisplayName = this.HPSession.UserToken.FullName;
				info.AuthenticatedUserInfo.SidString = this.HPSession.UserToken.Name;  // Used to fill logging page and default account for unknown users
				info.AuthenticatedUserInfo.UserDomain = domain;
				info.AuthenticatedUserInfo.EmailAddress = this.HPSession.UserToken.EMail;
				info.Password = password;

				// An empty home path leaves both fields unset. The key-value pair is added only in
				// scan-to-folder mode, since homePathKeyName stays null otherwise.
				if (!string.IsNullOrEmpty(homePath))
				{
					info.AuthenticatedUserInfo.HomeFolderPath = homePath;
					if (!string.IsNullOrEmpty(homePathKeyName))
					{
						info.AuthenticatedUserInfo.KeyValuePairs.Add(new ValueTuple<string, string>(homePathKeyName, homePath));
					}
				}

			}
			return info;
		}
	}

}
