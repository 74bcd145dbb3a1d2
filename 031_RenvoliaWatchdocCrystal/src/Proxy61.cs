namespace Renvolia.Watchdoc.Crystal
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography;
	using System.Text;

	using Renvolia.IO.Hashing;
	using Renvolia.Networking;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.SpoolMonitor.Crystal;

	/// <summary>
	/// ComVisible with a fixed ProgId and Guid lets COM clients create this class by name through
	/// its public parameterless constructor; changing the Guid or ProgId breaks every existing COM
	/// registration and every late-bound caller that creates the object by that name.
	/// </summary>
	[ComVisible(true), ProgId("Renvolia.Watchdoc.Proxy61"), Guid("6BA796FF-90C3-43a2-9EE2-4235F64E2414")]
	public sealed class Proxy61
	{

		/// <summary>Local IP</summary>
		private const string RemotedHost = "127.0.0.1";

		/// <summary>Remoting Port</summary>
		private const int RemotedPort = 5744;

		/// <summary>List Type</summary>
		private const string RemotedName = "Watchdoc";

		public static readonly string DEFAULT_SERVER_URI = string.Format("tcp://{0}:{1}/{2}", RemotedHost, RemotedPort, RemotedName);

		/// <summary>
		/// Cached remoting proxy; null until Agent is first read. Once set it is never cleared or
		/// rebuilt, so it stays bound to whatever server URI was current at that first read.
		/// </summary>
		private CrystalAWD m_agent = null;
		/// <summary>
		/// Remoting URL used to create the agent proxy; also the default probe target and part of
		/// every CSRF token's signed message, so changing it changes the tokens this instance
		/// issues.
		/// </summary>
		private String m_serverURI = DEFAULT_SERVER_URI;

		/// <summary>
		/// 32-byte HMAC key created once per process when the type is initialized and shared by all
		/// instances. Because it lives only in memory, CSRF tokens are reproducible only within the
		/// same process lifetime; a restart draws a new key and every earlier token stops matching
		/// newly computed ones.
		/// </summary>
		private static readonly byte[] s_csrfKey = CreateCsrfKey();

		#region Constructors...

		/// <summary>Instanciate a new sample Server</summary>
		public Proxy61() : base()
		{
		}

		#endregion

		#region Internal Properties for Agent...

		/// <summary>
		/// Lazily creates the remote agent proxy. Activator.GetObject only builds a transparent
		/// proxy for the URI; no network traffic happens until a member is called on it, so an
		/// unreachable server surfaces as an exception on the first forwarded call, not here. Every
		/// forwarding member below reads this property, so the first of them to run fixes the
		/// proxy's target.
		/// </summary>
		private CrystalAWD Agent
		{
			get
			{
				// Returning the cached proxy means later changes to ServerURI do not redirect
				// calls made through this property.
				if (m_agent != null) return m_agent;

				//warning, potential bottleneck
				m_agent = (CrystalAWD)Activator.GetObject(typeof(CrystalAWD), m_serverURI );
				return m_agent;
			}
		}

		#endregion

		#region Miscalleneous Properties...

	   /// <summary>Should return true Connection is Initialized</summary>
		public bool IsConnected
		{
			// Reports whether the remote agent answers: creating the proxy alone proves nothing,
			// so the getter forces a real round trip by reading a remote property. Each read costs
			// one remote call.
			get
			{
				if (Agent == null) return false;
				try
				{
					// The value is discarded; the read exists only to make the remoting layer
					// contact the server and throw if it cannot.
					string test = Agent.Version;
				}
				catch (Exception)
				{
					// Any failure (connection refused, timeout, serialization or server error) is
					// folded into false rather than reported.
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Set this before any remote call: Agent reads the value only when it first creates the
		/// proxy. The probe methods and GetCsrfToken read it on every call.
		/// </summary>
		public String ServerURI
		{
			get { return m_serverURI; }
			set { m_serverURI = value;}
		}

		public String ServerName
		{
			// Forwarded as a remote property read; exceptions from the remoting layer propagate to
			// the caller.
			get { return Agent.ServerName; }
		}

		/// <summary>
		/// Forwards the remote version read but turns type-initialization failures caused by a
		/// missing or unloadable assembly into ApplicationException with the file name and the
		/// fusion log in the message, so a COM or script caller sees which component is at fault.
		/// Any other TypeInitializationException is rethrown as is.
		/// </summary>
		public String ServerVersion
		{
			get 
			{
				try
				{
					return Agent.ServerVersion;
				}
				catch (TypeInitializationException e)
				{
					// A missing dependency shows up as FileNotFoundException wrapped inside the
					// type initializer's exception; its FileName and FusionLog name the absent
					// assembly.
					var fe = e.InnerException as FileNotFoundException;
					if (fe != null)
					{
						var msg =
							$"Required component '{fe.FileName}' is missing (used by '{e.TypeName}' in {e.Source}).\r\nMessage: {fe.Message}\r\nFusionLog:\r\n{fe.FusionLog}";
						throw new ApplicationException(msg, e);
					}

					// FileLoadException means the file was found but could not be loaded (for
					// example a version or binding mismatch); handled like the missing-file case
					// but worded as an initialization error.
					var le = e.InnerException as FileLoadException;
					if (le != null)
					{
						var msg =
							$"An error occured while initializing component '{e.TypeName}' (in {e.Source}).\r\n{le.Message}\r\nFusionLog:\r\n\r\n{le.FusionLog}";
						throw new ApplicationException(msg, e);
					}

					// Bare throw keeps the original stack trace for every other inner exception
					// type.
					throw;
				}
			}
		}


		/// <summary>
		/// Reports this assembly's file version read from its file on disk; when that read throws,
		/// it falls back to the assembly version parsed from the full name, so some version string
		/// is returned either way.
		/// </summary>
		public String ProxyVersion
		{
			get
			{
				var asm = typeof (Proxy61).Assembly;
				try
				{
					var fvi = FileVersionInfo.GetVersionInfo(asm.Location);
					return fvi.FileVersion;
				}
				catch (Exception)
				{
					return new System.Reflection.AssemblyName(asm.FullName).Version.ToString();
				}
			}
		}

		/// <summary>
		/// The remote value is a long (see ServerMemoryStr) and is narrowed to int here; the
		/// unchecked cast keeps only the low 32 bits.
		/// </summary>
		public int ServerMemory
		{
			get { return (int) Agent.ServerMemory; }
		}

		/// <summary>
		/// Formats the remote agent's memory figure by repeated integer division by 1024,
		/// truncating at each step. Example: 3,500,000,000 becomes 3,417,968 KB, then 3,337 MB,
		/// then 3337/1024 = 3, giving "3 GB".
		/// </summary>
		public String ServerMemoryStr
		{
			get
			{
				long mem = Agent.ServerMemory;
				// The comparisons are strict, so exactly 1024 stays "1024 bytes" while 2048
				// becomes "2 KB"; likewise 1024 KB prints as "1024 KB".
				if (mem > 1024)
				{
					mem /= 1024; //KB
					if (mem > 1024)
					{
						mem /= 1024; //MB
						if (mem > 1024)
						{
							return String.Format("{0} GB", mem/1024);
						}
						return String.Format("{0} MB", mem);
					}
					return String.Format("{0} KB", mem);
				}
				return String.Format("{0} bytes", mem);
			}
		}

		/// <summary>
		/// Measures this (client-side) process, not the server: working set of the current process,
		/// narrowed from long to int. MRTGGetValue returns this for the WEBMEMORY name.
		/// </summary>
		public int ServerWebMemory
		{
			get { return (int) Process.GetCurrentProcess().WorkingSet64; }
		}

		/// <summary>
		/// CLR version of the process hosting this proxy; compare with ServerCLRVersion to see
		/// whether both sides run the same runtime.
		/// </summary>
		public String ProxyCLRVersion
		{
			get { return Environment.Version.ToString(); }
		}

		/// <summary>
		/// Same information read from the remote side through the agent.
		/// </summary>
		public String ServerCLRVersion
		{
			get { return Agent.ServerCLRVersion; }
		}

		#endregion

		#region CAS Test Properties...

		/// <summary>
		/// The CASLocal members run in this process and the CASRemote members run on the server;
		/// pairing them lets a caller see which side fails an operation. This one returns a fixed
		/// marker that needs no permissions at all.
		/// </summary>
		public String CASLocalDiagSimple
		{
			get { return "TheCakeIsALie"; } //at least, something that is not equal to the same string on the server
		}

		/// <summary>
		/// Reading the machine name exercises environment access locally.
		/// </summary>
		public String CASLocalDiagEnvMachineName
		{
			get { return Environment.MachineName; }
		}

		/// <summary>
		/// Process working set in bytes as text, through Environment.
		/// </summary>
		public String CASLocalDiagEnvMemory
		{
			get { return Environment.WorkingSet.ToString(); }
		}

		/// <summary>
		/// Reflection check: loads the agent type's assembly name and returns its version, so it
		/// also fails if that assembly cannot be resolved locally.
		/// </summary>
		public String CASLocalDiagReflection
		{
			get
			{
				var fvi = new System.Reflection.AssemblyName(typeof(CrystalAWD).Assembly.FullName).Version;
				return fvi.ToString();
			}
		}

		/// <summary>
		/// Handle count comes from the Process class, which queries the operating system, so this
		/// exercises that kind of access locally.
		/// </summary>
		public String CASLocalDiagUnmanagedCode
		{
			get
			{
				return Process.GetCurrentProcess().HandleCount.ToString();
			}
		}

		/// <summary>
		/// Confirms only that a proxy object could be created; as noted on Agent, that does not
		/// contact the server, so success here does not mean the server is reachable.
		/// </summary>
		public String CASLocalDiagRemotingSetup
		{
			get
			{
				if (Agent == null) 
				{
					throw new InvalidOperationException("Could not create 'Agent' object");
				}
				else
				{
					return "HugeSuccess";
				}
			}
		}

		/// <summary>
		/// Each CASRemote member is one remote property read; its value is produced by the server,
		/// and a failure arrives as an exception from the remoting call.
		/// </summary>
		public String CASRemoteDiagRemoting
		{
			get { return Agent.CASDiagRemoting; }
		}

		public String CASRemoteDiagEnvMachineName
		{
			get { return Agent.CASDiagEnvMachineName; }
		}

		public String CASRemoteDiagEnvMemory
		{
			get { return Agent.CASDiagEnvMemory; }
		}

		public String CASRemoteDiagReflection
		{
			get { return Agent.CASDiagReflection; }
		}

		public String CASRemoteDiagUnsafeCode
		{
			get { return Agent.CASDiagUnsafeCode; }
		}

		public String CASRemoteDiagUnmanagedCode
		{
			get { return Agent.CASDiagUnmanagedCode; }
		}

		#endregion

		#region Login...

		/// <summary>
		/// Result of one reachability probe. Success is set only on the final "OK" path; every
		/// failure path returns early with Result and, for most failures, ErrorCode or ErrorMessage
		/// filled in. The Has* flags say which of the optional readings are meaningful.
		/// </summary>
		private struct ServerInfo
		{
			public bool Success;
			public string Result;
			public string ErrorCode;
			public string ErrorMessage;
			public Uri Uri;
			public bool IsLocal;
			public string HostName;
			public bool HasIpAddress;
			public IPAddress IpAddress;
			public bool HasPing;
			public TimeSpan PingTime;
			public bool HasTcp;
			public TimeSpan TcpTime;

		   /// <summary>
		   /// Probes a URL in stages and stops at the first failure: parse it, treat loopback or
		   /// this machine's name as local, otherwise either ping (tryPing) or only resolve DNS,
		   /// then optionally open a TCP connection to the URL's port. Results are codes such as
		   /// OK, DNSNOTFOUND, PINGTIMEOUT, PINGERROR, TCPNOTRESPONDING, TCPERROR or ERROR; no
		   /// exception escapes. With both probes enabled a remote host can cost up to two 500 ms
		   /// waits.
		   /// </summary>
		   public static ServerInfo GetServerAvailability(String url, bool tryPing, bool tryTcpConnect)
			{
				var res = new ServerInfo();

				try
				{
					// A malformed or relative URL throws UriFormatException here; the outer catch
					// reports it as Result "ERROR" with Uri left null.
					Uri uri = new Uri(url);
					res.Uri = uri;

					// Lower-cased so the comparisons below ignore case.
					string hostname = uri.Host.ToLowerInvariant();
					res.HostName = hostname;

					// Local targets skip DNS and ping and are treated as reachable at once at
					// IPAddress.Loopback with zero ping time; the machine-name comparison is
					// case-insensitive because both sides are lower-cased.
					if (hostname == RemotedHost || hostname == "::1" /* IPv6 */ || hostname == "localhost" || hostname == Environment.MachineName.ToLowerInvariant())
					{
						res.IsLocal = true;
						res.HasIpAddress = true;
						res.IpAddress = IPAddress.Loopback;
						res.HasPing = true;
						res.PingTime = TimeSpan.Zero;
					}
					else
					{
						// tryPing chooses between a real ping (which also resolves the name) and a
						// DNS-only lookup that assumes the host answers.
						if (tryPing)
						{
							// The Ping helper is created with a 500 ms timeout, which bounds this
							// step.
							var ping = new Ping(TimeSpan.FromMilliseconds(500));
							// Send returns false on any failure; LastError then says why, and each
							// case below returns immediately with Success still false.
							if (!ping.Send(hostname))
							{
								// Even on failure the helper may know the resolved address, so it
								// is kept and HasIpAddress says whether one was found.
								res.IpAddress = ping.RemoteHost;
								res.HasIpAddress = res.IpAddress != null;

								// Maps helper error codes to result strings: DNS failure leaves
								// ErrorCode null; timeout, socket and internal failures get fixed
								// codes; any other value uses the enum name as the code under
								// PINGERROR.
								switch (ping.LastError)
								{
									case Ping.PingErrorCode.DnsNotFound:
										res.Result = "DNSNOTFOUND";
										return res;
									case Ping.PingErrorCode.TimeOut:
										res.Result = "PINGTIMEOUT";
										res.ErrorCode = "TimeOut";
										return res;
									case Ping.PingErrorCode.SocketError:
										res.Result = "PINGERROR";
										res.ErrorCode = "SocketError";
										return res;
									case Ping.PingErrorCode.Failed:
										res.Result = "PINGERROR";
										res.ErrorCode = "InternalPingError";
										return res;
									default:
										res.Result = "PINGERROR";
										res.ErrorCode = ping.LastError.ToString();
										return res;
								}
							}

							// Ping succeeded: the helper's round-trip time and resolved address
							// become the reported ping data.
							res.HasPing = true;
							res.PingTime = ping.Roundtrip;
							res.IpAddress = ping.RemoteHost;
							res.HasIpAddress = true;
						}
						else
						{
							// DNS-only path. The returned string is validated before
							// IPAddress.Parse because Parse throws on a malformed value; an
							// unresolvable name becomes DNSNOTFOUND instead of a generic ERROR.
							var ip = DnsHelper.Instance.GetHostIp(hostname, false);
							res.HasIpAddress = IPAddressHelpers.IsValidIP(ip);
							if (!res.HasIpAddress)
							{
								res.Result = "DNSNOTFOUND";
								return res;
							}

							res.IpAddress = IPAddress.Parse(ip);
							// No ping was sent, yet HasPing is set with zero time, so later stages
							// and the output treat the host as answering.
							res.HasPing = true;
							res.PingTime = TimeSpan.Zero;
						}
					}

					// try a TCP connection ?
					if (tryTcpConnect)
					{
						// Every earlier path that reaches here has set IpAddress (loopback, the
						// ping's address or the parsed DNS result), so this is the address used
						// for the connect.
						var ip = res.IpAddress;
						// Timing starts before the socket is created, so TcpTime includes socket
						// setup as well as the handshake.
						long startTime = HiPerfTimer.Ticks;
						//From http://msdn.microsoft.com/en-us/library/system.net.sockets.socket.aspx
						using (var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
						{
							try
							{
								IAsyncResult result = s.BeginConnect(ip, uri.Port, null, null);
								// Blocks for at most 500 ms; false means the handshake had not
								// finished in that time.
								bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(500), true);
								if (!success)
								{ // La connection n'a pas pu être établie
									// Closing abandons the pending connect before returning; the
									// using block then disposes the socket.
									s.Close();
									res.Result = "TCPNOTRESPONDING";
									res.ErrorCode = "TimeOut";
									return res;
								}
								// EndConnect completes the attempt and throws SocketException if
								// it failed, e.g. connection refused, which the handler below
								// reports with its SocketError name.
								s.EndConnect(result);
							}
							catch (SocketException e)
							{
								// Socket failures keep the SocketError enum name as the code, e.g.
								// "ConnectionRefused", plus the system message.
								res.Result = "TCPERROR";
								res.ErrorCode = e.SocketErrorCode.ToString();
								res.ErrorMessage = e.Message;
								return res;
							}
							catch (Exception e)
							{
								// Any other exception during connect uses its type name as the
								// code, so one bad host never escapes as an exception.
								res.Result = "TCPERROR";
								res.ErrorCode = e.GetType().Name;
								res.ErrorMessage = e.Message;
								return res;
							}
						}
						// Elapsed time measured by the high-resolution timer from the start tick
						// taken above.
						res.TcpTime = HiPerfTimer.GetElapsedTimeSince(startTime);
						res.HasTcp = true;
					}
					else
					{
						// Every path that reaches this point has set both HasIpAddress and
						// HasPing, so without a connect attempt TCP is reported as available with
						// zero time.
						res.HasTcp = res.HasIpAddress && res.HasPing;
						res.TcpTime = TimeSpan.Zero;
					}

					// Reached only when no stage returned early; this is the single place Success
					// becomes true.
					res.Result = "OK";
					res.Success = true;
					return res;
				}
				catch (Exception e)
				{
					// Catch-all for failures outside the socket block, such as URI parsing or DNS
					// helper exceptions; Result "ERROR" with the exception type name as code.
					res.Result = "ERROR";
					res.ErrorCode = e.GetType().Name;
					res.ErrorMessage = e.Message;
					return res;
				}
			}

			public override string ToString()
			{
				if (Success)
				{
					return Result + "|" +
						(HasIpAddress ? IpAddress.ToString() : HostName) + "|" +
						Math.Ceiling(PingTime.TotalMilliseconds) + "ms";
				}
				else
				{
					// Failure form is result, code and message, with the host name in place of a
					// null message, e.g. "TCPNOTRESPONDING|TimeOut|srv01" or "DNSNOTFOUND||srv01"
					// since DNS failures leave the code null (null concatenates as empty).
					return Result + "|" + ErrorCode + "|" + (ErrorMessage ?? HostName);
				}
			}

			/// <summary>
			/// Builds a flat JSON object. errorCode, errorMessage, ipAddress, pingTime and tcpTime
			/// are written only when meaningful, so consumers must treat them as optional; success,
			/// result, uri, local, hostName, ping and tcp are always present. Times are
			/// TotalMilliseconds values, so they may have fractions.
			/// </summary>
			public string ToJson()
			{
				var builder = new SimpleJsonBuilder();
				var token = builder.BeginObject();
				builder.Add("success", this.Success);
				builder.Add("result", this.Result);
				if (this.ErrorCode != null) builder.Add("errorCode", this.ErrorCode);
				if (this.ErrorMessage != null) builder.Add("errorMessage", this.ErrorMessage);
				// uri is null when parsing failed, so the key is still written but with a null
				// value.
				builder.Add("uri", this.Uri == null ? null : this.Uri.ToString());
				builder.Add("local", this.IsLocal);
				builder.Add("hostName", this.HostName);
				// Guarded by HasIpAddress because IpAddress can be null after a failed ping or DNS
				// lookup.
				if (this.HasIpAddress) builder.Add("ipAddress", this.IpAddress.ToString());
				builder.Add("ping", this.HasPing);
				if (this.HasPing) builder.Add("pingTime", this.PingTime.TotalMilliseconds);
				builder.Add("tcp", this.HasTcp);
				if (this.HasTcp) builder.Add("tcpTime", this.TcpTime.TotalMilliseconds);
				builder.EndObject(token);
				return builder.ToString();
			}

			/// <summary>
			/// Same fields and the same optional rules as ToJson, written as attributes of a single
			/// self-closing server-status element.
			/// </summary>
			public string ToXml()
			{
				var builder = new CrystalXmlBuilder();
				builder.Write("<server-status");
				builder.WriteAttribute("success", this.Success);
				builder.WriteAttribute("result", this.Result);
				if (this.ErrorCode != null) builder.WriteAttribute("errorCode", this.ErrorCode);
				if (this.ErrorMessage != null) builder.WriteAttribute("errorMessage", this.ErrorMessage);
				builder.WriteAttribute("uri", this.Uri == null ? null : this.Uri.ToString());
				builder.WriteAttribute("local", this.IsLocal);
				builder.WriteAttribute("hostName", this.HostName);
				if (this.HasIpAddress) builder.WriteAttribute("ipAddress", this.IpAddress.ToString());
				builder.WriteAttribute("ping", this.HasPing);
				if (this.HasPing) builder.WriteAttribute("pingTime", this.PingTime.TotalMilliseconds);
				builder.WriteAttribute("tcp", this.HasTcp);
				if (this.HasTcp) builder.WriteAttribute("tcpTime", this.TcpTime.TotalMilliseconds);
				// Closes the element itself; the builder's Close then returns the accumulated
				// text.
				builder.WriteLine("/>");
				return builder.Close();
			}
		}

		/// <summary>
		/// Check server availability by connecting to the server through remoting
		/// </summary>
		/// <param name="url">URL to check, with form tcp://localhost:5744/Watchdoc</param>
		/// <returns>"OK", "ERROR", "DNSNOTFOUND", "PINGERROR", "TCPNOTRESPONDING" </returns>
		[Obsolete("Use the CheckServiceAvailability method instead")]
		public String TryPingServer(String url)
		{
			// Null or empty falls back to this instance's current server URI, not the static
			// default.
			if (String.IsNullOrEmpty(url))
				url = this.m_serverURI;

			// Always runs both the ping and the TCP stage and returns the legacy pipe format only.
			var info = ServerInfo.GetServerAvailability(url, true, true);
			return info.ToString();
		}

		/// <summary>
		/// Runs the probe with caller-chosen stages and formats it as "legacy" (pipe text), "xml"
		/// or "json"; the type names are matched exactly, so "JSON" is rejected.
		/// </summary>
		public String CheckServiceAvailability(String url, String resultType, bool checkPing, bool checkTcp)
		{
			if (String.IsNullOrEmpty(url))
				url = this.m_serverURI;

			// Checked after the URL fallback, so a null resultType throws ArgumentNullException
			// before any network activity.
			if (resultType == null) throw new ArgumentNullException("resultType");

			// The probe runs before the result type is matched, so an unsupported type is reported
			// only after the probe has finished.
			var info = ServerInfo.GetServerAvailability(url, checkPing, checkTcp);

			switch(resultType)
			{
				case "legacy": return info.ToString();
				case "xml": return info.ToXml();
				case "json": return info.ToJson();
				// Unknown, non-null types throw ArgumentException naming the resultType parameter.
				default: throw new ArgumentException("Result type not supported", "resultType");
			}
		}

		/// <summary>
		/// From here on most members are pure pass-throughs: arguments go to the agent method of
		/// the same name unchanged and its result or exception comes straight back, with the first
		/// such call creating the remoting proxy.
		/// </summary>
		public String AutoDetectInstance(String ip, String userAgent)
		{
			return Agent.AutoDetectInstance(ip, userAgent);
		}

		public String GetInstanceInfo(String instance, String ip, String userAgent)
		{
			return Agent.GetInstanceInfo(instance, ip, userAgent);
		}

		/// <summary>
		/// All eleven login arguments, including the password, travel to the agent over the
		/// remoting channel exactly as received; the returned string is whatever the agent
		/// produces.
		/// </summary>
		public String Login(String instance, String mode, String name, String domain, String password, String station, String printer, String code, String ip, String userAgent, String culture)
		{
			return Agent.Login(instance, mode, name, domain, password, station, printer, code, ip, userAgent, culture);
		}

		/// <summary>
		/// The session id given here is the value the other session-based members take as their
		/// first argument.
		/// </summary>
		public bool Logoff(String session_id)
		{
			return Agent.Logoff(session_id);
		}

		[Obsolete("This feature is not supported anymore.", true)]
		public String PopupLogin(String popup, String queue_id, String name, String domain, String password, String ip, String userAgent)
		{
			// Obsolete with error=true stops compiled callers from building against this member;
			// late-bound callers such as COM scripts do not see the attribute and reach this throw
			// instead. The same pattern applies to every retired member below.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		/// <summary>
		/// The validity answer is entirely the agent's; nothing is cached here, so each check is a
		/// remote call.
		/// </summary>
		public bool CheckTokenIsValid(String session_id)
		{
			return Agent.CheckTokenIsValid(session_id);
		}

		public bool CheckTokenIsAdmin(String session_id)
		{
			// The local name differs from the agent member it calls, CheckTokenIsWatchdocAdmin.
			return Agent.CheckTokenIsWatchdocAdmin(session_id);
		}

		public void SetTokenCulture(String session_id, String culture)
		{
			Agent.SetTokenCulture(session_id, culture);
		}

		public String GetSessionInfo(String session_id)
		{
			return Agent.GetSessionInfo(session_id);
		}

		/// <summary>
		/// Obtenir un nouveau CSRF Token valide pour une session donnée
		/// </summary>
		/// <param name="session_id">Session en cours</param>
		/// <param name="tag">Tag associé à la page que le jeton autorise (ex: 'Queue.Delete')</param>
		public String GetCsrfToken(String session_id, String tag)
		{
			byte[] data = Encoding.UTF8.GetBytes(ServerURI + ";" + tag + ";" + "Proxy61" + ";" + session_id);
			byte[] mac;
			// HMAC-SHA256 under the per-process random key; the HMAC object is disposed right
			// after the single hash.
			using (var hmac = new HMACSHA256(s_csrfKey))
			{
				mac = hmac.ComputeHash(data);
			}

			// Keeps the first 16 of the 32 MAC bytes; BitConverter writes them as dash-separated
			// hex pairs such as "3F-0A-...", and removing dashes and lower-casing gives exactly 32
			// lowercase hex characters. The same inputs give the same token for as long as the
			// process and its key live.
			return BitConverter.ToString(mac, 0, 16).Replace("-", "").ToLowerInvariant(); // pas de risque pour des colons ici
		}

		/// <summary>
		/// Fills a 32-byte key, matching HMAC-SHA256's hash size, from the system's cryptographic
		/// random number generator; called once from the static field initializer.
		/// </summary>
		private static byte[] CreateCsrfKey()
		{
			var key = new byte[32];
			using (var rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(key);
			}
			return key;
		}

		#endregion

		#region Queues...

		/// <summary>
		/// Queue listing and the picture members return what the agent produces; image members
		/// return raw encoded bytes rather than strings.
		/// </summary>
		public String QueueList(String session_id)
		{
			return Agent.QueueList(session_id);
		}

		/// <summary>
		/// codec defaults to null and is passed on as null; unlike Identicon, no default codec is
		/// chosen here.
		/// </summary>
		public byte[] QueuePicture(String session_id, String queue_id, String group_id, String size, String status, String warning, String filters, string codec = null)
		{
			return Agent.QueuePicture(session_id, queue_id, group_id, size, status, warning, filters, codec);
		}

		public byte[] ServerPicture(String session_id, String server_id, String size, String status, String warning, String filters)
		{
			return Agent.ServerPicture(session_id, server_id, size, status, warning, filters);
		}

		/// <summary>
		/// A null codec is replaced by "PNG" before forwarding, so the agent always receives a
		/// codec name.
		/// </summary>
		public byte[] Identicon(String hashCode, String mode, int size, String codec)
		{
			return Agent.Identicon(hashCode, mode, size, codec ?? "PNG");
		}

		public byte[] UserPicture(String session_id, String userAccount, String userFullName, String usage)
		{
			return Agent.UserPicture(session_id, userAccount, userFullName, usage);
		}

		public byte[] StationPicture(String session_id, String dns, String size, String filters)
		{
			return Agent.StationPicture(session_id, dns, size, filters);
		}

		#endregion

		#region Jobs...

		/// <summary>
		/// Job members forward the session id and job ids unchanged; the agent does all lookup and
		/// authorization.
		/// </summary>
		public String JobGetInfo(String session_id, String jobid)
		{
			return Agent.JobGetInfo(session_id, jobid);
		}

		public String JobList(String session_id, String queue, int start, int count, String sort)
		{
			return Agent.JobList(session_id, queue, start, count, sort);
		}

		public void JobProcess(String session_id, String jobid, String xml)
		{
			Agent.JobProcess(session_id, jobid, xml);
		}

		/// <summary>
		/// idlist, target, delete flag and key are forwarded as given; the returned string is the
		/// agent's result.
		/// </summary>
		public String JobUnblock(String session_id, String idlist, String target, bool delete, String key)
		{
			return Agent.JobUnblock(session_id, idlist, target, delete, key);
		}

		public String PayAndUnblockJobs(string sessionId, string idList, string target, string codeList)
		{
			return Agent.PayAndUnblockJobs(sessionId, idList, target, codeList);
		}

		public String JobDelete(String session_id, String idlist)
		{
			return Agent.JobDelete(session_id, idlist);
		}

		public String JobArchive(String session_id, String idlist, bool delete)
		{
			return Agent.JobArchive(session_id, idlist, delete);
		}

		public void ArchiveDelete(String session_id, String id_list)
		{
			Agent.ArchiveDelete(session_id, id_list);
		}

		public String ArchiveGetInfo(String session_id, String id_list)
		{
			return Agent.ArchiveGetInfo(session_id, id_list);
		}

		public String ArchiveRespawn(String session_id, String idlist, String queue_id, String xml)
		{
			return Agent.ArchiveRespawn(session_id, idlist, queue_id, xml);
		}

		public void ArchiveSetSticky(String session_id, String id_list, bool sticky)
		{
			Agent.ArchiveSetSticky(session_id, id_list, sticky);
		}

		[Obsolete("Use JobPreviewRender(..., filters) instead", true)]
		public byte[] JobPreview(String session_id, String jobid, String key, int page, String size, int width, int height, String quality, String codec, int compression, bool disabled)
		{
			// Kept only so late-bound callers get a clear NotSupportedException; its replacement
			// is JobPreviewRender.
			throw new NotSupportedException("This method is not supported anymore");
		}

		/// <summary>
		/// Demander la génération par le serveur d'un rendu d'un document
		/// </summary>
		/// <param name="session_id"></param>
		/// <param name="jobid">ID du job</param>
		/// <param name="key">Clé de vérification</param>
		/// <param name="page">Numéro de page du document a afficher ('0' pour la vignette globale)</param>
		/// <param name="purpose">Utilisation du rendu: "preview", "gallery", "thumbnail"</param>
		/// <param name="size">Format de papier utilisé pour le rendu ('A4', '160g-A3', ...)</param>
		/// <param name="width">Largeur du rendu souhaité</param>
		/// <param name="height">Hauteur du rendu souhaitée</param>
		/// <param name="quality">Qualité demandée de la vignette générée</param>
		/// <param name="codec">Type d'image a générer (cad la compression à appliquer: jpg, png, ...)</param>
		/// <param name="filters">Filtres à appliquer à l'image.</param>
		/// <returns></returns>
		public byte[] JobPreviewRender(String session_id, String jobid, String key, int page, String purpose, String size, int width, int height, String quality, String codec, string filters)
		{
			// Forwards all eleven rendering parameters in the same order; the returned bytes are
			// the encoded image the agent produced.
			return Agent.JobPreviewRender(session_id, jobid, key, page, purpose, size, width, height, quality, codec, filters);
		}

		/// <summary>
		/// Obtenir la description d'un document sous forme d'un graph XY
		/// </summary>
		/// <param name="session_id"></param>
		/// <param name="jobid"></param>
		/// <param name="key"></param>
		/// <param name="type"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <param name="codec"></param>
		/// <param name="background"></param>
		/// <returns></returns>
		public byte[] JobGraphs(String session_id, String jobid, String key, String type, int width, int height, String codec,String background)
		{
			// Argument order here matches the agent's: dimensions, then codec, then background.
			return Agent.JobGraphs(session_id, jobid, key, type, width, height, codec, background);
		}

		/// <summary>
		/// Obtenir la description de plusieurs jobs
		/// </summary>
		/// <param name="session_id"></param>
		/// <param name="idlist">Liste des Job IDs séparés par ";"</param>
		public String JobGetInfos(String session_id, String idlist)
		{
			// idlist is passed through as one string; any splitting on ";" is the agent's job.
			return Agent.JobGetInfos(session_id, idlist);
		}

		#endregion

		#region Scan Destinations ...

		/// <summary>
		/// Obtenir la liste des destinations de numérisation
		/// </summary>
		/// <param name="session_id"></param>
		/// <returns></returns>
		public string AdminScanDestinationsList(String session_id)
		{
			// Each scan-destination member is a one-line forward; results and errors come only
			// from the agent.
			return Agent.AdminScanDestinationsList(session_id);
		}

		/// <summary>
		/// Obtenir les informations d'une destination de scan
		/// </summary>
		/// <param name="session_id"></param>
		/// <param name="scanDestinationId"></param>
		/// <returns></returns>
		public string AdminScanDestinationGetInfo(String session_id, String scanDestinationId)
		{
			return Agent.AdminScanDestinationGetInfo(session_id, scanDestinationId);
		}

		/// <summary>
		/// Obtenir les informations pour la création d'une nouvelle destination de scan
		/// </summary>
		/// <param name="session_id"></param>
		/// <returns></returns>
		public string AdminScanDestinationGetCreateInfo(String session_id)
		{
			return Agent.AdminScanDestinationGetCreateInfo(session_id);
		}

		/// <summary>
		/// Créer une nouvelle destination de scan
		/// </summary>
		/// <param name="session_id"></param>
		/// <param name="scanDestinationId"></param>
		/// <param name="xml"></param>
		public void AdminScanDestinationCreate(String session_id, String scanDestinationId, String xml)
		{
			// Create, update and delete return nothing here, so failure is signalled only by an
			// exception from the remote call.
			Agent.AdminScanDestinationCreate(session_id, scanDestinationId, xml);
		}

		/// <summary>
		/// Mettre à jour les informations d'une destination de scan
		/// </summary>
		/// <param name="session_id"></param>
		/// <param name="scanDestinationId"></param>
		/// <param name="xml"></param>
		public void AdminScanDestinationUpdateInfo(String session_id, String scanDestinationId, String xml)
		{
			Agent.AdminScanDestinationUpdateInfo(session_id, scanDestinationId, xml);
		}

		/// <summary>
		/// Supprimer une destination de scan
		/// </summary>
		/// <param name="session_id"></param>
		/// <param name="scanDestinationId"></param>
		public void AdminScanDestinationDelete(String session_id, String scanDestinationId)
		{
			Agent.AdminScanDestinationDelete(session_id, scanDestinationId);
		}
		#endregion

		#region Archives...

		/// <summary>
		/// Obtenir des informations détaillées sur les derniers jobs stockés dans l'archives
		/// </summary>
		/// <param name="session_id">id de session pour l'authentification (pas gérée pour l'instant)</param>
		/// <param name="id_list">Liste des identifiants de jobs (séparés par ';')</param>
		/// <returns></returns>
		public String AdminArchiveGetInfo(String session_id, String id_list)
		{
			// Administrative archive access; id_list is forwarded as a single string without
			// splitting.
			return Agent.AdminArchiveGetInfo(session_id, id_list);
		}

		/// <summary>
		/// Obtenir la liste des jobs de archives
		/// </summary>
		/// <param name="session_id"></param>
		/// <param name="filter_domain"></param>
		/// <param name="filter_user"></param>
		/// <param name="filter_fullname"></param>
		/// <param name="filter_title"></param>
		/// <param name="filter_type"></param>
		/// <param name="filter_code"></param>
		/// <param name="filter_station"></param>
		/// <param name="filter_queue"></param>
		/// <param name="date_from"></param>
		/// <param name="date_to"></param>
		/// <param name="sort">Sort</param>
		/// <param name="start">Start</param>
		/// <param name="count">Count</param>
		/// <returns></returns>
		public String AdminArchiveList(String session_id, String filter_domain, String filter_user, String filter_fullname, String filter_title, String filter_type, String filter_code, String filter_station, String filter_queue, String date_from, String date_to, String sort, int start, int count)
		{
			// All eleven filters, sort and paging values travel unchanged; start and count are
			// ints and are not range-checked here.
			return Agent.AdminArchiveList(session_id, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code, filter_station, filter_queue, date_from, date_to, sort, start, count);
		}

		/// <summary>
		/// Supprimer un job particulier de la liste des archives
		/// </summary>
		/// <param name="session_id">id de session pour l'authentification (pas gérée pour l'instant)</param>
		/// <param name="archive_id">id du job sans archive à supprimer</param>
		public void AdminArchiveDelete(String session_id, String archive_id)
		{
			Agent.AdminArchiveDelete(session_id, archive_id);
		}

		/// <summary>
		/// Supprimer tous les jobs de l'archivage correspondant aux filtres
		/// </summary>
		/// <param name="session_id">id de session pour l'authentification</param>
		public void AdminArchiveDeleteAll(String session_id, String filter_domain, String filter_user, String filter_fullname, String filter_title, String filter_type, String filter_code, String filter_station, String filter_queue, String date_from, String date_to)
		{
			// Deletes by the same filter set as the listing, but without sort or paging, and
			// returns nothing, so only an exception signals failure.
			Agent.AdminArchiveDeleteAll(session_id, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code, filter_station, filter_queue, date_from, date_to);
		}

		public void AdminArchiveDeleteList(String session_id, String id_list)
		{
			Agent.AdminArchiveDeleteList(session_id, id_list);
		}

		public void AdminArchiveRefreshIndex(String session_id)
		{
			Agent.AdminArchiveRefreshIndex(session_id);
		}

		/// <summary>
		/// Créer ou recréer un job a partir des détails d'un job archivé
		/// </summary>
		/// <param name="session_id">id de session pour l'authentification (pas gérée pour l'instant)</param>
		/// <param name="id_list">liste d'id de jobs archivés a recréer, séparés par des ';'</param>
		/// <param name="queue_id">nom/id de la queue ou le job doit être recréé</param>
		/// <param name="xml">modifications xml a appliquer au flux recréé</param>
		public String AdminArchiveRespawn(String session_id, String id_list, String queue_id, String xml)
		{
			// Returns the agent's string result for the recreated jobs; queue_id and xml are
			// passed through untouched.
			return Agent.AdminArchiveRespawn(session_id, id_list, queue_id, xml);
		}

		/// <summary>
		/// Obtenir la configuration actuelle d'archivage des jobs
		/// </summary>
		/// <param name="session_id">id de session pour l'authentification</param>
		/// <returns></returns>
		public String AdminArchiveGetConfig(String session_id)
		{
			return Agent.AdminArchiveGetConfig(session_id);
		}

		/// <summary>
		/// Mettre à jour la configuration actuelle d'archivage des jobs
		/// </summary>
		/// <param name="session_id">id de session pour l'authentification</param>
		/// <param name="xml">Nouvelle configuration</param>
		public void AdminArchiveSetConfig(String session_id, String xml)
		{
			Agent.AdminArchiveSetConfig(session_id, xml);
		}

		public void AdminArchiveSetSticky(String session_id, String id_list, bool sticky)
		{
			Agent.AdminArchiveSetSticky(session_id, id_list, sticky);
		}

		#endregion

		#region PMV...

		/// <summary>
		/// Account debit, credit and transfer forward their list and amount strings as text; no
		/// parsing or totalling is done in this class.
		/// </summary>
		public String PMVAccountDebit(String session_id, String code_list, String value_list, String payment_key)
		{
			return Agent.PMVAccountDebit(session_id, code_list, value_list, payment_key);
		}

		public String PMVAccountCredit(String session_id, String code_list, String value_list, String payment_key)
		{
			return Agent.PMVAccountCredit(session_id, code_list, value_list, payment_key);
		}

		public String PMVAccountTransfert(String session_id, String from, String to, String amount)
		{
			return Agent.PMVAccountTransfert(session_id, from, to, amount);
		}

		public String PMVAccountList(String session_id)
		{
		   return Agent.PMVAccountList(session_id);
		}

		public void PMVRegisterTransaction(String session_id, String key, String to)
		{
			Agent.PMVRegisterTransaction(session_id, key, to);
		}

		/// <summary>
		/// Unlike most members these two take no session id; identification travels in domain,
		/// login, key and ip.
		/// </summary>
		public void AdminPMVUpdateUsersAccounts(String domain, String login, String pseudoKey, String ip)
		{
			Agent.AdminPMVUpdateUsersAccounts(domain, login, pseudoKey, ip);
		}

		public void AdminPMVDeleteUsersAccounts(String domain, String login, String pseudoKey, String ip)
		{
			Agent.AdminPMVDeleteUsersAccounts(domain, login, pseudoKey, ip);
		}

		public String AdminPMVListAccounts(String session_id, String domain, String user, String fullname, String pmv_type, String pmv_status, int start, int count, String sort)
		{
			return Agent.AdminPMVListAccounts(session_id, domain, user, fullname, pmv_type, pmv_status, start, count, sort);
		}

		public String AdminPMVListRules(String session_id)
		{
			return Agent.AdminPMVListRules(session_id);
		}

		public String AdminPMVListCodes(String session_id)
		{
			return Agent.AdminPMVListCodes(session_id);
		}

		public String AdminPMVGetRuleInfo(String session_id, String id)
		{
			return Agent.AdminPMVGetRuleInfo(session_id, id);
		}

		public String AdminPMVGetCodeInfo(String session_id, String id)
		{
			return Agent.AdminPMVGetCodeInfo(session_id, id);
		}

		public void AdminPMVCodeDelete(String session_id, String id, bool deletePMV)
		{
			Agent.AdminPMVCodeDelete(session_id, id, deletePMV);
		}

		public void AdminPMVRuleDelete(String session_id, String id)
		{
			Agent.AdminPMVRuleDelete(session_id, id);
		}

		public void AdminPMVRuleUpdateNextReset(String session_id, String id)
		{
			Agent.AdminPMVRuleUpdateNextReset(session_id, id);
		}

		public String AdminPMVGetInfo(String session_id, String id, int start, int count)
		{
			return Agent.AdminPMVGetInfo(session_id, id, start, count);
		}

		public String AdminPMVGetTransactionInfo(String session_id, String id)
		{
			return Agent.AdminPMVGetTransactionInfo(session_id, id);
		}

		public String AdminPMVUpdateCodeInfo(String session_id, String id, String xml)
		{
			return Agent.AdminPMVUpdateCodeInfo(session_id, id, xml);
		}

		public String AdminPMVGetCodeCreateInfo(String session_id)
		{
			return Agent.AdminPMVGetCodeCreateInfo(session_id);
		}

		public String AdminPMVUpdateRuleInfo(String session_id, String id, String xml)
		{
			return Agent.AdminPMVUpdateRuleInfo(session_id, id, xml);
		}

		public String AdminPMVGetRuleCreateInfo(String session_id)
		{
			return Agent.AdminPMVGetRuleCreateInfo(session_id);
		}

		/// <summary>
		/// The admin credit and debit take the amount as float, unlike the string amounts of the
		/// non-admin variants above.
		/// </summary>
		public String AdminPMVAccountCredit(String session_id, String pmv_id, float value, String payment_key)
		{
			return Agent.AdminPMVAccountCredit(session_id, pmv_id, value, payment_key);
		}

		public String AdminPMVAccountDebit(String session_id, String pmv_id, float value, String payment_key)
		{
			return Agent.AdminPMVAccountDebit(session_id, pmv_id, value, payment_key);
		}

		public void AdminPMVAccountLock(String session_id, String pmv_id)
		{
			Agent.AdminPMVAccountLock(session_id, pmv_id);
		}

		public void AdminPMVAccountUnLock(String session_id, String pmv_id)
		{
			Agent.AdminPMVAccountUnLock(session_id, pmv_id);
		}

		public void AdminPMVAccountRaZ(String session_id, String pmv_id)
		{
			Agent.AdminPMVAccountRaZ(session_id, pmv_id);
		}

		public void AdminPMVAccountDelete(String session_id, String pmv_id)
		{
			Agent.AdminPMVAccountDelete(session_id, pmv_id);
		}

		public void AdminPreAuthorizationDelete(String session_id, String preauth_id, String pmv_id)
		{
			Agent.AdminPreAuthorizationDelete(session_id, preauth_id, pmv_id);
		}

		public String AdminPMVGetConfig(String session_id)
		{
			return Agent.AdminPMVGetConfig(session_id);
		}

		public bool AdminPMVSetConfig(String session_id, String xml)
		{
			// The boolean result comes from the agent; nothing here checks the xml.
			return Agent.AdminPMVSetConfig(session_id, xml);
		}

		#endregion

		#region Popups...

		[Obsolete("This feature is not supported anymore.", true)]
		public String PopupsGetConfig(String station, String server, Boolean ssl, String ip)
		{
			// Retired like PopupLogin: compile-time error for compiled callers, runtime
			// NotSupportedException for late-bound ones.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		#endregion

		#region Screens...

		/// <summary>
		/// Screen members return the agent's string for a page; ScreenStatus and AdminLogin take no
		/// session id, only instance and client address.
		/// </summary>
		public String ScreenStatus(string instance, String ip)
		{
			return Agent.ScreenStatus(instance, ip);
		}

		public String AdminLogin(string ip)
		{
			return Agent.AdminLogin(ip);
		}

		public String ScreenMyAccount(String session_id, Boolean transactions, Boolean logs)
		{
			return Agent.ScreenMyAccount(session_id, transactions, logs);
		}

		public String ScreenMyAccountStats(String session_id, String period, String items, String filter_queue, String filter_station, String filter_jobtype)
		{
			return Agent.ScreenMyAccountStats(session_id, period, items, filter_queue, filter_station, filter_jobtype);
		}

		public String ScreenMyArchive(String session_id, String filter_title, String filter_type, String filter_code, String date_from, String date_to, String sort, int start, int count)
		{
			return Agent.ScreenMyArchive(session_id, filter_title, filter_type, filter_code, date_from, date_to, sort, start, count);
		}

		public String ScreenMyAccountCards(string session_id)
		{
			return Agent.ScreenMyAccountCards(session_id);
		}

		public void CardAction(String session_id, String action, String card_id)
		{
			// Returns nothing; the action and card id strings are interpreted only by the agent.
			Agent.CardAction(session_id, action, card_id);
		}

		public void CodeAction(string session_id, string codeType, String action, String user_account, String pin_code, String previous_code)
		{
			// Forwards the code type, action, account and pin values in the same order the agent
			// expects.
			Agent.CodeAction(session_id, codeType, action, user_account, pin_code, previous_code);
		}

		public String ScreenQueues(string session_id)
		{
			return Agent.ScreenQueues(session_id);
		}

		public String ScreenCheckout(string session_id, String idlist)
		{
			return Agent.ScreenCheckout(session_id, idlist);
		}

		public String ScreenPrinter(String session_id, String instance, String id)
		{
			return Agent.ScreenPrinter(session_id, instance, id);
		}

		[Obsolete("This feature is not supported anymore.", true)]
		public String ScreenPopup(String popup, String queue, String user, String sessionLogin, String sessionCrc, String station, String ip)
		{
			// Retired member; see PopupLogin for why it throws.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		#endregion

		#region Administration

		#region Services

		// Services...

		public String AdminServerDashboard(string session_id, string server, string sections)
		{
			// The sections string is forwarded as is, so its syntax is defined by the agent.
			return Agent.AdminServerDashboard(session_id, server, sections);
		}

		public String AdminServiceGetInfo(String session_id, bool queues, bool extended)
		{
			// Calls the agent's AdminServiceGetInfo with its fourth argument false;
			// AdminServiceLicenceGetInfo below uses the same remote method with that argument
			// true.
			return Agent.AdminServiceGetInfo(session_id, queues, extended, false);
		}

		public String AdminServiceLicenceGetInfo(String session_id)
		{
			// Same remote method as AdminServiceGetInfo with queues and extended both false and
			// the fourth argument true, so both public members share one agent entry point.
			return Agent.AdminServiceGetInfo(session_id, false, false, true);
		}

		public void AdminServiceSetTraceLevel(String session_id, int traceLevel)
		{
			Agent.AdminServiceSetTraceLevel(session_id, traceLevel);
		}

		public String AdminServerCheckAndUpdateLicenseCertificate(String session_id, String certificate)
		{
			return Agent.AdminServerCheckAndUpdateLicenseCertificate(session_id, certificate);
		}

		public String AdminServiceGetConfig(String session_id, String sections)
		{
			return Agent.AdminServiceGetConfig(session_id, sections);
		}

		public bool AdminServiceSetConfig(String session_id, String xml)
		{
			return Agent.AdminServiceSetConfig(session_id, xml);
		}

		public String AdminWizardGetConfig(String session_id)
		{
			return Agent.AdminWizardGetConfig(session_id);
		}

		public void AdminWizardSetConfig(String session_id, String xml)
		{
			Agent.AdminWizardSetConfig(session_id, xml);
		}

		public String AdminWizardGetFIMAssociation(String session_id)
		{
			return Agent.AdminWizardGetFIMAssociation(session_id);
		}

		public void AdminWizardCreateQueuesFromFIMs(String session_id, String toCreate)
		{
			Agent.AdminWizardCreateQueuesFromFIMs(session_id, toCreate);
		}

		public void AdminWizardDeclareDirectories(String session_id, String xml)
		{
			Agent.AdminWizardDeclareDirectories(session_id, xml);
		}

		public void AdminServiceSetFirstTime(String session_id, bool firstTime)
		{
			Agent.AdminServiceSetFirstTime(session_id, firstTime);
		}

		public String AdminServiceGetSQLConfig(String session_id)
		{
			return Agent.AdminServiceGetSQLConfig(session_id);
		}

		/// <summary>
		/// Database creation forwards credentials for both the normal and the administrative
		/// account, plus timeout and reuse flag, unchanged to the agent.
		/// </summary>
		public String AdminServiceCreateDataBase(String session_id, String mode, String dbmtype, String server, String path, int port, String database, String login, String password, String options, String admLogin, String admPassword, int cnxTimeout, bool reuseDb)
		{
			return Agent.AdminServiceCreateDataBase(session_id, mode, dbmtype, server, path, port, database, login, password, options, admLogin, admPassword, cnxTimeout, reuseDb);
		}

		/// <summary>
		/// Same as AdminServiceCreateDataBase with an extra etag argument placed after the
		/// password.
		/// </summary>
		public String AdminServiceCreateDataBaseWithEtag(String session_id, String mode, String dbmtype, String server, String path, int port, String database, String login, String password, String etag, String options, String admLogin, String admPassword, int cnxTimeout, bool reuseDb)
		{
			return Agent.AdminServiceCreateDataBaseWithEtag(session_id, mode, dbmtype, server, path, port, database, login, password, etag, options, admLogin, admPassword, cnxTimeout, reuseDb);
		}

		/// <summary>
		/// Check and list variants follow the same pattern: the WithEtag overloads add etag and
		/// otherwise forward identically.
		/// </summary>
		public String AdminServiceCheckDataBase(String session_id, String mode, String dbmtype, String server, String path, int port, String database, String login, String password, String options, int cnxTimeout)
		{
			return Agent.AdminServiceCheckDataBase(session_id, mode, dbmtype, server, path, port, database, login, password, options, cnxTimeout);
		}

		public String AdminServiceCheckDataBaseWithEtag(String session_id, String mode, String dbmtype, String server, String path, int port, String database, String login, String password, String etag, String options, int cnxTimeout)
		{
			return Agent.AdminServiceCheckDataBaseWithEtag(session_id, mode, dbmtype, server, path, port, database, login, password, etag, options, cnxTimeout);
		}

		public String AdminServiceDiscoverSqlServers(String session_id, String dbmtype)
		{
			return Agent.AdminServiceDiscoverSqlServers(session_id, dbmtype);
		}

		public String AdminServiceListDatabases(String session_id, String dbmtype, String server, int port, String path, String login, String password, String options)
		{
			return Agent.AdminServiceListDatabases(session_id, dbmtype, server, port, path, login, password, options);
		}

		public String AdminServiceListDatabasesWithEtag(String session_id, String dbmtype, String server, int port, String path, String login, String password, String etag, String options)
		{
			return Agent.AdminServiceListDatabasesWithEtag(session_id, dbmtype, server, port, path, login, password, etag, options);
		}

		public String AdminEventsGetInfo(String session_id, string event_id)
		{
			return Agent.AdminEventsGetInfo(session_id, event_id);
		}

		public void AdminEventsUpdateInfo(String session_id, String event_id, String xml)
		{
			Agent.AdminEventsUpdateInfo(session_id, event_id, xml);
		}

		public bool AdminServerTriggerConfigSync(String session_id)
		{
			return Agent.AdminServerTriggerConfigSync(session_id);
		}

		public bool AdminServerTriggerDomainMapSync(String session_id)
		{
			return Agent.AdminServerTriggerDomainMapSync(session_id);
		}

		#endregion

		#region ExternalProcess

		// External Processes...

		public byte[] AdminDspExportCertificate(String session_id)
		{
			// Calls the agent member AdminDspExportDERCertificate, whose name differs from this
			// one; the bytes returned are the agent's export.
			return Agent.AdminDspExportDERCertificate(session_id);
		}

		[Obsolete("This feature is not supported anymore.", true)]
		public String AdminWesPhoneGetCreateMailInfo(String session_id)
		{
			// The four members of this retired group all throw NotSupportedException for
			// late-bound callers and fail compilation for others.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", true)]
		public String AdminWesPhoneSendMails(String session_id, byte[] csvFile, String specificMails, String csvTarget, String wesPhoneId, String message, bool sendReport, bool withCertificate, byte[] certificateFile, String certificateExtension)
		{
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", true)]
		public String AdminWesPhoneSendMailsFilesStr(String session_id, String csvString, String specificMails, String csvTarget, String wesPhoneId, String message, bool sendReport, bool withCertificate, String certificateString, String certificateExtension)
		{
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", true)]
		public byte[] AdminWesPhoneGetRecipientCsvExample(String session_id)
		{
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		#endregion

		#region Devices

		// Devices...
		public String AdminAllDevicesList(String session_id, String mode, String filter_smart, String filter_name, String filter_location, String filter_description, String filter_brand, String filter_driver, String filter_ip, int start, int count)
		{
			// The mode argument selects what the agent lists; the retired members below name the
			// mode values that replace them.
			return Agent.AdminAllDevicesList(session_id, mode, filter_smart, filter_name, filter_location, filter_description, filter_brand, filter_driver, filter_ip, start, count);
		}

		[Obsolete("Please use AdminAllDevicesList() with mode='printers'", true)]
		public String AdminDevicesList(String session_id, String filter_device, String filter_brand, String filter_driver, int start, int count)
		{
			// Replaced by AdminAllDevicesList with mode "printers"; the message names the
			// replacement for callers who reach this at run time.
			throw new NotSupportedException("This method is deprecated. Call AdminAllDevicesList(mode: \"printers\", ...) instead.");
		}

		[Obsolete("Please use AdminAllDevicesList() with mode='drivers'", true)]
		public String AdminDriversList(String session_id, String filter_brand, String filter_driver)
		{
			throw new NotSupportedException("This method is deprecated. Call AdminAllDevicesList(mode: \"drivers\", ...) instead.");
		}

		[Obsolete("Please use AdminAllDevicesList() with mode='netpod'", true)]
		public String AdminNetPodsList(String session_id)
		{
			throw new NotSupportedException("This method is deprecated. Call AdminAllDevicesList(mode: \"netpod\", ...) instead.");
		}

		public byte[] AdminDevicesExport(String session_id, String filter_device, String filter_brand, String filter_driver, String sort, String exportTarget, String targetParam, String exportFormat, String formatParam)
		{
			// Export returns raw bytes produced by the agent for the given target and format.
			return Agent.AdminDevicesExport(session_id, filter_device, filter_brand, filter_driver, sort, exportTarget, targetParam, exportFormat, formatParam);
		}

		public void AdminDeviceShare(String session_id, String printer, String sharename)
		{
			Agent.AdminDeviceShare(session_id, printer, sharename);
		}

		public void AdminDevicesForceReboot(String session_id)
		{
			// Forwarded without parameters besides the session id; whatever it triggers happens
			// entirely on the server.
			Agent.AdminDevicesForceReboot(session_id);
		}

		#endregion 

		#region Printing

		// Jobs...

		public String AdminJobsList(String session_id, String filter_server, String filter_queuegroup, String filter_queue, String filter_station, String filter_domain, String filter_user, String filter_fullname, String filter_title, String filter_type, String filter_code, int start, int count, String sort)
		{
			// Fourteen filters, paging and sort travel unchanged; start and count are not
			// validated here.
			return Agent.AdminJobsList(session_id, filter_server, filter_queuegroup, filter_queue, filter_station, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code, start, count, sort);
		}

		public String AdminJobsGetInfo(String session_id, String jobid)
		{
			return Agent.AdminJobsGetInfo(session_id, jobid);
		}

		[Obsolete("Use AdminQueuesSearch() instead")]
		public String AdminQueuesList(String session_id, String sort, String restrict, bool extended, String viewState)
		{
			// Obsolete only as a warning, so unlike the error-level members it still builds and
			// still forwards to the agent.
			return Agent.AdminQueuesList(session_id, sort, restrict, extended, viewState);
		}

		public String AdminQueuesSearch(String session_id, String restrict, String filter_server, String filter_group, String search_filters, String sort, bool extended)
		{
			// Replacement for AdminQueuesList; takes filters as strings and passes them through.
			return Agent.AdminQueuesSearch(session_id, restrict, filter_server, filter_group, search_filters, sort, extended);
		}

		public String AdminMonitoringListQueuesErrors(String session_id, String view)
		{
			return Agent.AdminMonitoringListQueuesErrors(session_id, view);
		}

		public String AdminQueuesGetCounters(String session_id, String restrict)
		{
			return Agent.AdminQueuesGetCounters(session_id, restrict);
		}

		public String AdminQueuesGetIdFromDeviceName(String session_id, String printer)
		{
			return Agent.AdminQueuesGetIdFromDeviceName(session_id, printer);
		}

		public byte[] AdminQueuesExport(String session_id, String filterDevice, String filterBrand, String filterDriver, String sort, String exportTarget, String targetParam, String exportFormat, String formatParam, String headersList)
		{
			return Agent.AdminQueuesExport(session_id, filterDevice, filterBrand, filterDriver, sort, exportTarget, targetParam, exportFormat, formatParam, headersList);
		}

		public String AdminQueuesGetInfo(String session_id, String id)
		{
			return Agent.AdminQueuesGetInfo(session_id, id);
		}

		public string AdminQueueDashboard(string session_id, string id, string sections)
		{
			// Has no Obsolete attribute, so callers compile against it but always get
			// NotSupportedException at run time.
			throw new NotSupportedException("This method is not supported anymore");
		}

		public String AdminQueuesGetConfigInfo(String session_id, String id)
		{
			// The queue, group and server info getters below all share this shape: session id plus
			// item id, string result from the agent.
			return Agent.AdminQueuesGetConfigInfo(session_id, id);
		}

		public String AdminQueuesGetGroupInfo(String session_id, String id)
		{
			return Agent.AdminQueuesGetGroupInfo(session_id, id);
		}

		public String AdminServerGetInfo(String session_id, String id)
		{
			return Agent.AdminServerGetInfo(session_id, id);
		}

		public String AdminQueuesGetSecurityInfo(String session_id, String id)
		{
			return Agent.AdminQueuesGetSecurityInfo(session_id, id);
		}

		public String AdminQueuesGetGroupSecurityInfo(String session_id, String id)
		{
			return Agent.AdminQueuesGetGroupSecurityInfo(session_id, id);
		}

		public String AdminQueuesGetServerSecurityInfo(String session_id, String id)
		{
			return Agent.AdminQueuesGetServerSecurityInfo(session_id, id);
		}

		public String AdminQueuesGetAclInfo(String session_id, String templateId, String id, String domain, String login)
		{
			// ACL lookups take a template id before the item id; keep that argument order when
			// calling.
			return Agent.AdminQueuesGetAclInfo(session_id, templateId, id, domain, login);
		}

		public String AdminQueuesGetGroupAclInfo(String session_id, String templateId, String id)
		{
			return Agent.AdminQueuesGetGroupAclInfo(session_id, templateId, id);
		}

		public String AdminQueuesGetServerAclInfo(String session_id, String templateId, String id)
		{
			return Agent.AdminQueuesGetServerAclInfo(session_id, templateId, id);
		}

		public String AdminQueuesGetPricingInfo(String session_id, String id)
		{
			return Agent.AdminQueuesGetPricingInfo(session_id, id);
		}

		public String AdminQueuesGetGroupPricingInfo(String session_id, String id)
		{
			return Agent.AdminQueuesGetGroupPricingInfo(session_id, id);
		}

		public String AdminQueuesGetServerPricingInfo(String session_id, String id)
		{
			return Agent.AdminQueuesGetServerPricingInfo(session_id, id);
		}

		public void AdminQueuesUpdateServerPricingInfo(String session_id, String id, String xml)
		{
			// Pricing, cost and info updates return nothing; failure arrives only as an exception.
			Agent.AdminQueuesUpdateServerPricingInfo(session_id, id, xml);
		}

		public String AdminQueuesGetFailureInfo(String session_id, String filter_queueserver, String filter_queuegroup, String filter_queue, String filter_station, String filter_domain, String filter_user, String filter_fullname, String filter_role, String filter_title, String date_from, String date_to, int start, int count, String sort)
		{
			// Failure listing forwards the full filter set, paging and sort unchanged.
			return Agent.AdminQueuesGetFailureInfo(session_id, filter_queueserver, filter_queuegroup, filter_queue, filter_station, filter_domain, filter_user, filter_fullname, filter_role, filter_title, date_from, date_to, start, count, sort);
		}

		public String AdminQueuesGetStatInfo(String session_id, String queue_id, String group_id, String filter_role, String date_from, String date_to)
		{
			return Agent.AdminQueuesGetStatInfo(session_id, queue_id, group_id, filter_role, date_from, date_to);
		}

		public String AdminStatsGetInfo(String session_id, String server_id, String group_id, String queue_id, String filter_role, String filter_user, String date_from, String date_to, String format, String fmt_args)
		{
			return Agent.AdminStatsGetInfo(session_id, server_id, group_id, queue_id, filter_role, filter_user, date_from, date_to, format, fmt_args);
		}

		public byte[] AdminQueuesExportStatInfo(String session_id, String queue_id, String group_id, String filter_role, String date_from, String date_to, String format, String args)
		{
			return Agent.AdminQueuesExportStatInfo(session_id, queue_id, group_id, filter_role, date_from, date_to, format, args);
		}

		public void AdminQueuesUpdateInfo(String session_id, String id, String xml)
		{
			Agent.AdminQueuesUpdateInfo(session_id, id, xml);
		}

		public void AdminQueuesUpdateGroupInfo(String session_id, String id, String xml)
		{
			Agent.AdminQueuesUpdateGroupInfo(session_id, id, xml);
		}

		public void AdminServerUpdateInfo(string session_id, string id, string xml)
		{
			Agent.AdminServerUpdateInfo(session_id, id, xml);
		}

		public void AdminQueuesUpdateCostInfo(String session_id, String id, String xml)
		{
			Agent.AdminQueuesUpdateCostInfo(session_id, id, xml);
		}

		public void AdminQueuesUpdateGroupCostInfo(String session_id, String id, String xml)
		{
			Agent.AdminQueuesUpdateGroupCostInfo(session_id, id, xml);
		}

		public void AdminQueuesUnblockJob(String session_id, String target, String job_id)
		{
			// Target is forwarded before job_id, matching the agent's parameter order.
			Agent.AdminQueuesUnblockJob(session_id, target, job_id);
		}

		public void AdminQueuesUnblockAllJobs(String session_id, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_fullname, String filter_title, String filter_type, String filter_code, String target)
		{
			Agent.AdminQueuesUnblockAllJobs(session_id, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code, target);
		}

		public void AdminQueuesDeleteJob(String session_id, String job_id, String queueId)
		{
			// Takes job id first and queue id second.
			Agent.AdminQueuesDeleteJob(session_id, job_id, queueId);
		}

		public void AdminQueuesDeleteAllJobs(String session_id, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_fullname, String filter_title, String filter_type, String filter_code)
		{
			// Deletes by filters rather than ids; no confirmation step exists on this side.
			Agent.AdminQueuesDeleteAllJobs(session_id, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code);
		}

		public String AdminQueuesArchiveJob(String session_id, String job_id, String xml)
		{
			return Agent.AdminQueuesArchiveJob(session_id, job_id, xml);
		}

		public void AdminQueuesArchiveAllJobs(String session_id, String xml, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_fullname, String filter_title, String filter_type, String filter_code)
		{
			Agent.AdminQueuesArchiveAllJobs(session_id, xml, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code);
		}

		public void AdminQueuesPause(String session_id, String id)
		{
			Agent.AdminQueuesPause(session_id, id);
		}

		public void AdminQueuesResume(String session_id, String id)
		{
			Agent.AdminQueuesResume(session_id, id);
		}

		public void AdminQueuesEnable(String session_id, String id)
		{
			Agent.AdminQueuesEnable(session_id, id);
		}

		public void AdminQueuesDisable(String session_id, String id)
		{
			Agent.AdminQueuesDisable(session_id, id);
		}

		public void AdminQueuesRazMonitors(String session_id, String id)
		{
			Agent.AdminQueuesRazMonitors(session_id, id);
		}

		public void AdminQueuesDeleteGroup(String session_id, String id)
		{
			Agent.AdminQueuesDeleteGroup(session_id, id);
		}

		public void AdminQueuesDelete(String session_id, String id, bool convertToExternal, bool clearStats)
		{
			// Both flags are forwarded unchanged; how they affect the deletion is decided by the
			// agent.
			Agent.AdminQueuesDelete(session_id, id, convertToExternal, clearStats);
		}

		public String AdminQueuesGetCreateInfo(String session_id, String shared, String group)
		{
			return Agent.AdminQueuesGetCreateInfo(session_id, shared, group);
		}

		public String AdminQueuesGetCreateUniversalInfo(String session_id, String group)
		{
			return Agent.AdminQueuesGetCreateUniversalInfo(session_id, group);
		}

		public String AdminQueuesGetCreateNetMonInfo(String session_id, String winQueueId)
		{
			return Agent.AdminQueuesGetCreateNetMonInfo(session_id, winQueueId);
		}

		public String AdminQueuesGetCreateGroupInfo(String session_id)
		{
			return Agent.AdminQueuesGetCreateGroupInfo(session_id);
		}

		public void AdminQueuesCreate(String session_id, String id, String infos)
		{
			// Returns nothing; creation failures surface as exceptions from the remote call.
			Agent.AdminQueuesCreate(session_id, id, infos);
		}

		public String AdminQueuesCreateNetMon(String session_id, String id, String infos)
		{
			return Agent.AdminQueuesCreateNetMon(session_id, id, infos);
		}

		public String AdminQueuesCreateNetMonFromCsv(String session_id, byte[] csv, String csvTarget, bool returnReport)
		{
			// Byte-array CSV variant; the text variant below reaches the same agent method name.
			return Agent.AdminQueuesCreateNetMonFromCsv(session_id, csv, csvTarget, returnReport);
		}

		public String AdminQueuesCreateNetMonFromCsvText(String session_id, String csv, String csvTarget, bool returnReport)
		{
			// Passes the CSV as a string to the agent's AdminQueuesCreateNetMonFromCsv, so the
			// agent overload taking text is the one selected, while the byte-array member above
			// selects the other.
			return Agent.AdminQueuesCreateNetMonFromCsv(session_id, csv, csvTarget, returnReport);
		}

		public String AdminQueuesCreateOrUpdateNetMonFromAddress(String session_id, String address, String id, String snmpKey, String group, String geosite)
		{
			// Creates or updates a monitored queue from a network address; id, key, group and site
			// are passed as received.
			return Agent.AdminQueuesCreateOrUpdateNetMonFromAddress(session_id, address, id, snmpKey, group, geosite);
		}

		public Boolean AdminQueuesRepair(String session_id, String id)
		{
			return Agent.AdminQueuesRepair(session_id, id);
		}

		public byte[] AdminQueuesDownloadDat(String session_id, String id)
		{
			return Agent.AdminQueuesDownloadDat(session_id, id);
		}

		public bool AdminQueuesUpdateRedirectionTargets(string session_id, string id, string target, string command, bool batch)
		{
			// Forwards the batch flag along with target and command; the boolean result is the
			// agent's.
			return Agent.AdminQueuesUpdateRedirectionTargets(session_id, id, target, command, batch);
		}

		public String AdminQueuesCreateGroup(String session_id, String infos)
		{
			return Agent.AdminQueuesCreateGroup(session_id, infos);
		}

		public String AdminQueuesCloneGroup(String session_id, String parent_group, String group_id, String group_name, String group_description)
		{
			return Agent.AdminQueuesCloneGroup(session_id, parent_group, group_id, group_name, group_description);
		}

		public String AdminQueuesDuplicateGroup(String session_id, String parent_group, String group_id, String group_name, String group_description)
		{
			return Agent.AdminQueuesDuplicateGroup(session_id, parent_group, group_id, group_name, group_description);
		}

		[Obsolete("Do not use this method!")]
		public void AdminQueuesImportExternal(String session_id, String id, String xml)
		{
			// Marked Obsolete only as a warning, yet it still forwards to the agent.
			Agent.AdminQueuesImportExternal(session_id, id, xml);
		}

		#endregion

		#region Job Pools

		/// <summary>
		/// Job pool members are direct forwards; AdminJobPoolsDelete passes its force flag and
		/// returns the agent's answer.
		/// </summary>
		public String AdminJobPoolsGetInfo(String session_id, String id)
		{
			return Agent.AdminJobPoolsGetInfo(session_id, id);
		}

		public void AdminJobPoolsUpdateInfo(String session_id, String id, String xml)
		{
			Agent.AdminJobPoolsUpdateInfo(session_id, id, xml);
		}

		public Boolean AdminJobPoolsDelete(String session_id, String id, bool force)
		{
			return Agent.AdminJobPoolsDelete(session_id, id, force);
		}

		#endregion

		#region Statistics...

		/// <summary>
		/// Statistics getters return agent-built strings for the given date range; the date strings
		/// are not parsed here.
		/// </summary>
		public String StatsAppsConsumption(String session_id, String date_from, String date_to)
		{
			return Agent.StatsAppsConsumption(session_id, date_from, date_to);
		}

		public String StatsConsumptionsByMonth(String session_id)
		{
			return Agent.StatsConsumptionsByMonth(session_id);
		}

		public String EcoEstimatorGetDatas(String session_id, String date_from, String date_to)
		{
			return Agent.EcoEstimatorGetDatas(session_id, date_from, date_to);
		}

		public String EcoEstimatorLightGetDatas(String session_id, String date_from, String date_to)
		{
			return Agent.EcoEstimatorLightGetDatas(session_id, date_from, date_to);
		}

		public String AdminStatsGetConfig(String session_id)
		{
			return Agent.AdminStatsGetConfig(session_id);
		}

		/// <summary>
		/// Returns the agent's boolean; this class does not inspect the xml.
		/// </summary>
		public Boolean AdminStatsSetConfig(String session_id, String xml)
		{
			return Agent.AdminStatsSetConfig(session_id, xml);
		}

		public Boolean AdminStatsReplicationStart(String session_id)
		{
			// Replication and migration start and abort each map to one remote call with the
			// session id only.
			return Agent.AdminStatsReplicationStart(session_id);
		}

		public Boolean AdminStatsReplicationAbort(String session_id)
		{
			return Agent.AdminStatsReplicationAbort(session_id);
		}

		public Boolean AdminStatsMigrationStart(String session_id)
		{
			return Agent.AdminStatsMigrationStart(session_id);
		}

		public Boolean AdminStatsMigrationAbort(String session_id)
		{
			return Agent.AdminStatsMigrationAbort(session_id);
		}

		public String AdminStatsListJobs(String session_id, String date_from, String date_to, String filter_queueserver, String filter_queuegroup, String filter_queue, String filter_station, String filter_domain, String filter_user, String filter_fullname, String filter_role, String filter_title, String filter_status, String filter_type, String filter_code, String filter_finishing, int min_pages, int max_pages, int start, int count, String sort)
		{
			// The largest forward: twenty-one arguments, including page-count bounds, passed in
			// order.
			return Agent.AdminStatsListJobs(session_id, date_from, date_to, filter_queueserver, filter_queuegroup, filter_queue, filter_station, filter_domain, filter_user, filter_fullname, filter_role, filter_title, filter_status, filter_type, filter_code, filter_finishing, min_pages, max_pages, start, count, sort);
		}

		public byte[] AdminStatsExportJobs(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, String filter_type, String sort, String export_format, String format_param, String export_target, String target_param)
		{
			// Export members return bytes; format and target parameters travel as strings for the
			// agent to interpret.
			return Agent.AdminStatsExportJobs(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, filter_type, sort, export_format, format_param, export_target, target_param);
		}

		public String AdminStatsListCodes(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, int start, int count, String sort)
		{
			return Agent.AdminStatsListCodes(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort);
		}

		public byte[] AdminStatsExportCodes(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, String sort, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportCodes(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, sort, export_format, format_param, export_target, target_param);
		}

		public String AdminStatsListQueues(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, int start, int count, String sort)
		{
			return Agent.AdminStatsListQueues(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort);
		}

		public byte[] AdminStatsExportQueues(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, String sort, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportQueues(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, sort, export_format, format_param, export_target, target_param);
		}

		public String AdminStatsListStations(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, int start, int count, String sort)
		{
			return Agent.AdminStatsListStations(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort);
		}

		public byte[] AdminStatsExportStations(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, String sort, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportStations(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, sort, export_format, format_param, export_target, target_param);
		}

		public String AdminStatsListUsers(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, int start, int count, String sort)
		{
			return Agent.AdminStatsListUsers(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort);
		}

		public byte[] AdminStatsExportUsers(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, String sort, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportUsers(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, sort, export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportTransactions(String session_id, String date_from, String date_to, String filter_domain, String filter_user, String filter_pmvcode, String filter_pmvid, String sort, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportTransactions(session_id, date_from, date_to, filter_domain, filter_user, filter_pmvcode, filter_pmvid, sort, export_format, format_param, export_target, target_param);
		}

		public String AdminStatsListFormats(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, int start, int count, String sort)
		{
			return Agent.AdminStatsListFormats(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort);
		}

		public byte[] AdminStatsExportFormats(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, String sort, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportFormats(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, sort, export_format, format_param, export_target, target_param);
		}

		public String AdminStatsListRoles(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, int start, int count, String sort)
		{
			return Agent.AdminStatsListRoles(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort);
		}

		public byte[] AdminStatsExportRoles(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, String sort, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportRoles(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, sort, export_format, format_param, export_target, target_param);
		}

		public String AdminStatsListMedias(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, int start, int count, String sort)
		{
			return Agent.AdminStatsListMedias(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, start, count, sort);
		}

		public byte[] AdminStatsExportMedias(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, String sort, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportMedias(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, sort, export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportServerCounters(String session_id, String date_from, String date_to, int filter_level, String filter_server, String export_format, String format_param, String export_target, String target_param)
		{
			// Counter exports take an int level filter ahead of the server filter.
			return Agent.AdminStatsExportServerCounters(session_id, date_from, date_to, filter_level, filter_server, export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportSupplyCounters(String session_id, String date_from, String date_to, int filter_level, String filter_server, String filter_queue, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportSupplyCounters(session_id, date_from, date_to, filter_level, filter_server, filter_queue, export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportStatusCounters(String session_id, String date_from, String date_to, int filter_level, String filter_server, String filter_queue, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportStatusCounters(session_id, date_from, date_to, filter_level, filter_server, filter_queue, export_format, format_param, export_target, target_param);
		}

		public byte[] AdminStatsExportHardwareCounters(String session_id, String date_from, String date_to, String filter_server, String filter_queuegroup, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportHardwareCounters(session_id, date_from, date_to, filter_server, filter_queuegroup, export_format, format_param, export_target, target_param);
		}

		public String AdminStatsListFailures(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, int start, int count, String sort)
		{
			throw new NotImplementedException("AdminStatsListFailures not implemented");
		}

		public byte[] AdminStatsExportFailures(String session_id, String date_from, String date_to, String filter_queue, String filter_queuegroup, String filter_station, String filter_domain, String filter_user, String filter_title, String filter_status, String filter_code, String filter_role, String sort, String export_format, String format_param, String export_target, String target_param)
		{
			return Agent.AdminStatsExportFailures(session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, sort, export_format, format_param, export_target, target_param);
		}

		/// <summary>
		/// Generic graph rendering: type, query, layout, display, format and culture are forwarded
		/// as strings and the encoded image comes back.
		/// </summary>
		public byte[] RenderGraph(String session_id, String type, String query, String layout, String display, String format, String culture)
		{
			return Agent.RenderGraph(session_id, type, query, layout, display, format, culture);
		}

		public byte[] StatsGraphPages(String session_id, String filter_query, String view, String date_to, int width, int height, String background, String overlays, String culture)
		{
			// The StatsGraph members all return encoded image bytes sized by the width and height
			// given, with culture passed last.
			return Agent.StatsGraphPages(session_id, filter_query, view, date_to, width, height, background, overlays, culture);
		}

		public byte[] StatsGraphCosts(String session_id, String filter_query, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphCosts(session_id, filter_query, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphUsers(String session_id, String filter_query, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphUsers(session_id, filter_query, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphFinishing(String session_id, String filter_query, String view, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphFinishing(session_id, filter_query, view, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphDeviceProperty(String session_id, String filter_query, String view, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphDeviceProperty(session_id, filter_query, view, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphFormat(String session_id, String filter_query, String date_from, String date_to, int width, int height, Boolean show_color, String background, String filters, String culture)
		{
			return Agent.StatsGraphFormat(session_id, filter_query, date_from, date_to, width, height, show_color, background, filters, culture);
		}

		public byte[] StatsGraphPaperFinishing(String session_id, String style, String filter_query, String date_from, String date_to, int width, int height, Boolean show_color, String background, String culture)
		{
			return Agent.StatsGraphPaperFinishing(session_id, style, filter_query, date_from, date_to, width, height, show_color, background, culture);
		}

		public byte[] StatsGraphQueues(String session_id, Boolean groups, String filter_query, String view, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphQueues(session_id, groups, filter_query, view, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphStations(String session_id, String filter_query, String view, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphStations(session_id, filter_query, view, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphVersusOthers(String session_id, String item, String what, String filter_query, String view, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphVersusOthers(session_id, item, what, filter_query, view, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphStatus(String session_id, String filter_query, String view, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphStatus(session_id, filter_query, view, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphJobType(String session_id, String filter_query, String view, String date_from, String date_to, int width, int height, String background, String overlays, String culture)
		{
			return Agent.StatsGraphJobType(session_id, filter_query, view, date_from, date_to, width, height, background, overlays, culture);
		}

		public byte[] StatsGraphFilter(String session_id, String filter_query, String view, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphFilter(session_id, filter_query, view, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphDailyUsage(String session_id, String filter_query, String view, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphDailyUsage(session_id, filter_query, view, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphHMap(String session_id, String filter_query, String view, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphHMap(session_id, filter_query, view, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphCounters(String session_id, String table, String type, String filter_server, String filter_queue, String filter_queuegroup, String view, String style, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphCounters(session_id, table, type, filter_server, filter_queue, filter_queuegroup, view, style, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphArea(String session_id, String table, String type, String filter_server, String filter_queue, String filter_queuegroup, String view, String date_from, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphArea(session_id, table, type, filter_server, filter_queue, filter_queuegroup, view, date_from, date_to, width, height, background, culture);
		}

		public byte[] StatsGraphBands(String session_id, String table, String type, String filter_server, String filter_queue, String filter_queuegroup, String view, String date_to, int width, int height, String background, String culture)
		{
			return Agent.StatsGraphBands(session_id, table, type, filter_server, filter_queue, filter_queuegroup, view, date_to, width, height, background, culture);
		}


		/// <summary>
		/// Deletes statistics rows selected by queue, group and date range; returns nothing.
		/// </summary>
		public void AdminStatsJobsDelete(String session_id, String filter_queue, String filter_queuegroup, String date_from, String date_to)
		{
			Agent.AdminStatsJobsDelete(session_id, filter_queue, filter_queuegroup, date_from, date_to);
		}


		public void AdminStatsFailuresDelete(String session_id, String queue, String date_from, String date_to)
		{
			Agent.AdminStatsFailuresDelete(session_id, queue, date_from, date_to);
		}

		public void AdminServiceRecheckDatabase(String session_id)
		{
			// A one-argument call; any result appears only on the server side.
			Agent.AdminServiceRecheckDatabase(session_id);
		}

		#endregion

		#region Archives...

		public String AdminPreviewGetConfig(String session_id)
		{
			// Preview configuration get and set; the setter returns the agent's boolean.
			return Agent.AdminPreviewGetConfig(session_id);
		}

		public Boolean AdminPreviewSetConfig(String session_id, String xml)
		{
			return Agent.AdminPreviewSetConfig(session_id, xml);
		}

		#endregion

		#region Shared Objects

		public String AdminPricingList(String session_id)
		{
			// Shared pricing, filter and profile members follow one pattern: list, get, update and
			// delete by id, with a force flag on deletes.
			return Agent.AdminPricingList(session_id);
		}

		public void AdminPricingDelete(String session_id, String pricing_id, Boolean force)
		{
			Agent.AdminPricingDelete(session_id, pricing_id, force);
		}

		public String AdminPricingGetInfo(String session_id, String pricing_id)
		{
			return Agent.AdminPricingGetInfo(session_id, pricing_id);
		}

		public String AdminPricingUpdateInfo(String session_id, String pricing_id, String xml)
		{
			return Agent.AdminPricingUpdateInfo(session_id, pricing_id, xml);
		}

		public String AdminFilterList(String session_id)
		{
			return Agent.AdminFilterList(session_id);
		}

		public String AdminFilterGetInfo(String session_id, String filter_id)
		{
			return Agent.AdminFilterGetInfo(session_id, filter_id);
		}

		public String AdminFilterUpdateInfo(String session_id, String filter_id, String xml, Boolean role)
		{
			// The role flag is forwarded alongside the xml; its meaning is the agent's.
			return Agent.AdminFilterUpdateInfo(session_id, filter_id, xml, role);
		}

		public void AdminFilterDelete(String session_id, String filter_id, Boolean force)
		{
			Agent.AdminFilterDelete(session_id, filter_id, force);
		}

		public String AdminProfileList(String session_id, String template_id)
		{
			return Agent.AdminProfileList(session_id, template_id);
		}

		public String AdminProfileGetInfo(String session_id, String profile_id)
		{
			return Agent.AdminProfileGetInfo(session_id, profile_id);
		}

		public String AdminProfileGetCreateInfo(String session_id, String template_id)
		{
			return Agent.AdminProfileGetCreateInfo(session_id, template_id);
		}

		public void AdminProfileUpdateInfo(String session_id, String profile_id, String xml)
		{
			Agent.AdminProfileUpdateInfo(session_id, profile_id, xml);
		}

		public String AdminProfileCreate(String session_id, String xml)
		{
			return Agent.AdminProfileCreate(session_id, xml);
		}

		public void AdminProfileDelete(String session_id, String profile_id, Boolean force)
		{
			Agent.AdminProfileDelete(session_id, profile_id, force);
		}

		public String AdminProfileGetAclInfo(String session_id, String context, String item_id, String template_id, bool includeParents)
		{
			// includeParents is passed through; the agent decides what inherited entries to
			// include.
			return Agent.AdminProfileGetAclInfo(session_id, context, item_id, template_id, includeParents);
		}

		public void AdminProfileUpdateAclInfo(String sessionId, String context, String itemId, String templateId, String xml)
		{
			// Uses camel-case parameter names unlike its neighbours, but forwards in the same
			// order: context, item, template, xml.
			Agent.AdminProfileUpdateAclInfo(sessionId, context, itemId, templateId, xml);
		}

		public String AdminDirectoryGetCreateInfo(String session_id)
		{
			return Agent.AdminDirectoryGetCreateInfo(session_id);
		}

		public void AdminDirectoryCreate(String session_id, String id, String xml)
		{
			// Directory create, update, reset, default and breaker members forward the directory
			// id and return nothing unless noted.
			Agent.AdminDirectoryCreate(session_id, id, xml);
		}

		public String AdminDirectoryGetInfo(String session_id, String directory)
		{
			return Agent.AdminDirectoryGetInfo(session_id, directory);
		}

		public void AdminDirectoryUpdateInfo(String session_id, String directory, String xml)
		{
			Agent.AdminDirectoryUpdateInfo(session_id, directory, xml);
		}

		public void AdminDirectoryDelete(String session_id, String directory)
		{
			Agent.AdminDirectoryDelete(session_id, directory);
		}

		public String AdminDirectoryList(String session_id)
		{
			return Agent.AdminDirectoryList(session_id);
		}

		public String AdminDirectoryListGroups(String session_id, String directory, String login)
		{
			return Agent.AdminDirectoryListGroups(session_id, directory, login);
		}

		public void AdminDirectoryReset(String session_id, String directory)
		{
			Agent.AdminDirectoryReset(session_id, directory);
		}

		public void AdminDirectoryResetUser(String session_id, String directory, String user)
		{
			Agent.AdminDirectoryResetUser(session_id, directory, user);
		}

		[Obsolete("Deprecated", true)]
		public void AdminDirectorySetLocal(String session_id, String directory)
		{
			// Retired with no replacement named; late-bound callers get NotSupportedException.
			throw new NotSupportedException("This method is not supported anymore");
		}

		public void AdminDirectorySetDefault(String session_id, String directory)
		{
			Agent.AdminDirectorySetDefault(session_id, directory);
		}

		public String AdminDirectoryGetDefault(String session_id)
		{
			return Agent.AdminDirectoryGetDefault(session_id);
		}

		public void AdminDirectoryBreakerKill(String session_id, String directory)
		{
			Agent.AdminDirectoryBreakerKill(session_id, directory);
		}

		public void AdminDirectoryBreakerReconnect(String session_id, String directory)
		{
			Agent.AdminDirectoryBreakerReconnect(session_id, directory);
		}

		public String AdminDirectoryUserExist(String session_id, String directory, String login, String culture)
		{
			// Returns the agent's string answer; culture is forwarded for the agent's own use.
			return Agent.AdminDirectoryUserExist(session_id, directory, login, culture);
		}

		#endregion

		#region DataSources

		public String AdminDataSourceList(String session_id)
		{
			// Data source members: list, get, create info, create, update and delete, each a
			// single forward.
			return Agent.AdminDataSourceList(session_id);
		}

		public String AdminDataSourceGetInfo(String session_id, String dataSourceId)
		{
			return Agent.AdminDataSourceGetInfo(session_id, dataSourceId);
		}

		public String AdminDataSourceGetCreateInfo(String session_id)
		{
			return Agent.AdminDataSourceGetCreateInfo(session_id);
		}

		public void AdminDataSourceCreate(String session_id, String id, String xml)
		{
			Agent.AdminDataSourceCreate(session_id, id, xml);
		}

		public void AdminDataSourceUpdateInfo(String session_id, String dataSource, String xml)
		{
			Agent.AdminDataSourceUpdateInfo(session_id, dataSource, xml);
		}

		public void AdminDataSourceDelete(String session_id, String dataSource)
		{
			Agent.AdminDataSourceDelete(session_id, dataSource);
		}

		#endregion

		#region Instance/Templates/Instance Overrides...

		#region Instances

		public void AdminInstanceDelete(String session_id, String instance)
		{
			// Instance members mirror the template members below, with instance ids as keys.
			Agent.AdminInstanceDelete(session_id, instance);
		}

		public String AdminInstanceGetCreateInfo(String session_id, string instanceType)
		{
			// instanceType is forwarded so the agent can return creation data for that kind of
			// instance.
			return Agent.AdminInstanceGetCreateInfo(session_id, instanceType);
		}

		public void AdminInstanceUpdateInfo(String session_id, String instance, String xml)
		{
			Agent.AdminInstanceUpdateInfo(session_id, instance, xml);
		}

		public String AdminInstanceGetInfo(String session_id, String instance)
		{
			return Agent.AdminInstanceGetInfo(session_id, instance);
		}

		public String AdminInstanceList(String session_id)
		{
			return Agent.AdminInstanceList(session_id);
		}

		public String AdminInstanceAndDestinationList(String session_id)
		{
			return Agent.AdminInstanceAndDestinationList(session_id);
		}

		public void AdminInstanceSetDefault(String session_id, String instance)
		{
			Agent.AdminInstanceSetDefault(session_id, instance);
		}

		#endregion

		#region PostProcessors

		public String AdminPostProcessorGetCreateInfo(String session_id)
		{
			// Post-processor members forward to agent methods whose names do not always match
			// these public names.
			return Agent.AdminPostProcessorGetCreateInfo(session_id);
		}

		public void AdminPostProcessorsUpdateInfo(String session_id, String id, String xml)
		{
			// The public name is plural, but the agent member called is the singular
			// AdminPostProcessorUpdateInfo.
			Agent.AdminPostProcessorUpdateInfo(session_id, id, xml);
		}

		public void AdminPostProcessorsDelete(String session_id, String id)
		{
			// Calls AdminPostProcessorDelete, which is a different agent member from
			// AdminPostProcessorDeletePostProcessor used just below.
			Agent.AdminPostProcessorDelete(session_id, id);
		}

		public void AdminPostProcessorDeletePostProcessor(String session_id, String id)
		{
			Agent.AdminPostProcessorDeletePostProcessor(session_id, id);
		}

		public String AdminPostProcessorGetInfo(String session_id, String id)
		{
			return Agent.AdminPostProcessorGetInfo(session_id, id);
		}

		#endregion

		#region Templates

		public void AdminTemplateDelete(String session_id, String instance)
		{
			// Template members take the template id in a parameter named instance; it is forwarded
			// unchanged.
			Agent.AdminTemplateDelete(session_id, instance);
		}

		public String AdminTemplateGetCreateInfo(String session_id, String instanceType)
		{
			return Agent.AdminTemplateGetCreateInfo(session_id, instanceType);
		}

		public void AdminTemplateUpdateInfo(String session_id, String instance, String xml)
		{
			Agent.AdminTemplateUpdateInfo(session_id, instance, xml);
		}

		public String AdminTemplateGetInfo(String session_id, String instance)
		{
			return Agent.AdminTemplateGetInfo(session_id, instance);
		}

		public String AdminTemplateList(String session_id)
		{
			return Agent.AdminTemplateList(session_id);
		}

		#endregion

		#region Popups

		[Obsolete("This feature is not supported anymore.", true)]
		public String AdminPopupList(String session_id)
		{
			// All five members of this retired group throw NotSupportedException.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", true)]
		public String AdminPopupGetInfo(String session_id, String id)
		{
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", true)]
		public void AdminPopupUpdateInfo(String session_id, String id, String xml)
		{
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", true)]
		public String AdminPopupGetCreateInfo(String session_id)
		{
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		[Obsolete("This feature is not supported anymore.", true)]
		public void AdminPopupDelete(String session_id, String id)
		{
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		#endregion

		#endregion

		#region Generic interface...

		public String AdminGeneric(String session_id)
		{
			// One generic call with only the session id; the result string is entirely the
			// agent's.
			return Agent.AdminGeneric(session_id);
		}

		#endregion

		#endregion

		#region Sioux...

		public String WMLLoad(String session_id, String appli_code, String lang_code)
		{
			// The WML members forward application and language codes to the agent; WMLRefresh
			// returns nothing.
			return Agent.WMLLoad(session_id, appli_code, lang_code);
		}

		public String WMLLoadKeys(String session_id, String appli_code)
		{
			return Agent.WMLLoadKeys(session_id, appli_code);
		}

		public void WMLRefresh(String session_id)
		{
			Agent.WMLRefresh(session_id);
		}

		/// <summary>
		/// Trace for Sioux
		/// </summary>
		/// <param name="msg">Message</param>
		/// <param name="remoteHost">Remote Host</param>
		public void SiouxDebug(String msg, String remoteHost)
		{
			// The trace members forward a message and the caller's remote host to the agent's log
			// level of the same name; nothing is logged locally.
			Agent.SiouxDebug(msg, remoteHost);
		}

		/// <summary>
		/// Trace for Sioux
		/// </summary>
		/// <param name="msg">Message</param>
		/// <param name="remoteHost">Remote Host</param>
		public void SiouxVerbose(String msg, String remoteHost)
		{
			Agent.SiouxVerbose(msg, remoteHost);
		}

		/// <summary>
		/// Trace for Sioux
		/// </summary>
		/// <param name="msg">Message</param>
		/// <param name="remoteHost">Remote Host</param>
		public void SiouxInfo(String msg, String remoteHost)
		{
			Agent.SiouxInfo(msg, remoteHost);
		}

		/// <summary>
		/// Trace for Sioux
		/// </summary>
		/// <param name="msg">Message</param>
		/// <param name="remoteHost">Remote Host</param>
		public void SiouxWarning(String msg, String remoteHost)
		{
			Agent.SiouxWarning(msg, remoteHost);
		}

		/// <summary>
		/// Trace for Sioux
		/// </summary>
		/// <param name="msg">Message</param>
		/// <param name="remoteHost">Remote Host</param>
		public void SiouxError(String msg, String remoteHost)
		{
			Agent.SiouxError(msg, remoteHost);
		}

		/// <summary>
		/// Trace for Sioux
		/// </summary>
		/// <param name="msg">Message</param>
		/// <param name="remoteHost">Remote Host</param>
		public void SiouxFatal(String msg, String remoteHost)
		{
			Agent.SiouxFatal(msg, remoteHost);
		}

		/// <summary>
		/// Register an AUDIT event for an action performed on the server by the caller
		/// </summary>
		/// <param name="msg">Message</param>
		/// <param name="error">True if the action failed</param>
		/// <param name="remoteHost">Remote Host</param>
		public void SiouxAudit(String msg, bool error, String remoteHost)
		{
			// The error flag travels with the message so the agent can record the action as
			// failed.
			Agent.SiouxAudit(msg, error, remoteHost);
		}

		#endregion

		#region Whiteboard...

		/// <summary>
		/// Read the contents of the whiteboard
		/// </summary>
		/// <param name="session_id"></param>
		/// <param name="html">indicates if the content provided is for an html processing</param>
		/// <param name="from">indicates the source of the request</param>
		/// <returns></returns>
		[Obsolete("Not supported anymore", true)]
		public String WhiteBoardRead(String session_id, Boolean html, String from)
		{
			// Retired read; throws for late-bound callers, fails compilation for others.
			throw new NotSupportedException("This method is not supported anymore");
		}

		#endregion

		#region Remote...

		[Obsolete("This method is not supported anymore.", true)]
		public String RemoteQueryBase64(String message, String remote)
		{
			// The three remote-query members are retired and only throw.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		[Obsolete("This method is not supported anymore.", true)]
		public String RemoteQueryBase64Binary(Object message, String remote)
		{
			throw new NotSupportedException("This method is not supported anymore.");
		}

		[Obsolete("This method is not supported anymore.", true)]
		public byte[] RemoteQuery(byte[] data, String remote)
		{
			throw new NotSupportedException("This method is not supported anymore.");
		}

		#endregion

		#region WES...

		public Boolean EnabledLog(string session_id, string queue_id, string enable)
		{
			// The enable value is forwarded as a string, not a boolean.
			return Agent.EnabledLog(session_id, queue_id, enable);
		}

		public byte[] WesDownloadLogs(String session_id, String queue_id)
		{
			// Device-app log downloads across this group return raw bytes from the agent.
			return Agent.WesDownloadLogs(session_id, queue_id);
		}

		public Boolean WesXeroxRegisterApp(String session_id, String queue_id)
		{
			// The vendor-specific device-app members from here on forward the session and queue
			// ids to the agent member of the same name and return its boolean or bytes.
			return Agent.WesXeroxRegisterApp(session_id, queue_id);
		}

		public Boolean WesXeroxUnregisterApp(String session_id, String queue_id)
		{
			return Agent.WesXeroxUnregisterApp(session_id, queue_id);
		}

		public void DSPCreateOrUpdateKmOpenAPIRegistration(string session_id, string queue_id, string app_type)
		{
			// Returns nothing; the app type string is forwarded unchanged.
			Agent.DSPCreateOrUpdateKmOpenAPIRegistration(session_id, queue_id, app_type);
		}

		public Boolean DSPDeleteKmOpenAPIRegistration(String session_id, String queue_id, String app_type)
		{
			return Agent.DSPDeleteKmOpenAPIRegistration(session_id, queue_id, app_type);
		}

		public void DSPFillKMSupportedValuesCache(string session_id, string queue_id)
		{
			Agent.DSPFillKMSupportedValuesCache(session_id, queue_id);
		}

		public void KmOpenAPIProcessLogFile(string session_id, string queue_id)
		{
			Agent.KmOpenAPIProcessLogFile(session_id, queue_id);
		}

		public void DSPSharpOsaAssociateDeviceId(String session_id, String queue_id)
		{
			Agent.DSPSharpOsaAssociateDeviceId(session_id, queue_id);
		}

		public Boolean DSPSharpOsaDisassociateDeviceId(String session_id, String queue_id)
		{
			return Agent.DSPSharpOsaDisassociateDeviceId(session_id, queue_id);
		}

		public byte[] DownloadWesApp(string session_id, string app_id, string queue_id)
		{
			return Agent.DownloadWesApp(session_id, app_id, queue_id);
		}

		public Boolean WesSamsungUpdateConfig(string session_id, string queue_id)
		{
			return Agent.WesSamsungUpdateConfig(session_id, queue_id);
		}

		public Boolean WesSamsungChangePassword(String session_id, String queue_id)
		{
			return Agent.WesSamsungChangePassword(session_id, queue_id);
		}

		public Boolean WesSamsungPushApp(String session_id, String queue_id)
		{
			return Agent.WesSamsungPushApp(session_id, queue_id);
		}

		public void WesSamsungCheckStatus(String session_id, String queue_id)
		{
			Agent.WesSamsungCheckStatus(session_id, queue_id);
		}

		public Boolean WesSamsungUninstallApp(String session_id, String queue_id)
		{
			return Agent.WesSamsungUninstallApp(session_id, queue_id);
		}

		public Boolean WesSamsungDeleteResource(String session_id, String queue_id, string ressource)
		{
			// The resource name parameter is forwarded as given.
			return Agent.WesSamsungDeleteResource(session_id, queue_id, ressource);
		}

		public byte[] WesSamsungDownloadLogs(String session_id, String queue_id)
		{
			return Agent.WesSamsungDownloadLogs(session_id, queue_id);
		}

		public Boolean WesSamsungForceRefresh(String session_id, String queue_id)
		{
			return Agent.WesSamsungForceRefresh(session_id, queue_id);
		}

		public Boolean WesLexmarkUpdateConfig(string session_id, string queue_id)
		{
			return Agent.WesLexmarkUpdateConfig(session_id, queue_id);
		}

		public Boolean WesLexmarkPushApp(String session_id, String queue_id)
		{
			return Agent.WesLexmarkPushApp(session_id, queue_id);
		}

		public void WesLexmarkCheckStatus(String session_id, String queue_id)
		{
			Agent.WesLexmarkCheckStatus(session_id, queue_id);
		}

		public Boolean WesLexmarkDeleteResource(String session_id, String queue_id, String resource)
		{
			return Agent.WesLexmarkDeleteResource(session_id, queue_id, resource);
		}

		public byte[] WesLexmarkDownloadLogs(String session_id, String queue_id)
		{
			return Agent.WesLexmarkDownloadLogs(session_id, queue_id);
		}

		public Boolean WesLexmarkUninstallApp(String session_id, String queue_id)
		{
			return Agent.WesLexmarkUninstallApp(session_id, queue_id);
		}

		public Boolean WesLexmarkChangePassword(String session_id, String queue_id)
		{
			return Agent.WesLexmarkChangePassword(session_id, queue_id);
		}

		public Boolean WesLexmarkForceRefresh(string session_id, string queue_id)
		{
			return Agent.WesLexmarkForceRefresh(session_id, queue_id);
		}

		public Boolean WesRicohSopUpdateConfig(string session_id, string queue_id)
		{
			return Agent.WesRicohSopUpdateConfig(session_id, queue_id);
		}

		public void WesRicohSopCheckStatus(string session_id, string queue_id)
		{
			Agent.WesRicohSopCheckStatus(session_id, queue_id);
		}

		public Boolean WesRicohSopDeleteResource(string session_id, string queue_id, string resource)
		{
			return Agent.WesRicohSopDeleteResource(session_id, queue_id, resource);
		}

		public byte[] WesRicohSopDownloadLogs(string session_id, string queue_id)
		{
			return Agent.WesRicohSopDownloadLogs(session_id, queue_id);
		}

		public Boolean WesRicohSopForceRefresh(String session_id, String queue_id)
		{
			return Agent.WesRicohSopForceRefresh(session_id, queue_id);
		}

		public Boolean WesRicohSopRetreiveAccounting(String session_id, String queue_id)
		{
			return Agent.WesRicohSopRetreiveAccounting(session_id, queue_id);
		}

		public Boolean WesSharpPushApp(String session_id, String queue_id)
		{
			return Agent.WesSharpPushApp(session_id, queue_id);
		}

		public Boolean WesSharpUninstallApp(String session_id, String queue_id)
		{
			return Agent.WesSharpUninstallApp(session_id, queue_id);
		}

		public Boolean WesHPOXPdRegisterApp(string session_id, string queue_id)
		{
			return Agent.WesHPOXPdRegisterApp(session_id, queue_id);
		}

		public Boolean WesHPOXPdUnregisterApp(string session_id, string queue_id)
		{
			return Agent.WesHPOXPdUnregisterApp(session_id, queue_id);
		}

		public Boolean WesHPOXPdCheckStatus(string session_id, string queue_id)
		{
			return Agent.WesHPOXPdCheckStatus(session_id, queue_id);
		}

		public Boolean WesHPOXPdClearCertificate(string session_id, string queue_id, string certSubject = null)
		{
			// certSubject is optional and defaults to null, which is forwarded unchanged.
			return Agent.WesHPOXPdClearCertificate(session_id, queue_id, certSubject);
		}

		public Boolean WesBrotherBSIRegisterApp(String session_id, String queue_id)
		{
			return Agent.WesBrotherBSIRegisterApp(session_id, queue_id);
		}

		public Boolean WesOkisXP2RegisterApp(String session_id, String queue_id)
		{
			return Agent.WesOkisXP2RegisterApp(session_id, queue_id);
		}

		public Boolean WesOkisXP2UnregisterApp(String session_id, String queue_id)
		{
			return Agent.WesOkisXP2UnregisterApp(session_id, queue_id);
		}

		public Boolean WesOkisXP2CheckStatus(String session_id, String queue_id)
		{
			return Agent.WesOkisXP2CheckStatus(session_id, queue_id);
		}

		public Boolean WesOkiOPRegisterApp(String session_id, String queue_id)
		{
			return Agent.WesOkiOPRegisterApp(session_id, queue_id);
		}

		public Boolean WesOkiOPUnregisterApp(String session_id, String queue_id)
		{
			return Agent.WesOkiOPUnregisterApp(session_id, queue_id);
		}

		public Boolean WesOkiOPCheckStatus(String session_id, String queue_id)
		{
			return Agent.WesOkiOPCheckStatus(session_id, queue_id);
		}

		public Boolean WesToshibaOPRegisterApp(String session_id, String queue_id)
		{
			return Agent.WesToshibaOPRegisterApp(session_id, queue_id);
		}

		public Boolean WesToshibaOPUnregisterApp(String session_id, String queue_id)
		{
			return Agent.WesToshibaOPUnregisterApp(session_id, queue_id);
		}

		public Boolean WesToshibaOPCheckStatus(String session_id, String queue_id)
		{
			return Agent.WesToshibaOPCheckStatus(session_id, queue_id);
		}

		public Boolean WesCanonForceRefresh(String session_id, String queue_id)
		{
			return Agent.WesCanonForceRefresh(session_id, queue_id);
		}

		public Boolean WesCanonUpdateConfig(String session_id, String queue_id)
		{
			return Agent.WesCanonUpdateConfig(session_id, queue_id);
		}

		public Boolean WesCanonCheckStatus(String session_id, String queue_id)
		{
			return Agent.WesCanonCheckStatus(session_id, queue_id);
		}

		public Boolean WesCanonDeleteResource(String session_id, String queue_id, string ressource)
		{
			return Agent.WesCanonDeleteResource(session_id, queue_id, ressource);
		}

		public byte[] WesCanonDlLogs(String session_id, String queue_id)
		{
			return Agent.WesCanonDlLogs(session_id, queue_id);
		}

		public Boolean WesKyoceraUpdateConfig(String session_id, String queue_id)
		{
			return Agent.WesKyoceraUpdateConfig(session_id, queue_id);
		}

		public Boolean WesKyoceraChangePassword(String session_id, String queue_id)
		{
			return Agent.WesKyoceraChangePassword(session_id, queue_id);
		}

		public Boolean WesKyoceraPushApp(String session_id, String queue_id)
		{
			return Agent.WesKyoceraPushApp(session_id, queue_id);
		}

		public void WesKyoceraCheckStatus(String session_id, String queue_id)
		{
			Agent.WesKyoceraCheckStatus(session_id, queue_id);
		}

		public Boolean WesKyoceraUninstallApp(String session_id, String queue_id)
		{
			return Agent.WesKyoceraUninstallApp(session_id, queue_id);
		}

		public Boolean WesKyoceraDeleteResource(String session_id, String queue_id, String ressource)
		{
			return Agent.WesKyoceraDeleteResource(session_id, queue_id, ressource);
		}

		public byte[] WesKyoceraDownloadLogs(String session_id, String queue_id)
		{
			return Agent.WesKyoceraDownloadLogs(session_id, queue_id);
		}

		public Boolean WesKyoceraForceRefresh(String session_id, String queue_id)
		{
			return Agent.WesKyoceraForceRefresh(session_id, queue_id);
		}

		public Boolean WesEpsonHelloRegisterApp(String session_id, String queue_id)
		{
			return Agent.WesEpsonHelloRegisterApp(session_id, queue_id);
		}

		public Boolean WesEpsonHelloUnregisterApp(String session_id, String queue_id)
		{
			return Agent.WesEpsonHelloUnregisterApp(session_id, queue_id);
		}

		#endregion

		#region mrtg...

		/// <summary>
		/// Numeric counter lookup by name: empty or null names return 0 without a remote call,
		/// WEBMEMORY is answered locally, and every other name is asked of the agent.
		/// </summary>
		public int MRTGGetValue(String name)
		{
			// A null name would otherwise be sent over remoting; 0 stands for unknown here.
			if (name == null) return 0;
			if (name.Length == 0) return 0;
			// Exact, case-sensitive match; returns this process's working set, not a server
			// figure.
			if (name == "WEBMEMORY") return ServerWebMemory;
			// The agent's value is narrowed to int by an unchecked cast.
			return (int) Agent.MRTGGetValue(name);
		}

		public String MRTGGetUptime()
		{
			// Uptime comes back from the agent as a string.
			return Agent.MRTGGetUptime();
		}

		#endregion

		#region Payment
		// Payment

		public String PayBoxStartTrans(String session_id,
			Int32 amount,
			String email,
			String httpServerName,
			String account,
			String webInstance,
			String serverId,
			String firstName,
			String lastName,
			String address,
			String city,
			String postalCode,
			String countryCode)
		{
			// Thirteen payment and customer fields, with an Int32 amount, go to the agent in the
			// same order.
			return Agent.PayBoxStartTrans(session_id, amount, email, httpServerName, account, webInstance, serverId, firstName, lastName, address, city, postalCode, countryCode);
		}

		public String PayBoxCanceledTrans(String session_id, String args)
		{
			// Canceled, queued, refused and accepted callbacks each forward the raw args string
			// unchanged; this class does no parsing of it.
			return Agent.PayBoxCanceledTrans(session_id, args);
		}

		public String PayBoxQueuedTrans(String session_id, String args)
		{
			return Agent.PayBoxQueuedTrans(session_id, args);
		}

		public String PayBoxRefusedTrans(String session_id, String args)
		{
			return Agent.PayBoxRefusedTrans(session_id, args);
		}

		public String PayBoxAcceptedTrans(String session_id, String args)
		{
			return Agent.PayBoxAcceptedTrans(session_id, args);
		}

		// deal with a PayBox notification details: http://www1.paybox.com/site/telechargements/P_008_PAYBOX_Systeme_IPN_Acces_au_serveur.pdf - v09 du 11 mai 2012
		public void PayBoxIPN(String serverIp, String args)
		{
			// Takes the notifying server's address instead of a session id; both it and the raw
			// arguments go to the agent unchanged.
			Agent.PayBoxIPN(serverIp, args);
		}
		#endregion

		#region Certificates

		public void RegenerateClientCertificate(string session_id, string certificate_id)
		{
			// Certificate regeneration returns nothing; the export members below return raw
			// certificate bytes.
			Agent.RegenerateClientCertificate(session_id, certificate_id);
		}

		public void RegenerateDomainCertificate(string session_id)
		{
			Agent.RegenerateDomainCertificate(session_id);
		}

		public byte[] AdminServerExportPrintApiCert(string session_id)
		{
			return Agent.AdminServerExportPrintApiCert(session_id);
		}

		public byte[] AdminServerExportDomainCert(string session_id)
		{
			return Agent.AdminServerExportDomainCert(session_id);
		}

		#endregion

		#region Notifications / Scripting...

		public String AdminNotificationsScheduleList(String session_id)
		{
			// Schedule members: list, get, update, delete, execute; execute forwards an xml
			// argument with the schedule id.
			return Agent.AdminNotificationsScheduleList(session_id);
		}

		public String AdminNotificationsScheduleGetInfo(String session_id, String scheduleId)
		{
			return Agent.AdminNotificationsScheduleGetInfo(session_id, scheduleId);
		}
		public String AdminNotificationsScheduleUpdateInfo(String session_id, String scheduleId, String xml)
		{
			return Agent.AdminNotificationsScheduleUpdateInfo(session_id, scheduleId, xml);
		}
		public void AdminNotificationsScheduleDelete(String session_id, String scheduleId)
		{
			Agent.AdminNotificationsScheduleDelete(session_id, scheduleId);
		}
		public void AdminNotificationsScheduleExecute(String session_id, String scheduleId, String xml)
		{
			Agent.AdminNotificationsScheduleExecute(session_id, scheduleId, xml);
		}

		#endregion

		#region DSP

		public string AdminDspServerGetInfo(String session_id)
		{
			// DSP certificate members forward ids, xml, base64 certificates or json unchanged and
			// return the agent's strings or bytes.
			return Agent.AdminDspServerGetInfo(session_id);
		}

		public void AdminDspServerDeleteCertificate(String session_id, String certificateId)
		{
			Agent.AdminDspServerDeleteCertificate(session_id, certificateId);
		}

		public void AdminDspServerUseCertificateForServer(String session_id, String certificateId)
		{
			Agent.AdminDspServerUseCertificateForServer(session_id, certificateId);
		}

		public void AdminDspServerCreateCertificate(string session_id, string xml)
		{
			Agent.AdminDspServerCreateCertificate(session_id, xml);
		}

		public byte[] AdminDspServerExportCertificate(string session_id, string certificateId)
		{
			return Agent.AdminDspServerExportCertificate(session_id, certificateId);
		}

		public byte[] AdminDspServerExportCsr(String session_id, String certificateId)
		{
			return Agent.AdminDspServerExportCsr(session_id, certificateId);
		}

		public String AdminDspServerCompleteCertificate(String session_id, String certificateId, String b64Cert)
		{
			return Agent.AdminDspServerCompleteCertificate(session_id, certificateId, b64Cert);
		}

		public String AdminDspServerImportCertificate(String session_id, String json)
		{
			return Agent.AdminDspServerImportCertificate(session_id, json);
		}

		#endregion

		#region Domain

		public string AdminDomainGetInfo(string session_id)
		{
			// Domain members return agent strings; master and slave setup take their parameters as
			// xml.
			return Agent.AdminDomainGetInfo(session_id);
		}

		public string AdminDomainForceSlaveSynchro(string session_id, string server_id)
		{
			return Agent.AdminDomainForceSlaveSynchro(session_id, server_id);
		}

		public string AdminDomainRemoveSlave(string session_id, string server_id)
		{
			return Agent.AdminDomainRemoveSlave(session_id, server_id);
		}

		public void AdminDomainSetConfig(string session_id, string xml)
		{
			Agent.AdminDomainSetConfig(session_id, xml);
		}

		public string AdminDomainCreateMaster(string session_id, string xml)
		{
			return Agent.AdminDomainCreateMaster(session_id, xml);
		}

		public string AdminDomainRequestSlaveToJoin(string session_id, string xml)
		{
			return Agent.AdminDomainRequestSlaveToJoin(session_id, xml);
		}

		public string AdminDomainJoinAsSlave(string session_id, string xml)
		{
			return Agent.AdminDomainJoinAsSlave(session_id, xml);
		}

		#endregion

		#region Print Clients

		public String AdminPrintClientsGetInfo(String session_id, String id)
		{
			// Print client get and update by id, each one remote call.
			return Agent.AdminPrintClientsGetInfo(session_id, id);
		}

		public void AdminPrintClientsUpdateInfo(String session_id, String id, String xml)
		{
			Agent.AdminPrintClientsUpdateInfo(session_id, id, xml);
		}

		#endregion

		#region GeoSites

		public String AdminGeoSitesList(String session_id)
		{
			// GeoSite list, search, create and move; AdminGeoSitesMove takes source then target
			// ids.
			return Agent.AdminGeoSitesList(session_id);
		}

		public String AdminGeoSitesSearch(String session_id, String query)
		{
			return Agent.AdminGeoSitesSearch(session_id, query);
		}

		public String AdminGeoSitesGetInfo(String session_id, String geositeId)
		{
			return Agent.AdminGeoSitesGetInfo(session_id, geositeId);
		}

		public String AdminGeoSitesGetCreateInfo(String session_id, String parentId)
		{
			return Agent.AdminGeoSitesGetCreateInfo(session_id, parentId);
		}

		public String AdminGeoSitesCreate(String session_id, String xml)
		{
			return Agent.AdminGeoSitesCreate(session_id, xml);
		}

		public void AdminGeoSitesUpdateInfo(String session_id, String geositeId, String xml)
		{
			Agent.AdminGeoSitesUpdateInfo(session_id, geositeId, xml);
		}

		public void AdminGeoSitesDelete(String session_id, String geositeId)
		{
			Agent.AdminGeoSitesDelete(session_id, geositeId);
		}

		public void AdminGeoSitesMove(String session_id, String source, String target)
		{
			Agent.AdminGeoSitesMove(session_id, source, target);
		}

		#endregion

		#region Windows Clients

		public String AdminWindowsClientsGetInfo(String session_id, String id)
		{
			// Windows client get and update by id, forwarded unchanged like the other admin
			// members.
			return Agent.AdminWindowsClientsGetInfo(session_id, id);
	  }

		public void AdminWindowsClientsUpdateInfo(String session_id, String id, String xml)
		{
			Agent.AdminWindowsClientsUpdateInfo(session_id, id, xml);
		}

		#endregion

    }

}
