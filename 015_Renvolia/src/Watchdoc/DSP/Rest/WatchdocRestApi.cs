/*
 * Builds the Watchdoc REST web application and finds it again later. CreateHandler creates an MVC
 * application under AppId, registers the REST, print, telemetry, file, driver and graph
 * controllers, and installs HTTP header authentication. That authentication accepts only a fixed
 * table of user name and password pairs. The URL helpers look the application up again by AppId
 * through the context's web services, so they return null until such an application is registered
 * and an HTTP server exists. The internal helpers give controllers ready-made HTTP error results,
 * the one accepted version check and XML builders.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Runtime;
using Renvolia.Serialization;
using Renvolia.Serialization.Xml;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.API;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Authentication;
using Renvolia.Web.Hosting.Authentication.Headers;
using Renvolia.Web.Hosting.Authentication.Headers.Packages;
using Renvolia.Web.Mvc;
using NodaTime.TimeZones;

namespace Renvolia.Watchdoc.DSP.Rest
{
	public static class WatchdocRestApi
	{

		#region constants

		public static readonly string Version10 = "1.0";
		// ReSharper disable once InconsistentNaming
		public static readonly string DefaultApplicationPath = "/api/";
		// ReSharper disable once InconsistentNaming
		public static readonly string AppId = "WatchdocRestApi";

		#endregion

		[CanBeNull]
		public static string GetApiUrl([NotNull] WatchdocContext context)
		{
			// Each guard returns null rather than throwing, so callers must handle null whenever
			// the HTTP server, the web services or the AppId application is missing.
			if (!(context.HttpServer is { } httpServer)) return null;
			if (!(context.WebServices is { } services)) return null;
			if (!(services.FindApplication(AppId) is { } app)) return null;
			return httpServer.GetExternalUrl(app.ApplicationPath);
		}

		[CanBeNull]
		public static string GetEndpointExternalUrl([NotNull] WatchdocContext context, [NotNull] string controllerName, [NotNull] string actionName, IDictionary<string, object> routeValues = null)
		{
			if (!(context.HttpServer is { } httpServer)) return null;
			if (!(context.WebServices is { } services)) return null;
			if (!(services.FindApplication(AppId) is { } app)) return null;
			// Only an MvcApplication can generate action URLs. An application of another type
			// registered under AppId also yields null.
			if (!(app is MvcApplication mvc)) return null;

			string url = mvc.GenerateActionUrl(actionName, controllerName, routeValues);

			// GenerateActionUrl returns a server-relative path, and GetExternalUrl turns it into
			// the externally reachable address. GetRelativeUrl below stops before this step.
			return httpServer.GetExternalUrl(url);
		}

		[CanBeNull]
		public static string GetRelativeUrl([NotNull] WatchdocContext context, [NotNull] string controllerName, [NotNull] string actionName, IDictionary<string, object> routeValues = null)
		{
			if (!(context.HttpServer is { } httpServer)) return null;
			if (!(context.WebServices is { } services)) return null;
			if (!(services.FindApplication(AppId) is { } app)) return null;
			if (!(app is MvcApplication mvc)) return null;

			return mvc.GenerateActionUrl(actionName, controllerName, routeValues);
		}

		public static MvcApplication CreateHandler([NotNull] WatchdocContext context, string appPath = null)
		{
			//note: it is REQUIRED that we have a SERVICE PROVIDER per DSP application to be able to load the session store service only once.
			var services = context.GetServices().BuildServiceProvider();

			// Only null falls back to "/api/". An empty string passes through unchanged because
			// ??= tests for null alone.
			appPath ??= DefaultApplicationPath;

			// AppId is the key the URL helpers above use to find this application, so changing it
			// breaks them.
			var mvcApp = new MvcApplication(AppId, appPath, null, null, services);

			mvcApp.Dispatcher.RegisterController<RestServicesController>();
			mvcApp.Dispatcher.RegisterController<RestApi10Controller>();
			mvcApp.Dispatcher.RegisterController<RestApi11Controller>();
			mvcApp.Dispatcher.RegisterController<RestApi20Controller>();
			mvcApp.Dispatcher.RegisterController<RestApi21Controller>();
			mvcApp.Dispatcher.RegisterController<RestTelemetryController>();
			mvcApp.Dispatcher.RegisterController<PrintClientController>();
			mvcApp.Dispatcher.RegisterController<PlugAndPrintController>();
			mvcApp.Dispatcher.RegisterController<PrintApiController10>();
			mvcApp.Dispatcher.RegisterController<FilesController>();
			mvcApp.Dispatcher.RegisterController<DriverController>();
			mvcApp.Dispatcher.RegisterController<SpoolMonitor.API.GraphApi._10.GraphApi10Controller>();

			mvcApp.UseHttpHeaderAuthentication(o =>
			{
				o.Events = new HttpHeaderAuthenticationEvents
				{
					OnValidateIdentity = (ctx, ct) =>
					{
						// Requests without a ticket, or whose identity is not a
						// UserNamePasswordIdentity, are rejected before any name is checked.
						if (ctx.Ticket == null)
						{
							// no ticket, can't do anything
							ctx.Rejected();
							return Task.CompletedTask;
						}

						var identity = ctx.Ticket.Identity as UserNamePasswordIdentity;
						if (identity == null)
						{
							ctx.Rejected();
							return Task.CompletedTask;
						}

						bool loggedIn = false;

						// The user name is matched case-insensitively, but the password comparison
						// is ordinal and case-sensitive. For example, "uca" reaches the "UCA"
						// case, yet its password must match exactly. A name not listed falls
						// through with loggedIn still false.
						switch (identity.Name.ToUpperInvariant())
						{
							case "ARD_PMV_ADMIN":
							{
								if (string.CompareOrdinal(identity.Password, "<ARD_PMV_ADMIN_PASSWORD>") == 0)
								{
									loggedIn = true;
								}
								break;
							}

							case "RALVAZA_PMV":
							{
								if (string.CompareOrdinal(identity.Password, "<RALVAZA_PMV_PASSWORD>") == 0)
								{
									loggedIn = true;
								}
								break;
							}
							case "OBNOVEX_PMV":
							{
								if (string.CompareOrdinal(identity.Password, "<OBNOVEX_PMV_PASSWORD>") == 0)
								{
									loggedIn = true;
								}
								break;
							}
							
							case "TORSAVEX_PMV":
							{
								if (string.CompareOrdinal(identity.Password, "<TORSAVEX_PMV_PASSWORD>") == 0)
								{
									loggedIn = true;
								}
								break;
							}

							case "SUPERVISION_ADMIN":
							{
								if (string.CompareOrdinal(identity.Password, "<SUPERVISION_ADMIN_PASSWORD>") == 0)
								{
									loggedIn = true;
								}
								break;
							}

							case "UCA":
							{
								if (string.CompareOrdinal(identity.Password, "<UCA_PASSWORD>") == 0)
								{
									loggedIn = true;
								}
								break;
							}

						}

						// Every path through the callback ends with exactly one call, to either
						// Validated or Rejected.
						if (loggedIn)
							ctx.Validated();
						else
							ctx.Rejected();

						return Task.CompletedTask;
					}
				};

				// add the supported authentication schemes
				o.Packages.Add(new HttpPlainSchemePackage());
				// Both the plain and the Basic header schemes are accepted. Whatever identity they
				// produce goes through the validation callback above.
				o.Packages.Add(new HttpBasicSchemePackage());
			});

			return mvcApp;
		}

		#region New DSP API Helpers

		/// <summary>
		/// Shared static writer that emits an explicit UTF-8 XML declaration. OpenCleanBuilder
		/// draws from it, while OpenCrystalBuilder uses CrystalAWD's builder instead.
		/// </summary>
		internal static readonly CrystalXmlWriter s_writer = new CrystalXmlWriter(null, null, null, null, "<?xml version=\"1.0\" encoding=\"utf-8\"?>", false);

		internal static DspResult FailUnAuthorized()
		{
			return DspResult.AsHttp(HttpStatusCode.Unauthorized, "Invalid password");
		}

		/// <summary>
		/// A version mismatch is reported as 400 Bad Request, not 501.
		/// </summary>
		internal static DspResult FailVersionNotSupported()
		{
			return DspResult.AsHttp(HttpStatusCode.BadRequest, "Version not supported");
		}

		internal static DspResult FailNotImplemented()
		{
			return DspResult.AsHttp(HttpStatusCode.NotImplemented, "Not implemented");
		}

		internal static DspResult FailNotSupported()
		{
			// Uses the same 501 status as FailNotImplemented, and only the message text differs.
			return DspResult.AsHttp(HttpStatusCode.NotImplemented, "Not supported");
		}

		internal static bool IsSupportedVersion(string version)
		{
			// Ordinal equality accepts only the exact string "1.0". Values such as "1.00", " 1.0"
			// or null fail.
			return string.Equals(version, WatchdocRestApi.Version10, StringComparison.Ordinal);
		}

		internal static CrystalXmlBuilder OpenCleanBuilder()
		{
			return s_writer.OpenBuilder();
		}

		internal static CrystalXmlBuilder OpenCrystalBuilder()
		{
			return CrystalAWD.Builder.OpenBuilder();
		}

		#endregion

	}

}
