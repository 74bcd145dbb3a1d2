/*
 * Checks that registering controllers builds routes that format back into URLs, and that a
 * duplicate controller or an unclosed route template fails registration. It reuses
 * GreetingController from the web server tests.
 */
using System;
using Renvolia.Web.Mvc;
using Xunit;

namespace Renvolia.Tests.Web
{
	public sealed class BrokenRouteController : MvcController
	{
		/// <summary>
		/// The {id placeholder has no closing brace.
		/// </summary>
		[HttpGet("~/items/{id")]
		public void Item(int id) { }
	}

	/// <summary>Registration of controllers and the URLs that their routes give back</summary>
	public class MvcRoutingTests
	{
		/// <summary>
		/// Property names match the route's parameter names, so this struct is read the same way as
		/// the anonymous object.
		/// </summary>
		public struct PrinterPages { public int id { get; set; } public int pages { get; set; } }

		[Fact]
		public void Route_Gives_Back_The_Url_Of_An_Action()
		{
			var app = new MvcApplication("Test", "/test/");
			app.Dispatcher.RegisterController<GreetingController>();

			// id fills the {id} segment, and pages, absent from the template, goes to the query
			// string. GenerateActionUrl replaces ~/ with the /test/ base path.
			Assert.Equal("~/printers/5?pages=2", app.GetActionVirtualUri("Printer", "Greeting", new { id = 5, pages = 2 }));
			Assert.Equal("~/printers/5?pages=2", app.GetActionVirtualUri("Printer", "Greeting", new PrinterPages { id = 5, pages = 2 }));
			Assert.Equal("/test/hello/bob", app.GenerateActionUrl("Hello", "Greeting", new { name = "bob" }));
			// a path argument without a value cannot be formatted
			Assert.Throws<InvalidOperationException>(() => app.GetActionVirtualUri("Hello", "Greeting", null));
		}

		[Fact]
		public void Duplicate_Controller_Or_Malformed_Route_Is_Refused_At_Registration()
		{
			var app = new MvcApplication("Test", "/test/");
			app.Dispatcher.RegisterController<GreetingController>();
			Assert.Throws<InvalidOperationException>(() => app.Dispatcher.RegisterController<GreetingController>());
			Assert.Throws<InvalidOperationException>(() => app.Dispatcher.RegisterController<BrokenRouteController>());
		}
	}
}
