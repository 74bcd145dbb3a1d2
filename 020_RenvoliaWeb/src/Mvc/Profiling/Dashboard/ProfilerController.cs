/*
 * Serves an embedded dashboard over the profiling reports held in ProfilerStorage.Memory.
 * CreateApplication builds a standalone MvcApplication whose content comes from embedded
 * resources, with profiling disabled and ~/Content mapped with a one-hour expiration. Data returns
 * one report as JSON and Report renders it as HTML. Both validate the id and let a non-local
 * caller see only reports recorded from its own remote address. List filters, sorts and pages the
 * stored reports into a ReportsListViewModel for the "List" view.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Profiling;

namespace Renvolia.Web.Mvc.Profiling.Dashboard
{
	/// <summary>Embeded dashboard for monitoring profiling data gathered with the Renvolia Web Profiler</summary>
	public class ProfilerController : MvcWebController
	{
		public static readonly string AppId = "DspWebProfiler";

		public static IDspWebApplication CreateApplication(string virtualPath = null)
		{
			var contentProvider = new EmbeddedResourceContentProvider("Renvolia.Web.Hosting.Mvc.Profiling", typeof(ProfilerController).Assembly);
			// When virtualPath is null, the dashboard is mounted under "/_profiler/".
			var app = new MvcApplication(AppId, virtualPath ?? "/_profiler/", null, null, null, contentProvider);
			app.ProfilingMode = DspProfilingMode.Disabled;
			app.Dispatcher.RegisterController<ProfilerController>();
			app.Dispatcher.MapFolder("~/Content", expiration: (content) => TimeSpan.FromHours(1));
			return app;
		}

		/// <summary>
		/// An id may contain only lowercase hex digits and hyphens, so uppercase hex such as "3F2A"
		/// is rejected before any storage lookup.
		/// </summary>
		private static Regex s_rxAllowedIds = new Regex("^[0-9a-f-]+$", RegexOptions.Compiled);

		/// <summary>
		/// Compares the remote host recorded with the report to the current caller's address,
		/// ignoring case.
		/// </summary>
		private bool IsFromSameRemote(ProfilingReport report)
		{
			return String.Equals(report.Context.Connection.RemoteHost, this.Request.RemoteAddress, StringComparison.OrdinalIgnoreCase);
		}

		[HttpGet("~/results/{id}", Extensions = new [] { ".json" })]
		public DspResult Data(string id)
		{
			// The checks run in this order: a missing id, then a badly formed id, then an unknown
			// report, then the access check for non-local callers.
			if (String.IsNullOrEmpty(id)) return MissingParameter("id");
			if (!s_rxAllowedIds.IsMatch(id)) return InvalidParameter("id");
			var report = ProfilerStorage.Memory.Retrieve(id);
			if (report == null) return NotFound();
			// RBAC ??
			if (!this.Request.IsLocal && !IsFromSameRemote(report)) return Forbidden();

			// The response is cached for one hour, keyed on the session date and on the session id
			// in quotes, which is the form an HTTP entity tag takes.
			SetCacheParameters(TimeSpan.FromHours(1), report.Session.Date, "\"" + report.Session.Id + "\"");

			return Json(report);
		}

		[HttpGet("~/reports")]
		public DspResult List(int start = 0, int count = 50, string sort = "-date", DateTime? last = null, DateTime? cutoff = null, string app = null, string uri = null, string host = null, string method = null, int? status = null)
		{
			// Negative values and a count above 500 are rejected. A count of 0 passes, and because
			// Take is then skipped, every matching report is returned.
			if (start < 0) return InvalidParameter(nameof(start), "Must be positive");
			if (count < 0) return InvalidParameter(nameof(count), "Must be positive");

			if (count > 500) return InvalidParameter(nameof(count), "Too big");

			var reports = ProfilerStorage.Memory.Reports; // type IQueryable<ProfilingReport>
			// For a non-local caller, host is always replaced by its own address, whatever it
			// passed, so it can list only its own reports.
			if (!this.Request.IsLocal) host = this.Request.RemoteAddress;
			if (!String.IsNullOrEmpty(host)) reports = reports.Where((report) => report.Context.Connection.RemoteHost == host);
			if (!String.IsNullOrEmpty(app)) reports = reports.Where((report) => report.Context.Application == app);
			if (!String.IsNullOrEmpty(uri)) reports = reports.Where((report) => report.Context.Request.Uri == uri);
			if (!String.IsNullOrEmpty(method)) reports = reports.Where((report) => report.Context.Request.Method == method);
			if (status != null) reports = reports.Where((report) => report.Context.Response.Status == status);

			// A leading "-" means descending order: "-uri" gives sortByDescending true and
			// sortByKey "uri". The switch matches on the full sort string, and any other value is
			// rejected.
			bool sortByDescending = sort.StartsWith("-", StringComparison.Ordinal);
			string sortByKey = sortByDescending ? sort.Substring(1) : sort;
			switch (sort)
			{
				case "date": reports = reports.OrderBy(report => report.Session.Date); break;
				case "-date": reports = reports.OrderByDescending(report => report.Session.Date); break;
				// Apart from date itself, each sort key uses the session date as a tiebreaker, in
				// the same direction.
				case "host": reports = reports.OrderBy(report => report.Context.Connection.RemoteHost).ThenBy(report => report.Session.Date); break;
				case "-host": reports = reports.OrderByDescending(report => report.Context.Connection.RemoteHost).ThenByDescending(report => report.Session.Date); break;
				case "uri": reports = reports.OrderBy(report => report.Context.Request.Uri).ThenBy(report => report.Session.Date); break;
				case "-uri": reports = reports.OrderByDescending(report => report.Context.Request.Uri).ThenByDescending(report => report.Session.Date); break;
				case "app": reports = reports.OrderBy(report => report.Context.Application).ThenBy(report => report.Session.Date); break;
				case "-app": reports = reports.OrderByDescending(report => report.Context.Application).ThenByDescending(report => report.Session.Date); break;
				case "method": reports = reports.OrderBy(report => report.Context.Request.Method).ThenBy(report => report.Session.Date); break;
				case "-method": reports = reports.OrderByDescending(report => report.Context.Request.Method).ThenByDescending(report => report.Session.Date); break;
				case "status": reports = reports.OrderBy(report => report.Context.Response.Status).ThenBy(report => report.Session.Date); break;
				case "-status": reports = reports.OrderByDescending(report => report.Context.Response.Status).ThenByDescending(report => report.Session.Date); break;
				case "sent": reports = reports.OrderBy(report => report.Context.Connection.BytesSent).ThenBy(report => report.Session.Date); break;
				case "-sent": reports = reports.OrderByDescending(report => report.Context.Connection.BytesSent).ThenByDescending(report => report.Session.Date); break;
				case "received": reports = reports.OrderBy(report => report.Context.Connection.BytesReceived).ThenBy(report => report.Session.Date); break;
				case "-received": reports = reports.OrderByDescending(report => report.Context.Connection.BytesReceived).ThenByDescending(report => report.Session.Date); break;
				case "time": reports = reports.OrderBy(report => report.Session.Duration).ThenBy(report => report.Session.Date); break;
				case "-time": reports = reports.OrderByDescending(report => report.Session.Duration).ThenByDescending(report => report.Session.Date); break;
				default: return InvalidParameter(nameof(sort), "Invalid sort order");
			}

			// Paging runs after filtering and sorting: start=100 with count=50 returns the 101st
			// to the 150th matching reports.
			if (start > 0) reports = reports.Skip(start);
			if (count > 0) reports = reports.Take(count);

			var list = reports.ToList(); // THIS executes the queryable;

			// stocker dans un view model
			var model = new ReportsListViewModel
			{
				Navigation = new ReportsListViewModel.NagivationModel
				{
					Start = start,
					Count = count,
					// sort
					SortKey = sort,
					SortBy = sortByKey,
					SortDescending = sortByDescending,
					//filter
					LastSeen = last ?? DateTime.Now,
					Cutoff = cutoff,
					Application = app,
					Uri = uri,
					Host = host,
					Method = method,
					Status = status,
				},
				Reports = list
			};

			return View("List", model);
		}

		[HttpGet("~/reports/{id}", Extensions = new [] { ".html" })]
		public DspResult Report(string id)
		{
			if (String.IsNullOrEmpty(id)) return MissingParameter("id");
			if (!s_rxAllowedIds.IsMatch(id)) return InvalidParameter("id");
			// This applies the same validation and access rules as Data, but renders the "Report"
			// view instead of returning JSON.
			var report = ProfilerStorage.Memory.Retrieve(id);
			if (report == null) return NotFound();
			// RBAC ??
			if (!this.Request.IsLocal && !IsFromSameRemote(report)) return Forbidden();

			SetCacheParameters(TimeSpan.FromHours(1), report.Session.Date, "\"" + report.Session.Id + "\"");

			return View("Report", report);
		}

	}

	public sealed class ReportsListViewModel
	{
		public NagivationModel Navigation { get; set; }

		public System.Collections.Generic.List<ProfilingReport> Reports { get; set; }

		public sealed class NagivationModel
		{
			public int Start { get; set; }

			public int Count { get; set; }

			public string SortKey { get; set; }

			public string SortBy { get; set; }

			public bool SortDescending { get; set; }

			public DateTime LastSeen { get; set; }

			public DateTime? Cutoff { get; set; }

			public string Application { get; set; }

			public string Uri { get; set; }

			public string Host { get; set; }

			public string Method { get; set; }

			public int? Status { get; set; }

		}
	}
}
