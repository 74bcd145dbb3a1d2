/*
 * Runs an MVC application inside a DSP web server on a loopback port and drives it over real HTTP.
 * GreetingController supplies the actions: JSON answers, a Razor view, a typed route, an error
 * result and an action behind [Authorize]. xUnit creates one instance of the test class per test,
 * so the constructor builds a fresh application and server for every test and Dispose stops it.
 * Get returns status, content type, body and headers even for error statuses. Tests that need
 * pipelining, other verbs or a compressed body use raw sockets or HttpWebRequest directly.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Authentication;
using Renvolia.Web.Hosting.Authentication.Headers;
using Renvolia.Web.Hosting.Authentication.DataHandler;
using Renvolia.Web.Hosting.Authentication.Headers.Packages;
using Renvolia.Web.Hosting.Authentication.OAuth;
using Renvolia.Web.Hosting.DataProtection;
using Renvolia.Web.Hosting.Bundles;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Security;
using Xunit;

namespace Renvolia.Tests.Web
{
	/// <summary>
	/// Model of the Page view; its title holds an ampersand so the Razor test can see HTML encoding
	/// at work.
	/// </summary>
	public sealed class PageModel
	{
		public string Title { get; set; }
	}

	/// <summary>
	/// Routes starting with ~/ are relative to the application's base path, so /test/hello/bob
	/// reaches Hello under the /test/ application.
	/// </summary>
	public sealed class GreetingController : MvcWebController
	{
		[HttpGet("~/hello/{name}")]
		public DspResult Hello(string name) => Json(new { greeting = "Hello " + name });

		[HttpGet("~/page")]
		public DspResult Page() => View("Page", new PageModel { Title = "Printers & queues" });

		/// <summary>
		/// With MatchArgumentsByType the {id} segment must parse as int, so /printers/abc finds no
		/// route and gives 404. The pages parameter is not in the template, so it is bound from the
		/// query string and defaults to 1.
		/// </summary>
		[HttpGet("~/printers/{id}", RouteOptions = MvcRouteOptions.MatchArgumentsByType)]
		public DspResult Printer(int id, int pages = 1) => Json(new { id, pages });

		/// <summary>
		/// Always answers with an error; the tests expect status 400 and a JSON body naming
		/// ArgumentException and its message.
		/// </summary>
		[HttpGet("~/queues/{name}")]
		public DspResult Queue(string name) => Error(new ArgumentException("Unknown queue " + name, nameof(name)), DspExceptionResult.ErrorFormat.Json);

		/// <summary>
		/// The name comes from whichever authentication plug-in accepted the request, Basic or
		/// bearer.
		/// </summary>
		[Authorize]
		[HttpGet("~/secret")]
		public DspResult Secret() => Json(new { user = this.User.Identity.Name });
	}

	/// <summary>The DSP web server on loopback, with an MVC application: routing, JSON and Razor results, authentication, bundles</summary>
	public sealed class DspWebServerTests : IDisposable
	{
		private readonly DspWebServer m_server;

		/// <summary>
		/// Static so that the token a test protects and the token the server's bearer plug-in reads
		/// go through the same protector, built from the same seed and purpose.
		/// </summary>
		private static readonly TicketDataFormat Tokens = new TicketDataFormat(WatchdocDataProtector.Create(Slice.FromStringUtf8("test seed"), "bearer"));

		public DspWebServerTests()
		{
			// Views and scripts are served from memory, so no files are needed on disk.
			var content = new MemoryContentProvider();
			// Rendered as the view named Page of GreetingController; @Model.Title is HTML-encoded
			// in the output.
			content.AddContent("~/Views/Greeting/Page.cshtml", "@model Renvolia.Tests.Web.PageModel\n<html><body><h1>@Model.Title</h1></body></html>");
			// Holds a line comment and tab indents that the minified bundle must lose, while
			// "function add(" must stay.
			content.AddContent("~/Scripts/app.js", "function add(first, second) {\n\t// sum\n\treturn first + second;\n}\n");

			var app = new MvcApplication("Test", "/test/", contentProvider: content);
			app.Dispatcher.RegisterController<GreetingController>();
			// Served at /test/bundles/app.js from the same in-memory content.
			var bundle = TextFilesBundle.JavaScript("app", "~/bundles/app.js", true, content);
			bundle.AddFile("~/Scripts/app.js");
			app.Bundles.Publish(bundle);
			app.Dispatcher.CompileBundles();
			// First authentication plug-in of the chain: Basic credentials, checked by the event
			// below.
			app.UseHttpHeaderAuthentication(o =>
			{
				o.Events = new HttpHeaderAuthenticationEvents
				{
					OnValidateIdentity = (ctx, ct) =>
					{
						// Only this exact user name and password pass. Any other identity,
						// including one of another type, is rejected, which gives the 401 in the
						// wrong-password case.
						if (ctx.Ticket.Identity is UserNamePasswordIdentity id && id.Name == "alice" && id.Password == "s3cret") ctx.Validated(); else ctx.Rejected();
						return Task.CompletedTask;
					}
				};
				// Parses the Basic scheme; the test expects its name in the WWW-Authenticate
				// challenge of a 401.
				o.Packages.Add(new HttpBasicSchemePackage());
			});
			// second plug-in of the chain: bearer tokens
			app.Authentication.Use(new OAuthBearerAuthenticationPlugin(new OAuthBearerAuthenticationOptions { AccessTokenFormat = Tokens }));

			// Loopback server on a port picked at start; tests build their URLs through
			// GetInternalUrl instead of a fixed port.
			m_server = DspWebServer.CreateLocalDynamicServer();
			m_server.AddApplication(app);
			m_server.ProfilingMode = DspProfilingMode.Enabled;
			// Adds the /_profiler application, whose reports list the profiled requests.
			m_server.EnableWebProfilerApplication();
			m_server.Start();
		}

		/// <summary>
		/// xUnit calls this after each test, so every test's server is stopped before the next test
		/// builds its own.
		/// </summary>
		public void Dispose() => m_server.Dispose();

		/// <summary>
		/// Returns a response of any status as a tuple, instead of letting HttpWebRequest throw on
		/// 4xx and 5xx.
		/// </summary>
		private (HttpStatusCode Status, string ContentType, string Body, WebHeaderCollection Headers) Get(string path, string authorization = null)
		{
			var request = (HttpWebRequest) WebRequest.Create(m_server.GetInternalUrl(path));
			request.Timeout = 20000;
			// Set only when given, so a null argument sends an anonymous request.
			if (authorization != null) request.Headers["Authorization"] = authorization;
			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse) request.GetResponse();
			}
			catch (WebException e) when (e.Response is HttpWebResponse error)
			{
				// An error that carries an HTTP response is returned like a success. A
				// WebException without one, such as a timeout, still propagates.
				response = error;
			}
			// The body is read to the end as UTF-8 before the response is disposed.
			using (response)
			using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
			{
				return (response.StatusCode, response.ContentType, reader.ReadToEnd(), response.Headers);
			}
		}

		[Fact]
		public void Request_Is_Routed_To_An_Api_Action_That_Answers_Json()
		{
			var res = Get("/test/hello/bob");
			Assert.Equal(HttpStatusCode.OK, res.Status);
			Assert.StartsWith("application/json", res.ContentType);
			Assert.Contains("\"greeting\":\"Hello bob\"", res.Body);

			// A path under the application that no route matches gives 404.
			Assert.Equal(HttpStatusCode.NotFound, Get("/test/nowhere").Status);
		}

		[Fact]
		public void Request_Sent_Right_After_A_Body_In_The_Same_Packet_Is_Answered_Too()
		{
			// Only the host and port of this URL are used, to open a raw TCP connection.
			var url = new Uri(m_server.GetInternalUrl("/"));
			using (var client = new System.Net.Sockets.TcpClient(url.Host, url.Port))
			{
				var stream = client.GetStream();
				stream.ReadTimeout = 20000;
				// Two requests in one write: a POST whose body is exactly the 3 bytes abc
				// (Content-Length: 3), then a GET right behind it. The server must end the first
				// body after 3 bytes and parse the rest as the next request. The POST's own answer
				// is not checked.
				var requests = Encoding.ASCII.GetBytes("POST /test/hello/ann HTTP/1.1\r\nHost: test\r\nContent-Length: 3\r\n\r\nabcGET /test/hello/bob HTTP/1.1\r\nHost: test\r\nConnection: close\r\n\r\n");
				stream.Write(requests, 0, requests.Length);
				// Connection: close on the GET lets the server close the socket after answering,
				// so ReadToEnd returns instead of running into the 20 s timeout.
				Assert.Contains("Hello bob", new StreamReader(stream, Encoding.ASCII).ReadToEnd());
			}
		}

		[Fact]
		public void Server_Stopped_And_Started_Again_Answers_Again()
		{
			// Stops and restarts the same instance; Dispose still runs on it after the test.
			m_server.Stop();
			m_server.Start();
			Assert.Equal(HttpStatusCode.OK, Get("/test/hello/bob").Status);
		}

		[Fact]
		public void Error_Of_An_Api_Action_Answers_In_The_Format_It_Asks_For()
		{
			var res = Get("/test/queues/lab9");
			Assert.Equal(HttpStatusCode.BadRequest, res.Status);
			Assert.StartsWith("application/json", res.ContentType);
			Assert.Contains("ArgumentException", res.Body);
			Assert.Contains("Unknown queue lab9", res.Body);
		}

		[Fact]
		public void Request_Is_Rendered_By_A_Razor_View()
		{
			var res = Get("/test/page");
			Assert.Equal(HttpStatusCode.OK, res.Status);
			Assert.StartsWith("text/html", res.ContentType);
			// The & of the title comes out encoded as &amp;.
			Assert.Contains("<h1>Printers &amp; queues</h1>", res.Body);
		}

		[Fact]
		public void Action_That_Requires_Credentials_Refuses_Anonymous_And_Wrong_Ones()
		{
			var anonymous = Get("/test/secret");
			Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Status);
			// With no credentials, the challenge names the Basic scheme.
			Assert.Contains("Basic", anonymous.Headers["WWW-Authenticate"]);

			// Basic credentials are the Base64 of user:password in UTF-8. This pair has the right
			// user and a wrong password, so the event rejects it.
			var wrong = Get("/test/secret", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:guess")));
			Assert.Equal(HttpStatusCode.Unauthorized, wrong.Status);

			var ok = Get("/test/secret", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:s3cret")));
			Assert.Equal(HttpStatusCode.OK, ok.Status);
			Assert.Contains("alice", ok.Body);
		}

		[Fact]
		public void Bundle_Is_Served_Minified()
		{
			var res = Get("/test/bundles/app.js");
			Assert.Equal(HttpStatusCode.OK, res.Status);
			Assert.StartsWith("application/javascript", res.ContentType);
			Assert.DoesNotContain("// sum", res.Body);
			Assert.DoesNotContain("\n\t", res.Body);
			Assert.Contains("function add(", res.Body);
		}
	
		[Fact]
		public void Bearer_Token_Of_The_Chain_Passes_And_A_Tampered_One_Is_Refused()
		{
			// A ticket with a Name claim, protected by the shared Tokens format; the server's
			// bearer plug-in unprotects it with the same key.
			var token = Tokens.Protect(new AuthenticationTicket(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "bob") }, "Bearer"), new AuthenticationProperties()));

			var ok = Get("/test/secret", "Bearer " + token);
			Assert.Equal(HttpStatusCode.OK, ok.Status);
			Assert.Contains("bob", ok.Body);

			// Replaces the last 4 characters with other ones: BBBB if they were AAAA, otherwise
			// AAAA. The token therefore always changes and can no longer be unprotected.
			var tampered = Get("/test/secret", "Bearer " + token.Substring(0, token.Length - 4) + (token.EndsWith("AAAA") ? "BBBB" : "AAAA"));
			Assert.Equal(HttpStatusCode.Unauthorized, tampered.Status);
			// The bearer plug-in reports the refusal as invalid_token in its challenge.
			Assert.Contains("error=\"invalid_token\"", tampered.Headers["WWW-Authenticate"]);
		}

		[Fact]
		public void Typed_Route_Binds_Path_And_Query_And_Refuses_Other_Values_And_Verbs()
		{
			var res = Get("/test/printers/42?pages=3");
			Assert.Equal(HttpStatusCode.OK, res.Status);
			Assert.Contains("\"id\":42", res.Body);
			Assert.Contains("\"pages\":3", res.Body);
			// Without a query string, pages takes its default of 1.
			Assert.Contains("\"pages\":1", Get("/test/printers/7").Body);

			// a path value that is not a number does not match the route
			Assert.Equal(HttpStatusCode.NotFound, Get("/test/printers/abc").Status);

			// the route exists, but not for this verb
			var request = (HttpWebRequest) WebRequest.Create(m_server.GetInternalUrl("/test/printers/42"));
			request.Method = "DELETE";
			// HttpWebRequest throws on 405, so the status is read from the exception's response.
			var error = Assert.Throws<WebException>(() => request.GetResponse().Dispose());
			Assert.Equal(HttpStatusCode.MethodNotAllowed, ((HttpWebResponse) error.Response).StatusCode);
		}
	
		[Fact]
		public void Compressed_Body_Larger_Than_The_Maximum_Once_Expanded_Is_Refused()
		{
			// The limit is 65,536 bytes. The body below expands to 204,800 bytes of 'a', which
			// gzip compresses far below that limit.
			m_server.MaxRequestContentLength = 64 * 1024;
			var body = new MemoryStream();
			// leaveOpen is true so that body stays readable after the GZipStream is disposed,
			// which writes the gzip trailer.
			using (var gzip = new System.IO.Compression.GZipStream(body, System.IO.Compression.CompressionMode.Compress, true))
			{
				var text = Encoding.ASCII.GetBytes(new string('a', 200 * 1024));
				gzip.Write(text, 0, text.Length);
			}
			var request = (HttpWebRequest) WebRequest.Create(m_server.GetInternalUrl("/test/printers/42"));
			request.Method = "PUT";
			request.Headers["Content-Encoding"] = "gzip";
			// Sends the compressed length, so only the expanded size goes over the limit.
			request.ContentLength = body.Length;
			using (var stream = request.GetRequestStream()) body.WriteTo(stream);
			// The route accepts only GET, so the expected 500 differs from the 405 that a wrong
			// verb gets in the typed-route test.
			var error = Assert.Throws<WebException>(() => request.GetResponse().Dispose());
			// refused while decompressing, before any route answers
			Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse) error.Response).StatusCode);
		}

		[Fact]
		public void Profiler_Dashboard_Lists_The_Profiled_Requests()
		{
			Assert.Equal(HttpStatusCode.OK, Get("/test/hello/carol").Status);

			// the report is stored once the request is done, which may be after its response was read
			var list = Get("/_profiler/reports");
			// Polls up to 20 more times, 50 ms apart, so the report gets about one extra second to
			// appear.
			for (int i = 0; i < 20 && !list.Body.Contains("/test/hello/carol"); i++)
			{
				System.Threading.Thread.Sleep(50);
				list = Get("/_profiler/reports");
			}
			Assert.Equal(HttpStatusCode.OK, list.Status);
			Assert.Contains("/test/hello/carol", list.Body);
		}
	}
}
