/*
 * Serves a certificate-secured HTTP API under /1.0 with a ping, a read of one configuration
 * fragment chosen by XPath, and a write that replaces the service configuration with the posted
 * body. The read returns the XML of the selected node. When that node holds password-typed
 * elements, they are run through the secure-config decipher call only for callers holding the
 * can-see-password claim set to "true". Failures come back as result objects rather than escaping
 * the actions.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Security.Claims;
	using System.Text;
	using Renvolia.Diagnostics;
	using Renvolia.Security.Certificates;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Authentication;
	using Renvolia.Configuration;
	using System.Net;
	using System.IO;
	using Renvolia.Watchdoc.SpoolMonitor.Certificates;
	using Renvolia.Web.Hosting.Authentication.Certificates;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Mvc.Security;
	using Renvolia.Web.Hosting.Authentication.Headers;

	[MvcSecurity(MvcSecurityMode.Required)]
	public sealed class CertificateRestApi10Controller : ApiController
	{

		private static readonly SiouxSink Sioux = new SiouxSink("CertificateRestApi10", nameof(CertificateRestApi10Controller));

		private WatchdocContext Watchdoc { get; }

		public CertificateRestApi10Controller(WatchdocContext watchdoc)
		{
			this.Watchdoc = watchdoc;
		}

		#region GET /1.0 ...

		[HttpGet("~/1.0/ping")]
		public DspResult Ping() => Success();

		#endregion

		#region Configuration...

		[HttpGet("~/1.0/config/{xpath}", Extensions = new[]{ ".xml", ".json" })]
		public DspResult GetConfiguration(string xpath)
		{
			try
			{
				var node = Config.SelectSingleNode(xpath);
				// An XPath that matches nothing gives a 204 NoContent failure instead of an empty
				// XML document.
				if (node == null) return Failed(HttpStatusCode.NoContent, $"There was nothing at the path '{xpath}'");

				// Matches every descendant element carrying the attribute type="password", at any
				// depth below the selected node.
				var passwordNodes = node.SelectNodes(".//*[@type=\"password\"]");

				if (passwordNodes != null && passwordNodes.Count > 0)
				{
					// This claim is added during certificate validation in
					// WatchdocCertificateRestApi, only when the certificate's ACL extension sets
					// CAN_SEE_PASSWORD to true.
					if(User.HasClaim(claim => claim.Type == ACLClaims.CanSeePasswordClaim && claim.Value == "true"))
					{
						node = Watchdoc.SecureConfig.GetDescendantsPasswordDecipheredNode(node, true);
					}
				}

				// Without the claim, the node is serialized exactly as selected.
				return new DspXmlResult(node.OuterXml);
			}
			catch (Exception ex)
			{
				return new DspExceptionResult(ex);
			}
		}

		[HttpPost("~/1.0/config/{xpath}", Extensions = new[] { ".xml", ".json" })]
		public DspResult SetConfiguration(string xpath)
		{
			try
			{
				string body = Request.GetBodyAsText(System.Text.Encoding.UTF8);
				// A null or empty body is rejected with 400 before any token is built or
				// configuration touched.
				if (string.IsNullOrEmpty(body))
				{
					return Failed(HttpStatusCode.BadRequest, "Missing the configuration");
				}

				if (Sioux.IsInfo) Sioux.Info("SetConfiguration() by " + User.Identity.Name);
				// The token records a fixed account label, the certificate identity's name and the
				// caller's remote address for the configuration change.
				Renvolia.Authentication.Token token = Renvolia.Authentication.Token.Create();
				token.Account = "X.509 Certificate";
				token.FullName = User.Identity.Name;
				token.IP = Request.RemoteAddress;
				Watchdoc.SetServiceConfig(token, body);
				return Success();
			}
			catch (Exception ex)
			{
				// Every failure here, including one thrown by SetServiceConfig itself, is reported
				// as an ArgumentException on Request.Body, with the original exception kept as its
				// inner exception.
				return new DspExceptionResult(new ArgumentException("Données xml invalides: " + ex.Message, "Request.Body", ex));
			}
		}
		#endregion
	}
}
