using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Renvolia.Tests.Watchdoc.SpoolMonitor;

namespace Renvolia.Tests.WES
{
	/// <summary>Stand-in for the sXP-2 service of an Oki device (a device is not rebuilt): on loopback, it answers each SOAP request of the server with the response of its action, a new session for a login and a subject for the user logged in on its panel</summary>
	public sealed class OkiDevice : IDisposable
	{
		private readonly HttpListener m_listener = new HttpListener();

		public int Port { get; } = ServerProcess.FreePort();

		public OkiDevice()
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
				using (var reader = new StreamReader(context.Request.InputStream)) await reader.ReadToEndAsync();
				string action = context.Request.Headers["SOAPAction"]?.Trim('"');
				string fields = action == "login" ? "<sessionId>" + Guid.NewGuid() + "</sessionId><expires>P1D</expires>" : action == "setLoggedInUser" ? "<subjectId>" + Guid.NewGuid() + "</subjectId>" : "";
				var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><" + action + "Response xmlns=\"http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement\">" + fields + "</" + action + "Response></s:Body></s:Envelope>");
				context.Response.ContentType = "text/xml; charset=utf-8";
				await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		public void Dispose() => m_listener.Close();
	}
}
