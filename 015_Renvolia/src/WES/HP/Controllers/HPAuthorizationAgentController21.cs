/*
 * Answers the device's SOAP authorization-agent calls for one queue. AuthorizeUser takes the user
 * name from the request body and tries to log it in. If that fails, it uses the queue's anonymous
 * token instead. The token's rights become a permission set, which is returned as a SOAP 1.2 reply
 * tagged with the request's message ID. ChangeNotification only acknowledges the call.
 */
using System;
using System.Threading.Tasks;

using Renvolia.Serialization.Xml;

using Renvolia.Authentication;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.HP.Controllers;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;

namespace Renvolia.WES.HP.Controllers
{
	/// <summary>HPAuthorizationAgent Controller v2.1</summary>
	/// <remarks>
	/// - http://h10025.www1.hp.com/ewfrf/wc/document?sp4ts.oid=4208878&docname=c04656283&cc=us&lc=en&dlc=en&jumpid=ex_r2858_usen_c-001_title_r0001#o1
	/// </remarks>
	[WebService("~/2.1/AuthorizationAgent", true, ServiceName = "HPAuthorization21")]
	public class HPAuthorizationAgentController21 : HPSoapWebServiceBase
	{

		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("WESHP", "HPAuthorizationAgentController21");

		/// <summary>Initializes a new instance of the <see cref="HPAuthorizationAgentController21"/> class.</summary>
		public HPAuthorizationAgentController21(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		[WebMethod(RequestName = "AuthorizeUser", SoapAction = "http://www.hp.com/schemas/imaging/OXPd/service/authorizationagent/2013/03/01/IAuthorizationAgentService/AuthorizeUser", Template = "~/2.1/AuthorizationAgent/{queueId}")]
		public async Task<DspResult> AuthorizeUser(string queueId)
		{
			// The body is read dynamically, so a missing element in this path only fails at run
			// time.
			dynamic userInfo = this.SoapRequest.Body.AuthorizeUser.userAuthorizationData.authenticatedUserInfo;

			// The message ID is passed to the reply builder so the reply refers to this request.
			string messageId = this.SoapRequest.Header.MessageID;
			string username = userInfo.userName;

			// Only the user name and the caller's remote address are passed; the two other
			// arguments are null.
			var result = await HPSession.TryLoginUser(LoginMode.login, username, null, null, this.Request.RemoteAddress, this.Cancellation);

			Token token;
			string loginMessage;
			if (!result.IsSuccess(out token, out loginMessage))
			{ // Failure
				// A failed login still gets a reply, built from the anonymous token's rights
				// rather than an error.
				token = await HPSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);
			}

			var rights = HPSession.ComputeUserRights(token);
			var permissions = await HPPermissionSetBuilder.ComputeUserPermissionSet(rights, HPSession.HPDevice, HPSession.Culture, this.Cancellation);
			var cmd = HPSoapMessageBuilder.AuthorizeUser(messageId, new HPSoapMessageBuilder.UserAuthorizationResult() { UserPermissionSet = permissions });

			return this.Soap12(cmd.SoapMessageBuilder);
		}

		[WebMethod(RequestName="ChangeNotificationResult", SoapAction = "http://www.hp.com/schemas/imaging/OXPd/service/authorizationagent/2013/03/01/IAuthorizationAgentService/ChangeNotification", Template = "~/2.1/AuthorizationAgent/{queueId}")]
		public DspResult ChangeNotification(string queueId)
		{
			// The body and queueId are ignored; every call returns success.
			return DspResult.Success;
		}

	}
}
