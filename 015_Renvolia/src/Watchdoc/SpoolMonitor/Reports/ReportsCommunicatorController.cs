/*
 * Serves two GET actions: one renders a per-user printing report, the other returns a configured
 * logo image. UserReport computes page-count decile thresholds over printed documents in the date
 * range, checks whether the default theme's custom logo file exists, and picks the first
 * non-secure HTTP endpoint for an external URL. It then resolves the user through a
 * ReportsCommunicatorEngine taken from the service provider, asks the reports communicator for a
 * model and fills in the remaining fields. CustomLogo reads the same configured path and returns
 * the file's bytes. The view name comes from a replaceable strategy object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using System.Net;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.SpoolMonitor.Reports.Models;
using Renvolia.Globalization.Wml;

namespace Renvolia.Watchdoc.SpoolMonitor.Reports
{
	[MvcController(ControllerName = "Reports", VirtualPath = "~/")]
	public class ReportsCommunicatorController : MvcWebController
    {
		private static readonly SiouxSink Sioux = new SiouxSink("Reports", "ReportsCommunicatorController");

		#region Constructors

		public ReportsCommunicatorController([NotNull] WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
		}

		#endregion

		#region Public Properties

		/// <summary>Access to global configuration parameters</summary>
		protected WatchdocContext Watchdoc { get; }

		/// <summary>
		/// Shared fallback for the ViewNamesGenerator getter, so assigning null to the property
		/// reverts to it.
		/// </summary>
		private static readonly ViewNamesGeneratorStrategy DefaultViewNamesGenerator = new ViewNamesGeneratorStrategy();
        protected ViewNamesGeneratorStrategy m_viewNamesGenerator;

		protected ViewNamesGeneratorStrategy ViewNamesGenerator
		{
			get { return m_viewNamesGenerator ?? DefaultViewNamesGenerator; }
			set { m_viewNamesGenerator = value; }
		}

		#endregion

		[HttpGet]
		public async Task<DspResult> UserReport(string domain, string user, string startDate, string endDate)
		{
			UserReportModel model = null;


			// Without a reports communicator the model stays null and the view is rendered with a
			// null model.
			if (this.Watchdoc.ReportsCommunicator != null)
			{
				Func<List<int>> calcDeciles	= () =>
				{
					var deciles = new List<int>();
					// Sums logical pages per domain and user over printed documents in [startDate,
					// endDate); NTILE(10) orders users by that sum ascending and splits them into
					// ten buckets. The dates go into the query as the raw strings.
					var query = this.Watchdoc.Statistics.SQLProxy.CreateSelectQuery("docDOMAIN, docUSER, SUM(docLPAGES) as lpages, ntile(10) over (order by SUM(docLPAGES) ASC) as tile", "documents")
						.AddWhereGE("docDATEOPERATION", startDate)
						.AddWhereLT("docDATEOPERATION", endDate)
						.AddWhereEQ("docPRINTED", 1)
						.GroupedBy("docDOMAIN, docUSER");
					// Takes the smallest total in each bucket, ordered by tile, so each entry is a
					// bucket's lower bound. For example, 20 users give two per tile and ten
					// thresholds; with fewer than ten users NTILE makes fewer tiles and the list
					// is shorter.
					var rawQuery = this.Watchdoc.Statistics.SQLProxy.CreateRawQuery("SELECT MIN(lpages) FROM (" + query.RawSql + ") data GROUP BY tile ORDER BY tile ASC");

					// CloseConnection closes the connection when the reader is disposed at the end
					// of the using block.
					using (var reader = this.Watchdoc.Statistics.SQLProxy.ExecuteReader(rawQuery, System.Data.CommandBehavior.CloseConnection))
					{
						if (reader.HasRows)
						{
							while (reader.Read())
							{
								deciles.Add(reader.GetInt32(0));
							}
						}
					}

					return deciles;
				};
				var deciles = calcDeciles();

				var hasLogo = false;
				// An empty default means no logo; hasLogo is true only when a path is set and the
				// file exists at request time, the same test CustomLogo makes.
				var customLogoPath = this.Watchdoc.ConfigNotifications.GetString("config/themes/theme[@id=\"default\"]/custom-logo-path", "");
				if (!String.IsNullOrEmpty(customLogoPath))
				{
					var logoFile = new FileInfo(customLogoPath);
					hasLogo = logoFile.Exists;
				}

				IDspServerEndPoint unsecureHttpEndpoint = null;
				// The first endpoint with Secure false wins; if every endpoint is secure, null is
				// passed to GetExternalUrl.
				foreach (var point in this.Watchdoc.HttpServer.EndPoints)
				{
					if(!point.Secure)
					{
						unsecureHttpEndpoint = point;
						break;
					}
				}

				var reportCommunicator = Renvolia.Injection.ServiceProviderExtensions.GetRequiredService<ReportsCommunicatorEngine>(this.Watchdoc.Provider);
				var infos = reportCommunicator.GetUserInfos(domain, user, null);
				if (infos == null)
				{
					// An unknown user throws rather than producing an empty report.
					throw new InvalidOperationException("Could not find user " + domain + "\\" + user);
				}
				if (String.IsNullOrEmpty(infos.Culture))
				{
					infos.Culture = WmlMessages.DefaultCultureCode;
				}

				// DateTime.Parse throws on text it cannot parse, after the decile query has
				// already run.
				model = await this.Watchdoc.ReportsCommunicator.GetUserReportModelAsync(		new List<UserModel>() { infos },
																								DateTime.Parse(startDate),
																								DateTime.Parse(endDate),
																								this.Cancellation);
				// These assignments overwrite whatever the communicator put in the same fields.
				model.Deciles					= deciles;
				model.Theme						= this.Watchdoc.Notifications.GetCurrentTheme();
				model.UrlWebClient				= this.Watchdoc.Notifications.UrlWebClient;
				model.UrlDspWeb					= this.Watchdoc.HttpServer.GetExternalUrl(this.Watchdoc.HttpServer.ServerName, "/dsp/", unsecureHttpEndpoint);
				model.HasCustomLogo				= hasLogo;
				model.AdminMail					= this.Watchdoc.Server.AdminMail;
				model.AdminPhone				= this.Watchdoc.Server.AdminPhone;
				model.User						= infos;
				model.CustomMessage				= string.Empty;
			}

			return this.View(ViewNamesGenerator.UserReport, model);
		}

		[HttpGet]
		public async Task<DspResult> CustomLogo()
		{
			// A missing path answers 204; 404 is kept for a configured path whose file does not
			// exist.
			var customLogoPath = this.Watchdoc.ConfigNotifications.GetString("config/themes/theme[@id=\"default\"]/custom-logo-path");
			if (String.IsNullOrEmpty(customLogoPath))
			{
				return new DspHttpResult(HttpStatusCode.NoContent, "No Content");
			}
			var logoFile = new FileInfo(customLogoPath);
			if (logoFile.Exists)
			{
				var stream = logoFile.OpenRead();
				var count = (int)stream.Length;
				var content = new byte[count];
				var readCount = stream.Read(content, 0, count);
				stream.Close();

				// The content type is chosen from the end of the file name, ignoring case; any
				// other ending is served as image/jpeg.
				if (logoFile.Name.EndsWith("png", StringComparison.OrdinalIgnoreCase))
				{
					return DspResult.AsBinary(content, "image/png");	
				}

				if (logoFile.Name.EndsWith("bmp", StringComparison.OrdinalIgnoreCase))
				{
					return DspResult.AsBinary(content, "image/bmp");
				}

				return DspResult.AsBinary(content, "image/jpeg");
			}
			return new DspHttpResult(HttpStatusCode.NotFound, "File not found");
		}

		#region Utility classes

		/// <summary>
		/// Subclasses can override UserReport to render a different view once an instance is
		/// assigned to ViewNamesGenerator.
		/// </summary>
		protected class ViewNamesGeneratorStrategy
		{
			public virtual string UserReport { get { return "UserReport"; } }
        }

		#endregion
    }
}
