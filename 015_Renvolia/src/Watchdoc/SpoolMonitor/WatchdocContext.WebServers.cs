/*
 * Builds, starts and tears down the context's network services: the DSP web server with its secure
 * and plain endpoints, the IPP server, and the task scheduler. StartDspWebServerIfPossible first
 * disposes any existing HttpServer. It then reads the "web" and "https" config nodes to build
 * endpoints and loads or generates SSL certificates kept under the config root's "certificates"
 * node. Next it applies keep-alive, compression, limits, timeouts, reverse-proxy trust, logging
 * and profiling settings and installs a fallback handler. Only then does it register and start the
 * server. StopDspWebServer undoes this and also disposes the ReplicationSessionManager created at
 * start, while the IPP server and scheduler follow a simpler create-and-assign pattern.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Diagnostics;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Security.Authentication;
	using System.Text;
	using System.IO;
	using System.Xml;
	using System.Collections.Generic;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Globalization.Wml;
	using Renvolia.IO.Compression;
	using Renvolia.Licensing;
	using Renvolia.Networking;
	using Renvolia.Printing.Ipp.Server;
	using Renvolia.Serialization.Json;
	using Renvolia.Scheduling;
	using Renvolia.Scheduling.Core;
	using Renvolia.Scheduling.TaskStore;
	using Renvolia.Tools;
	using Renvolia.Tools.Security;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.Statistics;
	using Renvolia.Watchdoc.Statistics.Replication;
	using Renvolia.Watchdoc.Ipp;
	using NodaTime;
	using Renvolia.Injection;

	public partial class WatchdocContext : IWatchdocContext
	{

		#region Web Server...

		/// <summary>
		/// Calling this again replaces the running server, because the previous instance is stopped
		/// and disposed before a new one is built. Non-fatal exceptions during construction are
		/// logged and leave HttpServer null instead of propagating to the caller.
		/// </summary>
		public void StartDspWebServerIfPossible()
		{
			// the code below will create and configure the DSP web server
			// but it is up to the different features to register their web services!

			static DspSocketEndPoint CreateSecureEndpoint(ConfigNode config, ConfigNode fallbackConfig, int defaultPort)
			{
				// A missing node yields null. For the primary endpoint the caller logs this as
				// fatal but keeps going.
				if (!config.Exists) return null;

				// The public port defaults to the listening port: server-port 8443 with no
				// server-public-port gives 8443 for both.
				int port = config.GetInt("server-port", defaultPort);
				int portPublic = config.GetInt("server-public-port", port);
				var address = IPAddress.Parse(config.GetString("server-bind-address", fallbackConfig.Exists ? fallbackConfig.GetString("server-bind-address", "0.0.0.0") : "0.0.0.0"));
				var endpoint = new DspSocketEndPoint(address, port, portPublic, true);
				// The certificate API (WatchdocCertificateRestApi) authenticates its callers by their client
				// certificate, which it validates against the server's root: the handshake asks for one, and a
				// client without one (a browser, a terminal) is served as before.
				endpoint.RequireClientCertificate = true;
				// The validation callback returns true whatever it receives, so no certificate
				// check happens at this point.
				endpoint.OnClientCertificateValidation = (_, _, _, _) => true;

				ConfigNode sslConfig = config.GetConfigNode("ssl-protocols");
				// A secondary endpoint with no ssl-protocols node of its own inherits the one from
				// the fallback ("web") node.
				if (!sslConfig.Exists && fallbackConfig.Exists)
				{
					sslConfig = fallbackConfig.GetConfigNode("ssl-protocols");
				}

				if (sslConfig.Exists)
				{ // avec le nouveau système, le serveur ne démarre pas si aucun protocol autorisé
					// Starting from None means only the flags switched on below are allowed. With
					// use-system true the value stays None, which in .NET lets the operating
					// system choose. Example: tls10=false and tls11=false give Tls12|Tls13,
					// because ssl3 defaults to false and tls12/tls13 default to true.
					endpoint.SecureProtocols = SslProtocols.None;
					bool useSystem = sslConfig.GetBoolean("use-system", false);
					if (!useSystem)
					{
						if (sslConfig.GetBoolean("ssl3", false)) endpoint.SecureProtocols |= SslProtocols.Ssl3;
						if (sslConfig.GetBoolean("tls10", true)) endpoint.SecureProtocols |= SslProtocols.Tls;
						if (sslConfig.GetBoolean("tls11", true)) endpoint.SecureProtocols |= SslProtocols.Tls11;
						if (sslConfig.GetBoolean("tls12", true)) endpoint.SecureProtocols |= SslProtocols.Tls12;
						if (sslConfig.GetBoolean("tls13", true)) endpoint.SecureProtocols |= SslProtocols.Tls13;

						if (Sioux.IsDebug) Sioux.Info($"DSP Web Server will use the following ssl protocols for endpoint {endpoint}: {endpoint.SecureProtocols}");
					}
					else
					{
						if (Sioux.IsDebug) Sioux.Info($"DSP Web Server will use the ssl protocols allowed by the system for endpoint {endpoint}");
					}
				}
				else if (config.GetBoolean("ssl-usestrongcrypto", fallbackConfig.Exists ? fallbackConfig.GetBoolean("ssl-usestrongcrypto", false) : false))
				{ // backward compat
					endpoint.UseStrongCypto();
					if (Sioux.IsWarning) Sioux.Warning($"DSP web server will use TLS 1.0, 1.1, 1.2 and 1.3 for endpoint {endpoint}. The option 'ssl-usestrongcrypto' is DEPRECATED and should be upgraded!");
				}

				// A missing, zero or negative listen-depth keeps the endpoint's own default queue
				// depth.
				int listenDepth = config.GetInt("listen-depth", 0);
				if (listenDepth > 0)
				{
					if (Sioux.IsDebug) Sioux.Info($"$DSP Web Server will use custom Listen Queue Depth of {listenDepth:N0}");
					endpoint.ListenQueueDepth = listenDepth;
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Info($"$DSP Web Server will use default Listen Queue Depth of {endpoint.ListenQueueDepth:N0}");
				}

				return endpoint;
			}

			// The plain endpoint reads only the given node, with no fallback. Its port defaults to
			// the server's default non-SSL port, and the public port defaults to that port.
			static DspSocketEndPoint CreateInsecureEndpoint(ConfigNode config)
			{
				int port = config.GetInt("plain-port", DspWebServer.GetDefaultPort(sslEnabled: false));
				int portPublic = config.GetInt("public-plain-port", port);
				var address = IPAddress.Parse(config.GetString("server-bind-address", "0.0.0.0"));
				var endpoint = new DspSocketEndPoint(address, port, portPublic, false);

				int listenDepth = config.GetInt("listen-depth", 0);
				if (listenDepth > 0)
				{
					endpoint.ListenQueueDepth = listenDepth;
				}

				return endpoint;
			}

			// The old instance is detached from HttpServer first, stopped only if it is still
			// running, unregistered from WebServices and then disposed.
			if (this.HttpServer is { } httpServerPrevious)
			{ // kill current server
				Sioux.Info("Killing previous DSP Web Server");

				this.HttpServer = null;
				if (httpServerPrevious.IsRunning)
				{
					httpServerPrevious.Stop();
				}
				WebServices.Unregister(httpServerPrevious);
				httpServerPrevious.Dispose();
			}

			// Returning here after the old server is gone leaves HttpServer null.
			if (!this.ConfigDsp.GetBoolean("web/server-enabled", true))
			{ // must be active for many federating features to work, but not strictly mandatory for the spooler without these extra features!
				if (Sioux.IsWarning) Sioux.Warning("DSP Web Server is disabled! Multiple features will not be available without this component.");
				return;
			}

			if (Sioux.IsVerbose) Sioux.Verbose("Starting DSP Web Server...");

			bool certificateIsSelfSigned = false;

			try
			{
				//WARNING: On ne peut pas binder un socket sur plusieurs adresses IPV6/IPV4 compatibles avec le même port !
				var endpoints = new List<IDspServerEndPoint>();

				// The name defaults to ServerDns. It becomes both the certificate CN and the
				// server's ServerName.
				string serverName = this.ConfigDsp.GetString("web/server-name", this.ServerDns);

				// Captured by GetOrCreateCertificate and checked once after all certificates are
				// handled, so a single SaveLater covers every certificate generated and the
				// default name written back.
				bool configHasChanged = false; // set to true if we modify /config/dsp or /config/certificates and need it to be saved

				// Looks up a certificate by id under "certificates". If the node exists, its
				// base64 text and "key" attribute must both be non-blank, or
				// InvalidOperationException is thrown. If it is absent, a self-signed certificate
				// is generated and appended. In both cases the bytes and password are loaded into
				// the endpoint.
				void GetOrCreateCertificate(DspSocketEndPoint endpoint, string certId)
				{
					byte[] data;
					string pwd;

					// Lookup is by the id attribute only. When both endpoints use the same id, the
					// second call finds the node the first call appended and reuses that
					// certificate.
					var certNode = this.ConfigRoot.SelectSingleNode("certificates/certificate[@id='" + certId + "']");
					if (certNode != null)
					{ // Make sure that the DSP web server own certificate is still available
						string certBase64 = certNode.InnerText;
						if (string.IsNullOrWhiteSpace(certBase64))
						{
							Sioux.Fatal("The HTTP Web Server's SSL certificate is missing!");
							throw new InvalidOperationException("The SSL certificate is missing! The HTTP Web Server will not start!");
						}

						try
						{
							data = Convert.FromBase64String(certBase64);
						}
						catch (FormatException fe)
						{
							Sioux.Fatal("The HTTP Web Server's SSL certificate is corrupted!", fe);
							throw new InvalidOperationException("The SSL certificate is corrupted! The HTTP Web Server will not start!", fe);
						}

						pwd = certNode.GetAttribute("key");
						if (string.IsNullOrWhiteSpace(pwd))
						{
							Sioux.Fatal("The HTTP Web Server's SSL certificate key is missing!");
							throw new InvalidOperationException("The SSL certificate key is missing! The HTTP Web Server will not start!");
						}
					}
					else
					{ // Create a new certificate, signed by our root CA if exists!
						if (Sioux.IsInfo) Sioux.Info($"No SSL certificate found. Will generate a new certificate for the HTTP Web Server, using '{serverName}' has Server Name");
						pwd = SecurityExtensions.GeneratePassword();

						// Alt names are split on ';' or ',' with empty entries dropped, so
						// "a;b,,c" gives three names.
						var sans = this.ConfigDsp.GetString("web/ssl-certificate-alt-names", string.Empty).Split([';', ','], StringSplitOptions.RemoveEmptyEntries).ToList();
						if (sans.Count == 0)
						{ // autodiscovery
							// Autodiscovery starts with the local server id (or the NetBIOS name)
							// and then adds the addresses resolved for serverName, or for the
							// fully qualified DNS name when serverName is null.
							sans.Add(this.ConfigServer.GetString("local/@id", HardwareInfo.GetComputerNameNetBIOS()));
							var addrs = System.Net.Dns.GetHostAddresses(serverName ?? HardwareInfo.GetComputerNameDnsFullyQualified());
							bool hasIpv4 = addrs.Any(pv => pv.AddressFamily == AddressFamily.InterNetwork);
							if (hasIpv4)
							{
								// Exclure les @ IPv6
								addrs = addrs
									.Where(qg => qg.AddressFamily == AddressFamily.InterNetwork)
									.Where(qg => !IPAddress.IsLoopback(qg) && !IPAddressHelpers.IsLinkLocal(qg))
									.ToArray();
							}
							sans.AddRange(addrs.Select(rl => rl.ToString()));
						}

						// generate a self-signed certificate
						data = DspWebServer.CreateNewSelfSignedCertificate(
							serverName: serverName,
							password: pwd,
							altNames: sans
						);

						// The new node records id, key, issue time, a self-signed flag and the
						// base64 body, so the next start takes the load branch above instead of
						// generating again.
						var certsNode = this.ConfigRoot.GetOrCreateNode("certificates");
						var newCertNode = certsNode.OwnerDocument.CreateElement("certificate");
						newCertNode.SetAttribute("id", certId);
						newCertNode.SetAttribute("key", pwd);
						newCertNode.SetAttribute("issued", DateTime.Now);
						newCertNode.SetAttribute("self-signed", true);
						newCertNode.InnerText = Convert.ToBase64String(data);
						certsNode.AppendChild(newCertNode);
						if (Sioux.IsInfo) Sioux.Info($"A new SSL certificate ('CN={serverName}') has been generated for HTTP Web Server (alt names: {string.Join("; ", sans)})");
						configHasChanged = true;
					}

					// Both branches meet here with data and pwd set. The stream is disposed when
					// the local function returns.
					using var stream = new MemoryStream(data);
					endpoint.LoadSslCertificate(certId, stream, pwd);
				}

				// main endpoint (SSL mandatory!)
				var config = this.ConfigDsp.GetConfigNode("web");
				// The primary endpoint gets no fallback node. Its port defaults to the server's
				// default SSL port.
				var mainEndpoint = CreateSecureEndpoint(config, default, DspWebServer.GetDefaultPort(sslEnabled: true));

				if (mainEndpoint == null)
				{
					if (Sioux.IsFatal) Sioux.Fatal("Missing configuration for primary endpoint of DSP Web server! Please ensure the /config/dsp/web sub-section is present and valid!");
				}
				else
				{
					endpoints.Add(mainEndpoint);
					// The primary endpoint's protocol set is stored on the context and later
					// passed to the DspWebServer constructor.
					this.ServerSslProtocols = mainEndpoint.SecureProtocols;
				}

				// The secondary endpoint exists only when https/server-enabled is true. It
				// defaults to port 443 and inherits bind address, ssl-protocols and
				// ssl-usestrongcrypto from the "web" node.
				var secondaryEndpoint = this.ConfigDsp.GetBoolean("https/server-enabled", false)
					? CreateSecureEndpoint(this.ConfigDsp.GetConfigNode("https"), this.ConfigDsp.GetConfigNode("web"), 443)
					: null;
				if (secondaryEndpoint != null)
				{
					// Only a clash of both port and address is rejected. The same port on a
					// different bind address is accepted.
					if (secondaryEndpoint.ListeningPort == mainEndpoint!.ListeningPort && secondaryEndpoint.Address.Equals(mainEndpoint.Address))
					{
						Sioux.Fatal($"Cannod add secondary secure endpoint {secondaryEndpoint} because it uses the sort port and bind address as the primary port!");
					}
					else
					{
						Sioux.Info($"Adding secondary secure endpoint {secondaryEndpoint} to DSP Web Server");
						endpoints.Add(secondaryEndpoint);
					}
				}

				// generate/load the ssl certificates
				string certName = this.ConfigDsp.GetString("web/ssl-certificate", null);
				// A missing name defaults to "http-server" and is written back into the config so
				// the saved file names the certificate explicitly.
				if (string.IsNullOrEmpty(certName))
				{
					certName = "http-server";
					this.ConfigDsp.SetString("web/ssl-certificate", certName);
					configHasChanged = true;
				}
				else
				{
					// A configured name must be a valid XML id before it is placed in the XPath
					// lookup.
					certName.CheckIsValidXmlId();
				}
				GetOrCreateCertificate(mainEndpoint!, certName);


				if (secondaryEndpoint != null)
				{
					// The secondary endpoint defaults to the primary's certificate name, so both
					// share one certificate unless https/ssl-certificate is set.
					certName = this.ConfigDsp.GetString("https/ssl-certificate", certName);
					if (string.IsNullOrEmpty(certName))
					{
						certName = "http-server";
					}
					GetOrCreateCertificate(secondaryEndpoint, certName);
				}

				// Saving happens after both certificate steps, so a generated certificate and the
				// defaulted name persist together.
				if (configHasChanged)
				{
					Config.SaveLater();
				}

				// The plain endpoint is added unless web/ssl-only is true. It shares the "web"
				// node, so bind address and listen-depth match the primary, while its port comes
				// from plain-port.
				DspSocketEndPoint? insecureEndpoint = !this.ConfigDsp.GetBoolean("web/ssl-only", false)
					? CreateInsecureEndpoint(this.ConfigDsp.GetConfigNode("web"))
					: null;

				if (insecureEndpoint != null)
				{
					// add the unsecure 
					Sioux.Info($"Adding secondary insecure endpoint {insecureEndpoint} to DSP Web Server");
					endpoints.Add(insecureEndpoint);
				}

				// Endpoints are passed in the order primary, secondary, plain.
				var server = new DspWebServer(endpoints, this.ServerSslProtocols)
				{
					ServerName = serverName,
				};

				// configure the server
				if (this.ConfigDsp.GetBoolean("web/allow-keep-alive", true))
				{
					// timeout
					int keepAliveTimeout = this.ConfigDsp.GetInt("web/keep-alive-duration", 0);
					// A missing or zero duration keeps the server's own keep-alive timeout.
					if (keepAliveTimeout > 0)
					{
						server.KeepAliveTimeout = TimeSpan.FromSeconds(keepAliveTimeout);
					}

					// count
					int keepAliveMaxCount = this.ConfigDsp.GetInt("web/keep-alive-max-count", 10_000);
					// The count defaults to 10,000. A negative value leaves the server default,
					// and 0 means unlimited reuse per socket.
					if (keepAliveMaxCount >= 0)
					{ // 0 is infinite use count
						server.KeepAliveMaxCount = keepAliveMaxCount;
					}

					if (Sioux.IsDebug) Sioux.Debug($"Keep Alive is enabled on DSP Server with timeout {server.KeepAliveTimeout}{(keepAliveMaxCount == 0 ?" with infinite use count" : $" and a maximum of {keepAliveMaxCount:N0} uses per socket")}");
				}
				else
				{
					server.AllowKeepAlive = false;
					if (Sioux.IsInfo) Sioux.Info("Keep Alive is disabled on DSP Server");
				}

				if (this.ConfigDsp.GetBoolean("web/allow-auto-compression", true))
				{
					server.DynamicContentCompression = DspDynamicCompressionMode.Auto;
					if (Sioux.IsDebug) Sioux.Debug("Dynamic content compression is set to '" + server.DynamicContentCompression + "' on DSP Server");
				}
				else
				{
					server.DynamicContentCompression = DspDynamicCompressionMode.None;
					if (Sioux.IsInfo) Sioux.Info("Dynamic content compression is disabled on DSP Server");
				}

				// This sets 65,536 clients, but a positive web/max-clients read just below
				// overrides it.
				if (this.ConfigDsp.GetBoolean("web/optimize-mass-clients", false))
				{
					server.OptimizeForMassClients = true;
					server.MaxConnectedClients = 0x10000;
					if (Sioux.IsInfo) Sioux.Info("Optimizing DSP server for a lot concurrent connections");
				}
				if (this.ConfigDsp.GetBoolean("web/optimize-lan", false))
				{
					server.OptimizeForLocalNetwork = true;
					if (Sioux.IsInfo) Sioux.Info("Optimizing DSP server for LAN connections");
				}

				int maxClients = this.ConfigDsp.GetInt("web/max-clients", 0);
				if (maxClients > 0)
				{
					server.MaxConnectedClients = maxClients;
					if (Sioux.IsInfo) Sioux.Info($"Allowing a maximum of {server.MaxConnectedClients:N0} clients on DSP Server");
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug($"Allowing a maximum of {server.MaxConnectedClients:N0} clients on DSP Server");
				}

				// The -1 default leaves the server's limit untouched, while an explicit 0 is
				// applied as given.
				int maxContentLength = this.ConfigDsp.GetInt("web/max-content-length", -1);
				if (maxContentLength >= 0)
				{
					server.MaxRequestContentLength = maxContentLength;
					if (Sioux.IsInfo) Sioux.Info($"Maximum allowed request Content-Length set to {server.MaxRequestContentLength} bytes on DSP Server");
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug($"Maximum allowed request Content-Length is {server.MaxRequestContentLength} bytes on DSP Server");
				}

				// timeouts

				double timeout = this.ConfigDsp.GetDouble("web/timeout-connection", 0);
				if (timeout > 0)
				{
					server.ClientConnectTimeout = TimeSpan.FromSeconds(timeout);
				}

				timeout = this.ConfigDsp.GetDouble("web/timeout-receive", 0);
				if (timeout > 0)
				{
					server.ClientReceiveTimeout = TimeSpan.FromSeconds(timeout);
				}

				timeout = this.ConfigDsp.GetDouble("web/timeout-chunk-receive", 0);
				if (timeout > 0)
				{
					// A configured chunk timeout always wins. The license check below runs only
					// when none is set, giving 10 minutes when the BASIC counter is non-zero.
					server.ClientChunkReceiveTimeout = TimeSpan.FromSeconds(timeout);
				}
				else
				{
					LicenseCounter p = default;
					if (this.License.GetCounter(InstanceType.BASIC.ToString(), p).IsNonZero)
					{ // si on a le droit au print-on-demand (licence BASIC) alors on rallonge le timeout, au cas où l'utilisée navigue sur le site principale
						server.ClientChunkReceiveTimeout = TimeSpan.FromMinutes(10);
					}
				}

				timeout = this.ConfigDsp.GetDouble("web/timeout-send", 0);
				if (timeout > 0)
				{
					server.ClientSendTimeout = TimeSpan.FromSeconds(timeout);
				}

				// Applied after the keep-alive block, so a positive value here overrides
				// web/keep-alive-duration.
				timeout = this.ConfigDsp.GetDouble("web/timeout-keep-alive", 0);
				if (timeout > 0)
				{
					server.KeepAliveTimeout = TimeSpan.FromSeconds(timeout);
				}

				// setup reverse proxying

				server.ReverseProxyingMode = DspReverseProxyMode.Disabled;
				// The mode stays Disabled unless the list holds a "*" entry or at least one
				// parsable address.
				if (this.ConfigDsp.GetBoolean("web/reverse-proxy", false))
				{
					var proxies = this.ConfigDsp.SelectNodes("web/trusted-proxies/trusted-proxy");
					if (proxies.Count > 0)
					{ // validate the list of proxies

						bool allowAll = false;
						var trusted = new HashSet<System.Net.IPAddress>();
						foreach (XmlNode node in proxies)
						{
							var addr = node.InnerText.Trim();
							// A "*" entry ends the loop, so any entries after it are not parsed.
							if (addr == "*")
							{
								allowAll = true;
								break;
							}

							// Entries that fail to parse are logged and skipped, while the
							// remaining valid ones are still used.
							if (IPAddress.TryParse(addr, out var x))
							{
								trusted.Add(x);
							}
							else
							{
								Sioux.Warning($"Unable to parse '{node.InnerText}' as a valid IPV4 Address");
							}
						}

						if (allowAll)
						{
							Sioux.Warning("Web server will trust ALL proxies by default! You should only use this mode for tests or when running in an ultra-secure environment!");
							server.ReverseProxyingMode = DspReverseProxyMode.TrustAlways;
						}
						else if (trusted.Count > 0)
						{
							Sioux.Info("Web Server will trust the following reverse proxy hosts: " + string.Join(", ", trusted));
							server.VerifyProxyOrigin = GetTrustedProxyHandler(trusted);
							server.ReverseProxyingMode = DspReverseProxyMode.OnlyForTrustedProxy;
						}
						else
						{
							Sioux.Warning("Web Server is configured to use reverse proxies but none have been configured");
						}
					}
					else
					{
						Sioux.Warning("Web Server is configured to use reverse proxies but none have been configured");
					}
				}
				else
				{
					Sioux.Debug("Web Server will not trust any proxy by default");
				}

				// setup logs

				bool enableLogs = this.ConfigDsp.GetBoolean("web/log-enabled", false);
				// The path is mapped even when logging is off. When logging is on and no path is
				// given, a "DSP" folder beside the trace file is used.
				string? logPath = PathEnv.MapPath(this.ConfigDsp.GetString("web/log-path", null));
				if (enableLogs)
				{
					if (logPath == null)
					{
						logPath = Path.Combine(Path.GetDirectoryName(SiouxTrace.Instance.Path)!, "DSP");
					}
					if (!Directory.Exists(logPath))
					{
						try
						{
							Sioux.Info("Creating DSP log directory " + logPath);
							// A failure to create the directory is only logged, and logging stays
							// enabled with that path.
							Directory.CreateDirectory(logPath);
						}
						catch (Exception e) when (!e.IsFatalError())
						{ // ou NoSpoolPath ?
							Sioux.Error("Failed to create the DSP log directory " + logPath, e);
						}
					}
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Logs are disabled on DSP Server");
				}
				server.LogEnabled = enableLogs;
				if (enableLogs) server.LogPath = logPath!;

				if (this.ConfigDsp.GetBoolean("web/perfcounters-enabled", false))
				{
					if (Sioux.IsDebug) Sioux.Debug("Enabling Performance Counters on DSP Server");
					server.EnablePerformanceCounters = true;
				}

				if (this.ConfigDsp.GetBoolean("web/packet-dump-enabled", false))
				{
					server.PacketDumpEnabled = true;

					if (Sioux.IsInfo) Sioux.Info("Packet dumping is ENABLED on DSP Server! Do not forget to turn this off if you don't need this anymore.");
				}

				// Profiling defaults to OnDemand. The web profiler application is enabled only
				// when the mode is not Disabled and web/web-profiler-enabled is true.
				var profilerMode = this.ConfigDsp.GetEnum("web/profiling-mode", DspProfilingMode.OnDemand);
				server.ProfilingMode = profilerMode;
				switch (profilerMode)
				{
					case DspProfilingMode.Enabled:
						if (Sioux.IsWarning) Sioux.Warning("Profiling is ENABLED by default on the DSP Server, and EVERY request will be monitored! Do not forget to turn this off if you don't need this anymore.");
						break;

					case DspProfilingMode.OnDemand:
						if (Sioux.IsDebug) Sioux.Debug("Profiling is allowed on the DSP Server, and will only be enabled by applications requesting it.");
						break;

					case DspProfilingMode.Disabled:
						if (Sioux.IsInfo) Sioux.Info("Profiling is DISABLED on the DSP Server! If you want to profile an application, you will first need to change this setting.");
						break;
				}

				// The web profiler is only exposed when profiling is not Disabled.
				if (profilerMode != DspProfilingMode.Disabled && this.ConfigDsp.GetBoolean("web/web-profiler-enabled", false))
				{
					var app = server.EnableWebProfilerApplication();
					if (Sioux.IsDebug) Sioux.Debug($"Enabled web access to Profiler on DSP Server at {app.ApplicationPath}");
				}

				// setup default/fallback handler
				server.SetFallbackApplication(new DspSimpleApplicationHander(
					id: "DFLT",
					path: "/*",
					async (req) =>
					{
						// The fallback handles paths no registered application served. "~/" and
						// "~/status" return HTML-encoded identity for browsers, JSON (including
						// uptime) for AJAX calls, or a bare success otherwise. "~/ping" succeeds,
						// "~/discover" and "~/chrome" are forwarded internally to API paths, and
						// anything else is 404.
						if (req.VirtualUri == "~/" || req.VirtualUri == "~/status")
						{
							if (req.Request.IsHtmlRequest)
							{
								return DspResult.AsHtml($"<html><head><title>{HtmlEncoder.Encode(ServerName)}</title></head><body><p>ID='{HtmlEncoder.Encode(ServerId)}':NAME='{HtmlEncoder.Encode(ServerName)}':DNS='{HtmlEncoder.Encode(ServerDns)}':VER='{HtmlEncoder.Encode(ServerVersion)}':GUID='{HtmlEncoder.Encode(this.Server?.Guid)}'</p></body></html>");
							}
							else if (req.Request.IsAjaxRequest)
							{
								return new DspJsonResult(new
								{
									id = ServerId,
									serverName = ServerName,
									dns = ServerDns,
									version = ServerVersion,
									guid = this.Server?.Guid,
									uptime = this.ServiceUptime
								});
							}
							else
							{
								return DspResult.Success;
							}
						}
						else if (req.VirtualUri == "~/ping")
						{ // anonymous user requesting some service description
							return DspResult.Success;
						}
						else if (req.VirtualUri == "~/discover")
						{
							return await req.Server.RedirectInternally(req, "/api/print/1.0/discover");
						}
						else if (req.VirtualUri == "~/chrome")
						{ // anonymous user requesting some service description
							return await req.Server.RedirectInternally(req, "/api/1.0/chrome");
						}

						return DspResult.NotFound;
					}));

				// The server is assigned and a replication session manager is created, then
				// UpdateWebServicesList runs before the server is registered and started.
				this.HttpServer = server;

				this.ReplicationSessionManager = new ReplicationSessionManager(this.Clock);

				UpdateWebServicesList();

				WebServices.Register(server);
				server.Start();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Any non-fatal failure logs the localized crash message and clears HttpServer, so
				// callers see no server.
				Sioux.Fatal(WmlMessages.CurrentApplication.GetLanguagePack(allowDefault: false).GetMessage("whiteboard/alert/dspwebservercrash"), e);
				if (certificateIsSelfSigned)
				{
					Sioux.Error("The pre-existing P12 file (containing the SSL certificate of the DSP web server) does not seem to have been generated by us ! Please delete or remove the file and try again");
				}
				this.HttpServer = null;
			}

			// The set is captured by the returned delegate. It accepts a non-null address that is
			// loopback or in the set, and ignores the secure flag, context and depth.
			Func<IPAddress, bool, DspWebContext, int, bool> GetTrustedProxyHandler(HashSet<IPAddress> trusted)
			{ // capture the list of trusted proxies
				return (sb, secure, ctx, depth) => sb != null && (IPAddress.IsLoopback(sb) || trusted.Contains(sb));
			}
		}

		/// <summary>
		/// Unlike the restart path, the server is unregistered before Stop, and Stop is called
		/// without checking IsRunning. The replication manager is disposed here as well, and
		/// non-fatal failures are logged as a warning.
		/// </summary>
		internal void StopDspWebServer()
		{
			try
			{
				// stop the web site
				if (this.HttpServer is { } server)
				{
					Sioux.Info("Stopping DSP Web Server...");

					this.HttpServer = null;
					WebServices.Unregister(server);
					server.Stop();
					server.Dispose();
				}

				// close the replication sessions
				if (this.ReplicationSessionManager is { } replicationManager)
				{
					this.ReplicationSessionManager = null;
					replicationManager.Dispose();
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("DSP Web Server failed to stop: [" + e.GetType().Name + "] " + e.Message);
			}
		}

		#endregion

		#region IPP Server...

		/// <summary>
		/// An existing IPP server is shut down with the reboot message first. Constructing
		/// IppServerManager is what starts the server, and unlike the web server, a construction
		/// failure is logged and rethrown.
		/// </summary>
		internal void StartIppServerIfPossible()
		{
			if (this.IppServer != null)
			{ // kill current server
				this.StopIppServer(reboot: true);
				this.IppServer = null;
			}

			var enabled = this.ConfigDsp.GetBoolean("ipp/server-enabled", true);
			if (!enabled)
			{
				if (Sioux.IsInfo) Sioux.Info("IPP Server is disabled");
				return;
			}

			if (Sioux.IsInfo) Sioux.Info("Starting IPP Server...");

			try
			{
				var options = new IppServerOptions()
				{
				};
				var ipp = new IppServerManager(this, options);
				this.IppServer = ipp;

				if (Sioux.IsInfo) Sioux.Info("IPP Server is started");
			}
			catch (Exception e)
			{
				Sioux.Fatal("Failed to initialize IPP server", e);
				this.IppServer = null;
				throw;
			}
		}

		/// <summary>
		/// Does nothing when no IPP server exists. The "IppServer" web application is unpublished
		/// before Shutdown, and IppServer is cleared in finally even when shutdown throws.
		/// </summary>
		internal void StopIppServer(bool reboot = false)
		{
			if (this.IppServer is { } prev)
			{
				Sioux.Info(reboot ? "Killing previous IPP Server..." : "Stopping IPP Server...");
				try
				{
					if (WebServices.FindApplication("IppServer") is { } app)
					{
						WebServices.Unpublish(app);
					}

					prev.Shutdown();
				}
				catch (Exception e)
				{
					Sioux.Warning("Failed to shutdown IPP server: [" + e.GetType().Name + "] " + e.Message);
				}
				finally
				{
					this.IppServer = null;
				}
			}
		}

		#endregion

		#region Scheduler

		/// <summary>
		/// The JSON task store lives on disk under "%data%" and keeps 50 global and 100 per-task
		/// history entries. The same store instance is given to both EventScheduler and Scheduler.
		/// The scheduler is assigned and defined in Provider before StartAsync, and the returned
		/// task is that start.
		/// </summary>
		internal Task StartSchedulerAsync(CancellationToken ct)
		{
			var store = new JsonDbTaskStore(
				storeGlobalHistory: true,
				nbGlobalHistory: 50,
				storeTaskHistory: true,
				nbTaskHistory: 100,
				path: "%data%",
				inMemory: false,
				resolver: null
			);

			var s = new Scheduler(new EventScheduler(Duration.FromSeconds(15), SystemClock.Instance, store), store);
			this.EventScheduler = s;
			this.Provider.Define(s);
			return s.StartAsync(ct);
		}
		#endregion

	}
}
