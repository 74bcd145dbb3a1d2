/*
 * Reads a report's layout and export flags from its Params and sets up the Razor engine that
 * renders report templates. Each flag method calls Report.Params.Get with one of the key
 * constants, so it returns whatever is stored under that key. ConfigureReportRazorEngine makes a
 * template lookup resolve to "~/" plus the template name, loads the template text through the
 * given content provider, and trims the imported namespaces to those a report page can compile
 * with.
 */
namespace Renvolia.Watchdoc.Reporting
{
	using System.Collections.Generic;
	using System.IO;
	using System.Security.Principal;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.IO;
	using Renvolia.Monitoring.Reporting;
	using Renvolia.Security;
	using Renvolia.Tools;
	using Renvolia.Text;
	using Renvolia.Globalization;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Templating.Razor;

	public class ReportBuilder : IReportBuilder
	{
		public const string IS_LANDSCAPE = "IsLandscape"; //DEMO-219
		public const string COST = "Cost";
		public const string CAN_BE_EXPORT_IN_CSV = "CanBeExportInCsv"; //DEMO-292
		public const string CAN_BE_EXPORT_IN_PDF = "CanBeExportInPdf"; //DEMO-761
		public const string TEMPLATES = "Renvolia.Monitoring.Reporting.Templates";

		public bool IsLandscape()
		{
			return Report.Params.Get<bool>(IS_LANDSCAPE);
		}

		public bool CanBeExportInPdf()
		{
			return Report.Params.Get<bool>(CAN_BE_EXPORT_IN_PDF);
		}

		public bool CanBeExportInCsv()
		{
			return Report.Params.Get<bool>(CAN_BE_EXPORT_IN_CSV);
		}

		public int Cost()
		{
			return Report.Params.Get<int>(COST);
		}

		public ReportBuilder(IReport report)
		{
			// Rejects a null report, so the flag methods can read Report.Params without their own
			// null check.
			Contract.NotNull(report, nameof(report));

			Report = report;
		}

		public IReport Report { get; }

		public static RazorEngine ConfigureReportRazorEngine(IDspContentProvider provider)
		{
			var engine = new RazorEngine()
			{
				TemplateTypeName = "Renvolia.Web.Views.RazorReportPage"
			};
			engine.Finder = (lookup, ct) =>
			{
				return lookup.Accept("~/" + lookup.Name);
			};
			engine.Resolver = (name, path, ct) =>
			{
				var file = provider.GetContent(path, ct);
				// A missing file yields null rather than a reader, leaving the not-found case to
				// the engine.
				if (file == null) return null;
				// The reader wraps the opened stream, so disposing the reader closes the stream.
				return new StreamReader(file.Open(ct));
			};

			// by default RazorEngine imports lots of Asp.NET MVC stuff, which won't compile without the correct context.
			engine.Namespaces.Remove("Renvolia.Web.Mvc");
			engine.Namespaces.Remove("Renvolia.Web.Mvc.Razor");
			engine.Namespaces.Add(typeof(Renvolia.Web.Views.RazorReportPage).Namespace);

			return engine;
		}
	}
}
