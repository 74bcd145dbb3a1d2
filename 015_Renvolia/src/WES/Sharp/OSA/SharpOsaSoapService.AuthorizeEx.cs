/*
 * Answers the AuthorizeEx SOAP call: it loads the OSA preferences, takes the account id from the
 * request, looks up that account's limits node and writes it as the response body.
 */
namespace Renvolia.WES.Sharp.OSA
{
	#region Using Directives

	using System;
	using System.Xml;
	using System.Threading.Tasks;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics;
	using Renvolia.Serialization.Json;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Soap;

	#endregion

	public partial class SharpOsaSoapService : SoapWebService
	{

		#region OSA Web Methods -------------------------------------

		/// <summary>
		/// Authorize login and password of a user
		/// </summary>
		[WebMethod(RequestName = "AuthorizeEx")]
		public async Task<DspResult> AuthorizeEx()
		{
			// A null OsaJsonDb falls back to an already completed null task, so the check below
			// throws instead of the code awaiting a null task.
			var prefs = await (OsaSession.OsaJsonDb?.GetOsaPrefs(Cancellation) ?? Task.FromResult<OsaPreferences>(null!)) ;
			if (prefs == null) throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");

			if (prefs.LimitsNode == null)
				return ServerFault("Workflow error.", "Please reboot the device.");

			int accountId = SoapRequest.Method.UserInfo.AccountId;
			// Zero means no usable account id was read, so the raw node text is logged before the
			// client fault is returned.
			if (accountId == 0)
			{
				string? s = SoapRequest.Method.Arg.UserInfo.AccountId;
				if (Sioux.IsError) Sioux.Error("Wrong value in account-id node : '" + s + "'.");
				return ClientFault("Account-Id node is missing or Wrong value");
			}

			XmlNode? node = await UserLimits(accountId, Cancellation).ConfigureAwait(false);

			if (node == null) return ServerFault("Missing session information for id " + accountId);

			// create the response
			BeginResponse();
			// The node is written between BeginResponse and EndResponse, before Soap() returns the
			// result.
			SoapResponse.Body.WriteXml(node);
			EndResponse();

			return Soap();
		}

		#endregion

	}

}
