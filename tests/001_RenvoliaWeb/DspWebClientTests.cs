/*
 * Checks that the web client's HEAD request returns the status and Content-Length from the headers
 * alone. A TcpListener on loopback plays the server and answers with headers that announce a body
 * it never sends, while it holds the connection open.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Web.Client;
using Xunit;

namespace Renvolia.Tests.Web
{
	/// <summary>The web client against a server on loopback</summary>
	public class DspWebClientTests
	{
		[Fact]
		public async Task Head_Gives_The_Length_Of_A_Body_That_It_Does_Not_Wait_For()
		{
			// Port 0 lets the system pick a free port, and the client reads the chosen one back
			// from LocalEndpoint.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				// the server answers with the headers of a GET and keeps the connection open (RFC 7231, 4.3.2)
				var server = Task.Run(async () =>
				{
					using (var socket = await listener.AcceptTcpClientAsync())
					{
						var stream = socket.GetStream();
						var reader = new StreamReader(stream, Encoding.ASCII);
						// Reads request lines until the blank line that ends the headers; a null
						// at the end of the stream also stops the loop.
						while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
						var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/pdf\r\nContent-Length: 5000\r\n\r\n");
						await stream.WriteAsync(answer, 0, answer.Length);
						await reader.ReadLineAsync();
					}
				});

				using (var client = new DspWebClient(IPAddress.Loopback, ((IPEndPoint) listener.LocalEndpoint).Port, false) { DownloadTimeout = TimeSpan.FromSeconds(5) })
				{
					var query = await client.HeadAsync("/report.pdf", CancellationToken.None);
					Assert.Equal(HttpStatusCode.OK, query.Response.StatusCode);
					Assert.Equal(5000, query.Response.ContentLength);
					Assert.Equal(0, query.Response.Body.Count);
				}
			}
			finally
			{
				listener.Stop();
			}
		}
	}
}
