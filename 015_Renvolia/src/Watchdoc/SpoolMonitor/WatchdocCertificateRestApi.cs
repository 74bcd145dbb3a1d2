/*
 * Builds the MVC application that hosts the certificate REST API. It registers the 1.0 controller
 * and installs header authentication limited to the certificate scheme package. Each client
 * certificate is checked against the server's root certificate, and certificates whose ACL
 * extension grants CAN_SEE_PASSWORD receive the claim the controller checks before revealing
 * passwords. GetApiUrl resolves the external URL of the registered application and yields null
 * when the server, the web services or the application are missing.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Net;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading.Tasks;
	using Renvolia.Web.Hosting;
	using Renvolia.Diagnostics;
	using System.Security.Claims;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Injection;
	using Renvolia.Serialization.Json;
	using Renvolia.Web.Hosting.Authentication;
	using Renvolia.Web.Hosting.Authentication.Certificates;
	using Renvolia.Web.Hosting.Authentication.Headers;
	using Renvolia.Web.Hosting.Authentication.Headers.Packages;
	using Renvolia.Security.Certificates;
	using Renvolia.Watchdoc.SpoolMonitor.Certificates;
	using Renvolia.Web.Mvc;

	public static class WatchdocCertificateRestApi
	{

		public static readonly string Version10 = "1.0";

		public static readonly string DefaultApplicationPath = "/restapi/";

		public static readonly string AppId = nameof(WatchdocCertificateRestApi);

		public static string GetApiUrl(WatchdocContext context)
		{
			var server = context.HttpServer;
			if (server is null) return null;

			var services = context.WebServices;
			if (services is null) return null;

			var app = services.FindApplication(AppId);
			if (app is null) return null;

			return server.GetExternalUrl(app.ApplicationPath);

		}

		public static MvcApplication CreateHandler(WatchdocContext context, string appPath = null)
		{
			var services = context.GetServices().BuildServiceProvider();

			// A null path falls back to "/restapi/"; an empty string is kept as given.
			if (appPath is null) appPath = DefaultApplicationPath;
			var app = new MvcApplication(
				AppId,
				appPath,
				null,
				null,
				services,
				contentProvider: null
			);

			app.Dispatcher.RegisterController<CertificateRestApi10Controller>();

			app.UseHttpHeaderAuthentication(option =>
			{
				option.Events = new HttpHeaderAuthenticationEvents()
				{
					OnValidateIdentity = (ctx, ct) =>
					{
						try
						{
							Contract.NotNull(ctx.Ticket, "ctx.Ticket");
							// An identity that is not certificate-based gives null here, so the
							// next access to it throws and the catch rejects the request.
							var identity = ctx.Ticket.Identity as X509CertificateIdentity;

							// The collection holds only the server root certificate, and it is
							// passed for both collection arguments of the validity check.
							X509Certificate2Collection collection = new X509Certificate2Collection();
							collection.Add(context.Server.GetRootCertificate());

							// Any chain status other than NoError throws, which the catch below
							// turns into a rejection.
							if (CertificateHelper.CheckCertificateIsValid(identity.Certificate, collection, collection, DateTime.Now) != X509ChainStatusFlags.NoError)
							{
								throw new CryptographicException("The remote certificate '" + identity.Certificate.Thumbprint + "' is not validated by the CA '" + collection[0].Thumbprint + "'");
							}

							// An absent extension adds no claim but still lets the certificate be
							// validated.
							var extension = identity.Certificate.Extensions["1.3.6.1.4.1.31896.3.1.1"];

							if (extension != null)
							{
								var attributes = ServerCertificateAttributes.FromAclAttributeExtension(extension);
								// The value is compared case-insensitively, so "TRUE" and "true"
								// both grant the claim.
								if (attributes.TryGetValue("CAN_SEE_PASSWORD", out var canSeePawword) && String.Equals(canSeePawword.ToString(), "true", StringComparison.InvariantCultureIgnoreCase))
								{
                                    identity.AddClaim(new Claim(ACLClaims.CanSeePasswordClaim, "true"));
								}
							}

							ctx.Validated();
						}
						catch (Exception)
						{
							// Every exception, whether from the contract check, the chain check or
							// attribute parsing, ends in rejection; the returned task is already
							// complete in both paths.
							ctx.Rejected();
						}

						return Task.CompletedTask;
					}
				};
				// We want to authenticate by certificate only
				option.Packages.Add(new HttpCertificateSchemePackage());
			});

			return app;
		}

		internal static DspResult FailUnAuthorized() => DspResult.AsHttp(HttpStatusCode.Unauthorized, "Invalid certificate");

		internal static DspResult FailVersionNotSupported() => DspResult.AsHttp(HttpStatusCode.BadRequest, "Version not supported");
		internal static DspResult FailNotImplemented() => DspResult.AsHttp(HttpStatusCode.NotImplemented, "Not implemented");
		internal static DspResult FailNotSupported() => DspResult.AsHttp(HttpStatusCode.NotImplemented, "Not supported");

		/// <summary>
		/// Only the exact string "1.0" is accepted; "1.00" or "v1.0" are not.
		/// </summary>
		internal static bool IsSupportedVersion(string version)
		{
			return version == Version10;
		}

	}
}
