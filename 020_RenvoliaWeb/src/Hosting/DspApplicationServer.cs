namespace Renvolia.Web.Hosting
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Security.Authentication;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading.Tasks;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading.Tasks;

	/// <summary>Represents a multi-website web app server host</summary>
	[PublicAPI]
	public class DspApplicationServer : IDisposable
	{

		/// <summary>Name of the server string, returned by the "Server" header</summary>
		/// <remarks>Type: String</remarks>
		/// <example>"Renvolia.Web/1.2"</example>
		public const string HttpServerName = "http.server.name";

		/// <summary>Agent string, initially returned by the "Server" header, but can be changed dynamically.</summary>
		/// <remarks>Type: String</remarks>
		/// <example>"Renvolia.Web/3.1.1278.1421"</example>
		public const string HttpServerAgent = "http.server.agent";

		/// <summary>IP Address of the local interface on which to accept requests</summary>
		/// <remarks>Type: System.Net.IPAddress</remarks>
		/// <example>IPAddress.Any</example>
		public const string HttpEndpointBind = "http.endpoint.bind";

		/// <summary>Port index on which to accept connections</summary>
		/// <remarks>Type: Integer</remarks>
		/// <example><c>8080</c></example>
		public const string HttpEndpointPort = "http.endpoint.port";

		/// <summary>TRUE if SSL is enabled on this endpoint, FALSE otherwise</summary>
		/// <remarks>Type: Boolean</remarks>
		public const string HttpSslEnabled = "http.ssl.enabled";

		/// <summary>SSL Certificate unique ID</summary>
		/// <remarks>Type: String</remarks>
		public const string HttpSslCertificateId = "http.ssl.certificate.id";

		/// <summary>Path to a PFX file on the local file system that contains an SSL certificate with its private key</summary>
		/// <remarks>Type: System.String</remarks>
		public const string HttpSslCertificatePath = "http.ssl.certificate.path";

		/// <summary>Byte array that contains a raw SSL certificate with its private key</summary>
		/// <remarks>Type: System.Byte[]</remarks>
		public const string HttpSslCertificateBytes = "http.ssl.certificate.bytes";

		/// <summary>Password of the SSL certificate</summary>
		/// <remarks>Type: System.String</remarks>
		public const string HttpSslCertificatePassword = "http.ssl.certificate.password";

		/// <summary>SSL Secure Protocols</summary>
		/// <remarks>Type: System.Security.Authentication.SslProtocols</remarks>
		public const string HttpSslProtocols = "http.ssl.protocols";

		/// <summary>Current state of this host</summary>
		public ServerState State { get; private set; } = ServerState.Stopped;

		/// <summary>
		/// Backs ReadyTask. A completed source is replaced before each new start, and StopAsync
		/// swaps in an already-cancelled one.
		/// </summary>
		private TaskCompletionSource<object?> m_startCts = new TaskCompletionSource<object?>();

		/// <summary>Web Host object that is listening to incoming HTTP requests.</summary>
		/// <remarks>This property is remains set between calls to "Resume" and "Start", and will be replaced by a new instance is started again after a call to "Stop"</remarks>
		public DspWebServer? Host { get; private set; }

		/// <summary>Dictionary with various mutable settings on how the server is configured and should behave (port bindings, ssl, etc...)</summary>
		/// <remarks>
		/// The server can only be configured once it is in <see cref="ServerState.Stopped"/>, and remains configurable while the server is up and running. Once the server is back into <see cref="ServerState.Stopped"/>, this is still usable to decide which options to use for the next launch.
		/// </remarks>
		public IDictionary<string, object?> Settings { get; }

		/// <summary>
		/// All sites are started together by StartAsync and shut down one by one, in list order, by
		/// StopAsync.
		/// </summary>
		public List<DspWebApplication> WebSites { get; }

		/// <summary>Returns a task that will complete when the server has reached <see cref="ServerState.Started"/>.</summary>
		/// <remarks>
		/// If the task is already completed because the server is already running, the awaiter will receive a "Cannot start a Server that is already in state 'Started'" exception!
		/// </remarks>
		public Task ReadyTask => m_startCts.Task;

		public DspApplicationServer()
		{
			// Keys are compared case-insensitively. By default the server listens on all
			// interfaces on port 9090 with SSL off, and HttpSslProtocols is absent.
			this.Settings = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
			{
				{ HttpEndpointBind, IPAddress.Any },
				{ HttpEndpointPort, 9090 },
				{ HttpSslEnabled, false },
				{ HttpSslCertificateId, null },
				{ HttpSslCertificatePath, null },
				{ HttpSslCertificateBytes, null },
				{ HttpSslCertificatePassword, null },
			};

			this.WebSites = [ ];
		}

		public Func<DspApplicationServer, IDictionary<string, object?>, Task>? OnConfigure { get; set; }
		public Func<DspApplicationServer, DspWebServer, IDictionary<string, object?>, Task>? OnServerCreated { get; set; }
		public Func<DspApplicationServer, Task>? OnStartingAsync { get; set; }
		public Func<DspApplicationServer, Task>? OnStartedAsync { get; set; }
		public Func<DspApplicationServer, Task>? OnStoppingAsync { get; set; }
		public Func<DspApplicationServer, Task>? OnStoppedAsync { get; set; }

		/// <summary>
		/// Accepts an IPAddress, a string ("*" means any interface, other text goes to
		/// IPAddress.Parse), or null for any interface. Any other type throws.
		/// </summary>
		private static IPAddress ParseBindAddress(object? value)
		{
			switch (value)
			{
				case IPAddress ip:
				{
					return ip;
				}
				case string ipAddr:
				{
					if (ipAddr == "*") return IPAddress.Any;
					return IPAddress.Parse(ipAddr);
				}
				case null:
				{
					return IPAddress.Any;
				}
				default:
				{
					throw new ArgumentException($"Invalid Bind IP address: {value}", nameof(value));
				}
			}
		}

		protected virtual DspWebServer CreateServerHost()
		{
			var address = ParseBindAddress(this.Settings[HttpEndpointBind]);
			// These casts need a boxed int and a boxed bool. A removed key throws
			// KeyNotFoundException, and a long 8080 throws InvalidCastException.
			int port = (int) this.Settings[HttpEndpointPort]!;
			bool sslEnabled = (bool) this.Settings[HttpSslEnabled]!;
			var sslProtocols = SslProtocols.None;
			// Optional. When the key is missing, SslProtocols.None is passed to the server.
			if (this.Settings.TryGetValue(HttpSslProtocols, out var sslProtocolsValue))
			{ // not all web server that uses this lib will support this setting
				sslProtocols = (SslProtocols) sslProtocolsValue!;
			}

			var server = new DspWebServer(address, port, sslEnabled, sslProtocols);

			if (sslEnabled)
			{
				string? certId = (string?) this.Settings[HttpSslCertificateId];
				string? certPassword = (string?) this.Settings[HttpSslCertificatePassword];

				string? certFilePath = (string?) this.Settings[HttpSslCertificatePath];
				byte[]? certData = (byte[]?) this.Settings[HttpSslCertificateBytes];
				// Raw bytes take precedence over a file path when both are set, and an empty array
				// counts as absent.
				if (certData != null && certData.Length > 0)
				{
					using (var ms = new MemoryStream(certData))
					{
						// The stream is disposed as soon as LoadSslCertificate returns.
						server.PrimaryEndPoint.LoadSslCertificate(certId, ms, certPassword);
					}
				}
				else if (!string.IsNullOrEmpty(certFilePath))
				{
					using (var fs = File.OpenRead(certFilePath))
					{
						server.PrimaryEndPoint.LoadSslCertificate(certId, fs, certPassword);
					}
				}
				else
				{
					throw new InvalidOperationException("Missing SSL certificate path or bytes");
				}

				// The cast throws InvalidCastException if the primary endpoint is not a
				// DspSocketEndPoint.
				if (this.Settings.ContainsKey(HttpSslProtocols))
				{ // also copy the Settings over to the TLS endpoint's underlying HttpListener
					((DspSocketEndPoint) server.PrimaryEndPoint).SecureProtocols = (SslProtocols) this.Settings[HttpSslProtocols]!;
				}

			}

			// copy the server name and agent
			string? value = (string?) this.Settings.GetValueOrDefault(HttpServerName);
			// A missing or empty name keeps whatever default DspWebServer already has. The same
			// applies to the agent below.
			if (!string.IsNullOrEmpty(value))
			{
				server.ServerName = value;
			}
			value = (string?) this.Settings.GetValueOrDefault(HttpServerAgent);
			if (!string.IsNullOrEmpty(value))
			{
				server.ServerAgent = value;
			}

			return server;
		}

		private void ChangeState(ServerState state)
		{
			this.State = state;
		}

		/// <summary>
		/// When the server is starting or started, this returns the pending or completed ready task
		/// instead of starting a second time. Any other state except Stopped throws.
		/// </summary>
		public Task StartAsync()
		{
			switch (this.State)
			{
				case ServerState.Stopped:
				{ // good!
					// A TaskCompletionSource can complete only once. After a stop (cancelled) or a
					// failed start (faulted), a fresh one is needed so ReadyTask tracks this
					// start.
					if (this.m_startCts.Task.IsCompleted) this.m_startCts = new TaskCompletionSource<object?>();
					ChangeState(ServerState.Starting);
					break;
				}
				case ServerState.Starting:
				case ServerState.Started:
				{
					return this.m_startCts.Task;
				}
				default:
				{
					throw ThrowHelper.InvalidOperationException("Cannot start a Server that is already in state {0}", this.State);
				}
			}

			return StartInternalAsync();
		}

		private async Task StartInternalAsync()
		{
			try
			{

				// OnConfigure runs before CreateServerHost so it can still edit Settings.
				// OnServerCreated sees the host before it is published in Host.
				if (this.OnConfigure is { } onConfigure)
				{
					await onConfigure(this, this.Settings).ConfigureAwait(false);
				}

				var server = CreateServerHost();

				if (this.OnServerCreated is { } onServerCreated)
				{
					await onServerCreated(this, server, this.Settings).ConfigureAwait(false);
				}

				this.Host = server;

				if (this.OnStartingAsync is { } onStartingAsync)
				{
					await onStartingAsync(this).ConfigureAwait(false);
				}

				// ServerIsBusy stays true while the web sites start, and is cleared only after all
				// of them have finished.
				this.Host.ServerIsBusy = true;
				this.Host.Start();

				// The sites start concurrently. WhenAll waits for every site, then rethrows a
				// failure into the catch below.
				await Task.WhenAll(
					TaskHelpers.ScatterAsync(this.WebSites, webSite => webSite.StartAsync(this.Host)).ToList()
				).ConfigureAwait(false);

				this.Host.ServerIsBusy = false;

				if (this.OnStartedAsync is { } onStartedAsync)
				{
					await onStartedAsync(this).ConfigureAwait(false);
				}

				// The state becomes Started, and ReadyTask completes, only after OnStartedAsync
				// returns.
				ChangeState(ServerState.Started);

				m_startCts.TrySetResult(null);
			}
			catch (Exception e)
			{
				// Any failure clears Host, returns the state to Stopped and faults ReadyTask
				// before rethrowing, so a later StartAsync can try again.
				this.Host?.Dispose();
				this.Host = null;
				ChangeState(ServerState.Stopped);
				m_startCts.TrySetException(e);
				throw;
			}
		}

		/// <summary>
		/// Stopping an already stopped server does nothing. Only a started server can be stopped;
		/// any other state throws.
		/// </summary>
		public async Task StopAsync()
		{
			switch (this.State)
			{
				case ServerState.Stopped:
				{
					return;
				}

				case ServerState.Started:
				{ // right!
					break;
				}
				default:
				{
					throw ThrowHelper.InvalidOperationException("Cannot stop a Server that is in state {0}", this.State);
				}
			}

			try
			{
				ChangeState(ServerState.Stopping);

				if (this.OnStoppingAsync is { } onStoppingAsync)
				{
					await onStoppingAsync(this).ConfigureAwait(false);
				}

				// Awaiters of ReadyTask after a stop see a cancelled task until the next start
				// replaces it.
				var cts = new TaskCompletionSource<object?>();
				cts.TrySetCanceled();
				m_startCts = cts;

				this.Host!.ServerIsBusy = true;

				foreach (var webSite in this.WebSites)
				{
					// A site that fails to shut down is logged to stderr. The remaining sites and
					// Host.Stop still run.
					try
					{
						webSite.Shutdown();
					}
					catch (Exception e)
					{
						Console.Error.WriteLine("Web Site {0} failed to stop with the following error: {1}", webSite.AppId, e);
					}
				}

				this.Host.Stop();

				if (this.OnStoppedAsync is { } onStoppedAsync)
				{
					await onStoppedAsync(this).ConfigureAwait(false);
				}
			}
			finally
			{
				// The state always returns to Stopped, even if a callback or Host.Stop throws, so
				// StartAsync is allowed again.
				ChangeState(ServerState.Stopped);
			}
		}

		public void Dispose()
		{
			// Once the state is Disposed, both StartAsync and StopAsync throw.
			this.State = ServerState.Disposed;
			this.Host?.Dispose();
			GC.SuppressFinalize(this);
		}

		public enum ServerState
		{
			/// <summary>Server is completely shut down</summary>
			Stopped,

			/// <summary>Server is currently starting up</summary>
			Starting,

			/// <summary>Server is up and running</summary>
			Started,

			/// <summary>Server is currently shutting down</summary>
			Stopping,

			/// <summary>Server is being disposed</summary>
			Disposed,
		}

	}

}
