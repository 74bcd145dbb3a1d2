/*
 * Checks that ParseRequestLine splits a request line into method, URI and version. Checks that
 * DecodeHttpVerb maps the method to an HttpVerb, giving Invalid for unknown or lowercase names.
 */
using Renvolia.Web;
using Xunit;

namespace Renvolia.Tests.Web
{
	/// <summary>Request line parsing and verb decoding, as the web server reads a request</summary>
	public class HttpParserTests
	{
		private static HttpVerb Decode(string requestLine, out string uri, out string version)
		{
			Assert.True(HttpParser.ParseRequestLine(requestLine, out var method, out uri, out version));
			return HttpParser.DecodeHttpVerb(method);
		}

		[Fact]
		public void Request_Line_Gives_The_Verb_Uri_And_Version()
		{
			Assert.Equal(HttpVerb.POST, Decode("POST /ipp/print HTTP/1.0", out var uri, out var version));
			Assert.Equal("/ipp/print", uri);
			Assert.Equal("HTTP/1.0", version);

			// A line without a version still parses, and the version comes back as HTTP/1.1.
			Assert.Equal(HttpVerb.PROPFIND, Decode("PROPFIND /dav/", out uri, out version));
			Assert.Equal("HTTP/1.1", version);
		}

		[Fact]
		public void Unknown_Or_Lowercase_Methods_Are_Invalid()
		{
			Assert.Equal(HttpVerb.Invalid, Decode("get / HTTP/1.1", out _, out _));
			Assert.Equal(HttpVerb.Invalid, Decode("TRACE / HTTP/1.1", out _, out _));
			// A method alone, with no URI, fails to parse.
			Assert.False(HttpParser.ParseRequestLine("GET", out _, out _, out _));
		}
	}
}
