using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvolia.Tests.Watchdoc.SpoolMonitor;

namespace Renvolia.Tests.WES
{
	/// <summary>Stand-in for the SOAP services of a maker's device (Oki sXP-2, Sharp OSA, Konica Minolta OpenAPI, Toshiba OpenPlatform, the scan service of Xerox EIP; a device is not rebuilt): on loopback, it keeps each request of the server and answers it with the response of its method, which gives a new session (its id and duration) and the subject of the user logged in on the panel, for KM a success, the key of the administrator's login (the deployment's installers log in to set the applications up) and the registration of the authentication application, for Toshiba's login the token of the device's SOAP session</summary>
	public sealed class SoapDevice : IDisposable
	{
		private readonly HttpListener m_listener = new HttpListener();

		public int Port { get; } = ServerProcess.FreePort();

		/// <summary>The name of the authentication application that the KM device holds</summary>
		public const string AuthApplication = "WesAuth";

		/// <summary>The requests that the server sent, in their order</summary>
		public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();
		/// <summary>Called with each request that the device gets, before it answers</summary>
		public Action<string> Requested { get; set; }
		/// <summary>Gives the fields of the answer to a method (by its name) in place of the usual ones, or null to keep them; an empty answer is sent as the device's internal error (HTTP 500)</summary>
		public Func<string, string> Answers { get; set; }
		/// <summary>Gives the whole answer to a method (by its name), its content type and its body, in place of the envelope, or null to send the envelope</summary>
		public Func<string, (string ContentType, string Body)?> Replies { get; set; }

		public SoapDevice()
		{
			m_listener.Prefixes.Add($"http://127.0.0.1:{this.Port}/");
			m_listener.Start();
			Task.Run(Answer);
		}

		private async Task Answer()
		{
			while (m_listener.IsListening)
			{
				HttpListenerContext context;
				try { context = await m_listener.GetContextAsync(); }
				catch (Exception) when (!m_listener.IsListening) { return; }
				string request;
				using (var reader = new StreamReader(context.Request.InputStream)) request = await reader.ReadToEndAsync();
				this.Requests.Enqueue(request);
				this.Requested?.Invoke(request);
				// the method: the first element of the body, in its namespace; KM's OpenAPI answers an AppReq with its AppRes
				var method = Regex.Match(request, "Body[^>]*>\\s*<(?:[\\w-]+:)?([\\w-]+)[^>]*?xmlns(?::[\\w-]+)?=\"([^\"]*)\"");
				string name = method.Groups[1].Value, ns = method.Groups[2].Value;
				// Toshiba's method is named with a prefix that its envelope declares, and may be empty
				var prefixed = Regex.Match(request, "Body>\\s*<([\\w-]+):([\\w-]+) ?/?>");
				if (prefixed.Success) (name, ns) = (prefixed.Groups[2].Value, Regex.Match(request, "xmlns:" + prefixed.Groups[1].Value + "=\"([^\"]*)\"").Groups[1].Value);
				var reply = this.Replies?.Invoke(name);
				if (reply != null)
				{
					context.Response.ContentType = reply.Value.ContentType;
					var raw = Encoding.UTF8.GetBytes(reply.Value.Body);
					await context.Response.OutputStream.WriteAsync(raw, 0, raw.Length);
					context.Response.Close();
					continue;
				}
				string answer = name.StartsWith("AppReq") ? "AppRes" + name.Substring(6) : name + "Response";
				string fields = this.Answers?.Invoke(name) ?? (name == "login" ? "<Token><Token>" + Guid.NewGuid() + "</Token></Token>" : name.StartsWith("AppReq")
					? "<Result><ResultInfo>1</ResultInfo></Result><OperatorInfo><AuthKey>" + Guid.NewGuid() + "</AuthKey></OperatorInfo><ApplicationRegistrationList><ApplicationRegistration><Name>" + AuthApplication + "</Name><No>1</No><FunctionVersion><ApplicationType>17</ApplicationType><Major>1</Major><Minor>1</Minor><Special /></FunctionVersion></ApplicationRegistration></ApplicationRegistrationList>"
					: "<sessionId>" + Guid.NewGuid() + "</sessionId><expires>P1D</expires><subjectId>" + Guid.NewGuid() + "</subjectId>");
				if (fields.Length == 0) context.Response.StatusCode = 500;
				var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><m:" + answer + " xmlns:m=\"" + ns + "\">" + fields + "</m:" + answer + "></s:Body></s:Envelope>");
				context.Response.ContentType = "text/xml; charset=utf-8";
				await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		public void Dispose() => m_listener.Close();
	}
}
