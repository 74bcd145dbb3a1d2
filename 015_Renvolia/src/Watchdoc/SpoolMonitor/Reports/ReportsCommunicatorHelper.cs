/*
 * Builds the Reports web application: an MVC application at the given path, using services from
 * the Watchdoc context, serving content embedded in this assembly and routing requests to
 * ReportsCommunicatorController.
 */
using System;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.Watchdoc.SpoolMonitor.Reports
{
    public static class ReportsCommunicatorHelper
    {

        private static readonly SiouxSink Sioux = new SiouxSink("REPORTS", "ReportsCommunicatorHelper");


        public static readonly string DefaultApplicationPath = "/dsp/Reports";

        public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
        {
            Contract.NotNull(context, "context");
            Contract.NotNull(appPath, "appPath");

            // Each call builds a new service provider from the context's services.
            var providerServices = context.GetServices().BuildServiceProvider();
            
            var app = new MvcApplication("Reports", appPath, null, null, providerServices, null);

            var files = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.Reports.SiteRoot", typeof(ReportsCommunicatorHelper).Assembly);

            app.ContentProvider = files;
            // Images under ~/Content/Images come from the same embedded resources, with one hour
            // returned for every item.
            app.Dispatcher.MapFolder("~/Content/Images", null, null, content => TimeSpan.FromHours(1), files);
            app.Dispatcher.RegisterController<ReportsCommunicatorController>(null, null);

            return app;
        }
    }
}
