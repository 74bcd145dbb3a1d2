/*
 * Serves one connected pod device over a TCP socket using a line-based text protocol. The
 * constructor wraps the socket in a reader and a writer, and Start launches a thread whose Run
 * loop reads one command per line, upper-cases the verb and passes it to an On* handler. Handlers
 * move m_state from Unregistered through Connecting and Waiting (registered, no user) to Session
 * (user logged in), and every reply is zero or more response lines ended by OK or by ERROR with a
 * code. Login, job unblocking and copy payment go through the queue's PodDeviceSessionHandler kept
 * in m_session, which debits the user's accounts and records transactions in the statistics store.
 * Stop, Kill and Dispose tear the connection down from other threads, so the client thread and
 * those callers both read and write m_thread, m_socket and m_state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.FinishingEdition;
using Renvolia.Payment.Pmv;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.SpoolEditing;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Quotas;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Statistics;
using Renvolia.WES;
using Renvolia.WES.Models;

namespace Renvolia.Watchdoc.NetPod
{
	/// <summary>
	/// The debugger view shows the fields that identify a live connection: session id, protocol
	/// state, remote IP, registered box id, proxy flag and the user agent the device reported.
	/// </summary>
	[DebuggerDisplay("Id={" + nameof(m_id) + "}, State={" + nameof(m_state) + "}, IP={" + nameof(m_ipAddress) + "}, BoxID={" + nameof(m_netPodId) + "}, Proxied={" + nameof(m_proxied) + "}, UserAgent={" + nameof(m_userAgent) + "}")]
	public sealed class PodClient : IPodClient, IDisposable
	{
		// cote client

		// ReSharper disable SuspiciousLockOverSynchronizationPrimitive, DoNotCallOverridableMethodsInConstructor

		private static readonly SiouxSink Sioux = new("POD", nameof(PodClient));

		/// <summary>
		/// Stack size in bytes passed to ThreadMaster.Launch for each client thread: 128 × 1024 =
		/// 131072 bytes.
		/// </summary>
		public const int DefaultThreadStackSize = 128 * 1024;

		//! on utilise des valeurs impossibles pour represente l'absence de plafond et la gratuité

		private const double QUOTA_UNLIMITED = -1.0;
		private const double QUOTA_EMPTY = 00.0;
		/// <summary>
		/// OnACCOUNT starts blockedCost at this value, before any print account has been read.
		/// </summary>
		private const double PRICE_DISALLOWED = -1.0;
		private const double PRICE_FREE = 0.0;

		/// <summary>
		/// Session id supplied by the server; it appears in the thread name and in every log prefix
		/// built for this client.
		/// </summary>
		private readonly long m_id;
		/// <summary>
		/// Stop closes this socket and sets it to null, which is why IsConnected tests for null
		/// before it reads Connected.
		/// </summary>
		private Socket m_socket;
		private readonly PodServer m_server;
		private readonly string m_ipAddress;
		/// <summary>
		/// Log prefix. The constructor builds a provisional one from the box id configured for this
		/// IP, and OnREGISTER and OnUPDATE replace it with one built from the id the device
		/// reports.
		/// </summary>
		private string m_log;
		/// <summary>
		/// The stream is created with ownsSocket true, so closing it also closes the socket.
		/// </summary>
		private NetworkStream m_ns;
		/// <summary>
		/// Writer and reader both use Encoding.Default over the same network stream; every Send
		/// helper flushes the writer after each line.
		/// </summary>
		private StreamWriter m_output;
		private StreamReader m_input;
		/// <summary>
		/// Non-null while the client thread is running. Start uses it to refuse a second launch,
		/// and Run, Stop and Dispose all clear it.
		/// </summary>
		private Thread m_thread;
		private WesDeviceSessionState m_state;
		/// <summary>
		/// SendOK resets this to Success and SendERROR stores the code it sends, so it always holds
		/// the outcome of the last reply.
		/// </summary>
		private NetPodErrorCode m_lastError;
		/// <summary>
		/// Device id taken from REGISTER or UPDATE; it selects the queue and is used to find
		/// another client already registered with the same id.
		/// </summary>
		private string m_netPodId;
		private JobQueue m_queue;
		/// <summary>
		/// Session handler taken from the queue during REGISTER; this client is registered as its
		/// active client, and it performs login, rights, job and account operations.
		/// </summary>
		private PodDeviceSessionHandler m_session;
		/// <summary>
		/// EXIT sets this, a browser-like GET or POST before registration sets it, and Dispose sets
		/// it; the Run loop stops when it is true and then closes the stream.
		/// </summary>
		private bool m_byebye;
		/// <summary>
		/// Only Stop sets this. It ends the read loop and tells Run's IOException handler that the
		/// socket error came from a requested shutdown.
		/// </summary>
		private bool m_aborting;
		/// <summary>
		/// MAC address and firmware user agent come from the REGISTER or UPDATE parameters; the MAC
		/// is null when the device sends only two tokens.
		/// </summary>
		private string m_macAddr;
		private string m_userAgent;

		/// <summary>
		/// Starts at protocol 1.0. The fourth REGISTER token replaces it, and it decides whether
		/// REGISTER also sends PRINTERIP and the configuration block.
		/// </summary>
		private ClientProtocol m_supportedProtocol;

		/// <summary>
		/// Copied during REGISTER from the handler that was attached before the new one replaced
		/// it, so it is false on the first REGISTER of a connection.
		/// </summary>
		private bool m_proxied;

		/// <summary>
		/// Refreshed each time a line is received and when the client is constructed; exposed
		/// through LastAction.
		/// </summary>
		private DateTime m_lastAction;

		//-------------------------------------------------------------------
		// identifiaction du client file spool

		private static int s_jobIdCounter = 6530;

		//-------------------------------------------------------------------

		public PodClient(PodServer server, long id, Socket socket)
		{
			// Both arguments are required: the server provides the context and the configuration,
			// and the socket is wrapped at once.
			Contract.NotNull(server, nameof(server));
			Contract.NotNull(socket, nameof(socket));
			m_id = id;
			m_state = WesDeviceSessionState.Connecting;
			m_lastError = NetPodErrorCode.Success;
			m_server = server;
			m_socket = socket;
			// The cast to IPEndPoint assumes an IP socket; the address string keys the per-IP
			// configuration lookup, the log prefix and the per-IP log file name.
			m_ipAddress = ((IPEndPoint) m_socket.RemoteEndPoint).Address.ToString();
			// Looks up a box id configured for this IP so that log lines can name the device
			// before it registers; the empty default selects the "???" form below.
			string boxId = server.Context.ConfigQueues.GetString("queue/netpod[box-ip='" + m_ipAddress + "']/box-id", string.Empty);
			// For a configured box id B1 on session 7 the prefix is "[?B1?@<ip>#7]"; without one
			// it is "[???@<ip>#7:]".
			m_log = !string.IsNullOrEmpty(boxId) ? "[?" + boxId + "?@" + m_ipAddress + "#" + m_id + "]" : "[???@" + m_ipAddress + "#" + m_id + ":]";
			if (Sioux.IsVerbose && server.IsClientDebug) Sioux.Verbose(m_log + " connected");
			if (server.IsInternalDebug) InternalLog("INFO *** Socket connected ***");
			// Closing m_ns closes the socket as well, which Run relies on when it closes only the
			// stream after EXIT or after a crash.
			m_ns = new NetworkStream(m_socket, FileAccess.ReadWrite, true);
			m_output = new StreamWriter(m_ns, Encoding.Default);
			m_input = new StreamReader(m_ns, Encoding.Default);
			m_lastAction = DateTime.Now;

			// Until REGISTER says otherwise the device is assumed to speak protocol 1.0, so it
			// gets no PRINTERIP and no configuration in the REGISTER reply.
			m_supportedProtocol = ClientProtocol.Version10;
		}

		//-------------------------------------------------------------------

		#region IPodClient...

		public WatchdocContext Context => m_server.Context;

		/// <summary>Serveur Watchdoc auquel le pod est rattaché</summary>
		public PodServer Server => m_server;

		/// <summary>ID sessions</summary>
		public long Id => m_id;

		/// <summary>Is the pod active ?</summary>
		public bool IsRunning => m_thread != null;

		/// <summary>Is the pod still connected ?</summary>
		public bool IsConnected => !m_byebye && m_socket != null && m_socket.Connected;

		/// <summary>Adresse IP du pod</summary>
		public string IpAddress => m_ipAddress;

		/// <summary>ID de la boite</summary>
		public string NetPodId => m_netPodId;

		/// <summary>ID de la queue sur laquelle le pod est attaché</summary>
		public string QueueId => m_queue?.Id;

		/// <summary>ID de la persona actuellement loggée</summary>
		public string UserId => m_session?.UserId;

		/// <summary>Token d'identification de la persona loggée dans le session du pod</summary>
		public Token Token => m_session?.UserToken;

		/// <summary>Etat actuel du pod</summary>
		public WesDeviceSessionState State => m_state;

		/// <summary>Date/heure de la dernière action effectuée sur ce pod</summary>
		public DateTime LastAction => m_lastAction;

		/// <summary>Code erreur de la dernière action</summary>
		public NetPodErrorCode LastError => m_lastError;

		/// <summary>Indique si la session utilisée pour ce NetPod était proxiée lors de l'enregistrement</summary>
		public bool IsProxied => m_proxied;

		/// <summary>
		/// Firmware user agent from REGISTER or UPDATE; null until one of them has run.
		/// </summary>
		public string UserAgent => m_userAgent;

		/// <summary>Indique si cette session de login peut initier directement le login</summary>
		public bool CanInitiateLogin => false;

		/// <summary>Indique si cette session peut limiter les fonctionnalité de l'interface de présentation (implique <see cref="CanInitiateLogin"/>)</summary>
		public bool CanLimitFeatures => true;

		#endregion

		#region Run...

		/// <summary>Start the pod session</summary>
		public void Start()
		{
			// Locking on this serializes Start with Stop, so at most one client thread exists
			// while m_thread is set.
			lock (this)
			{
				// A second Start while the thread is alive does nothing.
				if (m_thread != null) return;
				// ThreadMaster.Launch hands the thread back through out m_thread, with Run as its
				// body and the session id in its name.
				ThreadMaster.Launch(out m_thread, Run, "POD#" + m_id, ThreadPriority.AboveNormal, isBackground: true, DefaultThreadStackSize);// demarrage du thread => run
			}
		}

		/// <summary>Stop the pod session</summary>
		/// <param name="wait">If true, waits for the session to terminate</param>
		public void Stop(bool wait)
		{
			lock (this)
			{
				// Run clears m_thread when it ends, so a client whose loop already finished takes
				// this early exit.
				if (m_thread == null)
				{
					if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " already stopped!");
					return;
				}
				// The flag is set before the abort and the socket close, so that Run's handlers
				// treat the resulting exception as a requested stop.
				m_aborting = true;
				// A user who is still logged in gets a lost-session statistic before the
				// connection is torn down.
				if (m_state == WesDeviceSessionState.Session) NotifyCrashedSession();

				var t = m_thread;
				// Aborting the client thread interrupts a blocked ReadLine; Run catches
				// ThreadAbortException and calls ResetAbort.
				t?.Abort();

				try
				{	// on attend que le thread soit fini
					// Closing the socket also breaks any pending read; exceptions from the close
					// are swallowed so that the rest of Stop still runs.
					if (m_socket.Connected)
					{
						m_socket.Close();
					}
					// From here on IsConnected reports false.
					m_socket = null;
				}
				catch { }

				// on attend que le thread soit stoppé
				t = m_thread;
				// With wait set, the caller blocks for up to 1000 ms while Run finishes; a thread
				// still alive after that is only logged.
				if (wait && t != null && !t.Join(1000))
				{
					if (Sioux.IsWarning) Sioux.Warning(m_log + " Thread failed to stop in time!!");
				}
				// The thread field is cleared whether or not the join succeeded.
				m_thread = null;
				if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " Stopped");
			}
		}

		/// <summary>Forcibly kill the session</summary>
		public void Kill()
		{
			// The server removes and stops this client; OnREGISTER uses the same KillClient path
			// to evict another connection that claims the same device id.
			if (m_server != null) m_server.KillClient(this);
			if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " has been killed");
		}

		/// <summary>
		/// Records a lost-session authentication issue for the logged-in user. Callers invoke it
		/// only while m_state is Session, which OnACCOUNT reaches only after m_session and m_queue
		/// are set.
		/// </summary>
		private void NotifyCrashedSession()
		{
			Sioux.Warning(m_log + " Connection killed during session for user '" + m_session.UserId + "' (" + (m_session.UserToken?.ToString() ?? "<null>") + ")");
			// The description names the user by full name and account when a token exists and by
			// user id otherwise; the last argument is the token's account.
			this.Context.Statistics.FailureSafeAddAuthenticationIssue(m_queue, FailureCode.SystemError, FailureType.Timeout, "Session lost by user " + m_session.UserId, "The connection was lost with the device " + m_netPodId + " while user " + (m_session.UserToken == null ? m_session.UserId : "'" + m_session.UserToken.FullName + "' (" + m_session.UserToken.Account + ")") + " was logged in on " + m_queue.Name, m_session.UserToken.Account);
		}

		/// <summary>Thread run method</summary>
		private void Run()
		{
			try
			{
				// Before any command the device is Unregistered; REGISTER, UPDATE with parameters,
				// PING, DATE, LOG, TRACE and EVENT are the commands that work in that state.
				m_state = WesDeviceSessionState.Unregistered;
				// Greeting line: the server user agent is the verb and the server id and version
				// are its arguments, followed by OK, sent before the first command is read.
				SendResponse(Oem.Misc.UserAgent, Context.ServerId, AWDSpoolMonitor.ServerVersion);
				SendOK();

				// Wait what??? without this, we get an error on the client! (reads EOF before text)        
				Thread.Sleep(0);
				// The flag is cleared again here before the loop starts reading.
				m_byebye = false;
				while (!m_byebye && !m_aborting)
				{
					// Blocks until a whole line arrives; null means the peer closed its side of
					// the stream.
					string cmdline = m_input.ReadLine();
					// Every received line counts as device activity for the handler, including
					// lines that are rejected later.
					if (m_session != null)
						m_session.NotifyDeviceActivity("ReadLine");
					m_lastAction = DateTime.Now;

					// At EOF the loop ends without closing the stream; the disconnect handling
					// after the loop still runs.
					if (cmdline == null)
					{
						if (Sioux.IsDebug && Server.IsProtocolDebug) Sioux.Debug(m_log + " EOF !");
						if (Server.IsInternalDebug) InternalLog("INFO *** EOF from client ***");
						break;
					}

					if (Sioux.IsDebug && Server.IsProtocolDebug) Sioux.Debug(m_log + " < " + cmdline);
					if (Server.IsInternalDebug) InternalLog("RECV <== " + cmdline);

					// The line is split at its first space into a verb and a parameter string;
					// "ACCOUNT \"bob\";\"pw\"" gives cmd ACCOUNT and param "\"bob\";\"pw\"", and a
					// line without a space leaves param null.
					cmdline = cmdline.Trim();
					int pos = cmdline.IndexOf(' ');
					string cmd = cmdline, param = null;
					if (pos > 0)
					{
						param = cmd.Substring(pos + 1);
						cmd = cmd.Substring(0, pos);
					}

					// Verbs are matched regardless of case, so "ping" and "PING" reach the same
					// handler.
					cmd = cmd.ToUpperInvariant();
					try
					{
						switch (cmd)
						{

							//-------------------------------
							// commandes en mode REGISTER

							case "REGISTER":
							{
								OnREGISTER(cmd, param);
								break;
							}

							//-------------------------------
							// commandes en mode INIT

							case "CONFIG":
							{
								OnCONFIG(cmd, param);
								break;
							}
							case "ACCOUNT":
							{
								OnACCOUNT(cmd, param);
								break;
							}
							case "PAYMENT":
							{
								OnPAYMENT(cmd, param);
								break;
							}
							case "STOP":
							{
								OnSTOP(cmd, param);
								break;
							}
							case "CARD":
							{
								OnCARD(cmd, param);
								break;
							}
							case "EXIT":
							{
								OnEXIT(cmd, param);
								break;
							}
							case "UNBLOCK":
							{
								OnUNBLOCK(cmd, param);
								break;
							}
							case "JOBS":
							{
								OnJOBS(cmd, param);
								break;
							}

							//-------------------------------
							// commandes en mode (REGISTER => INIT)

							case "PING":
							{
								OnPING(cmd, param);
								break;
							}
							case "DATE":
							{
								OnDATE(cmd, param);
								break;
							}
							case "UPDATE":
							{
								OnUPDATE(cmd, param);
								break;
							}
							case "EVENT":
							{
								OnEVENT(cmd, param);
								break;
							}
							case "LOG":
							{
								OnLOG(cmd, param);
								break;
							}
							case "TRACE":
							{
								OnTRACE(cmd, param);
								break;
							}
							case "SELFREG":
							{
								OnSELFREG(cmd, param);
								break;
							}
							case "SESSION":
							{   // proxy uniquement
								OnSESSION(cmd, param);
								break;
							}
							case "GET":
							case "POST":
							{
								// GET and POST are not protocol commands. Before registration, a
								// parameter containing HTTP marks the peer as a web browser, and
								// the connection is closed after this error line.
								SendERROR(NetPodErrorCode.InvalidSyntax);
								if (m_state == WesDeviceSessionState.Unregistered && param?.IndexOf("HTTP", StringComparison.Ordinal) >= 0)
								{
									Sioux.Warning(m_log + " Closing connection because client seems to be a web browser!");
									m_byebye = true;
								}
								break;
							}

							default:
							{   // bad command
								// Unknown verbs get InvalidSyntax and the loop goes on reading, so
								// a stray line does not end the connection.
								SendERROR(NetPodErrorCode.InvalidSyntax);
								break;
							}
						}
					}
					catch (Exception e)
					{
						// Fatal errors propagate unchanged. Any other handler failure is logged
						// with its command and rethrown, which ends the loop in the generic catch
						// below, where SHUTDOWN is sent and the server is notified.
						if (e.IsFatalError()) throw;

						Sioux.Warning($"Failure on {cmd}({param}) command : {e}");
						if (Server.IsInternalDebug) InternalLog("FAIL " + e);
						throw;
					}
				}
				// Normal exit after EOF, EXIT or the abort flag; IsRunning turns false from here.
				m_thread = null;
				// Only an EXIT or the browser rejection closes the stream here, and closing it
				// also closes the socket.
				if (m_byebye)
				{
					Sioux.Debug(m_log + " closing socket");
					m_ns.Close();
				}
				m_lastError = NetPodErrorCode.Success;

				// session en cours : notifier la perte de connexion
				if (m_state == WesDeviceSessionState.Session) NotifyCrashedSession();

				// The state is set to Disconnected before the server callback.
				m_state = WesDeviceSessionState.Disconnected;
				m_server.OnDisconnected(this);
			}
			catch (IOException ioe)
			{
				// When Stop caused the socket error, the session ends quietly as Disconnected with
				// Success and the server is not called back.
				if (m_aborting)
				{
					if (Sioux.IsDebug && m_server != null && Server.IsClientDebug) Sioux.Debug(m_log + " thread io stopped");
					m_state = WesDeviceSessionState.Disconnected;
					m_lastError = NetPodErrorCode.Success;
					Thread.ResetAbort();
				}
				else
				{   // erreur...
					// An unexpected socket error records ServerError and notifies the server,
					// which is the same callback as the normal exit.
					if (Sioux.IsWarning) Sioux.Warning(m_log + " socket error !" + ioe.Message, ioe);
					m_state = WesDeviceSessionState.Disconnected;
					m_lastError = NetPodErrorCode.ServerError;
					m_server.OnDisconnected(this);
				}
			}
			catch (ThreadAbortException)
			{
				// Abort requested by Stop: the state becomes Disconnected, ResetAbort lets the
				// method return normally, and the server is not notified on this path.
				if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " thread stopped");
				m_state = WesDeviceSessionState.Disconnected;
				m_lastError = NetPodErrorCode.Success;
				Thread.ResetAbort();
			}
			catch (Exception e)
			{
				// Any other exception, including those rethrown from a handler, marks the client
				// Crashed. It tries to send SHUTDOWN and close the stream, ignores any failure of
				// that, then notifies the server.
				if (Sioux.IsError) Sioux.Error(m_log + " uncaught client exception: " + e.Message, e);
				m_lastError = NetPodErrorCode.ServerError;
				m_state = WesDeviceSessionState.Crashed;
				try
				{
					SendResponse("SHUTDOWN");
					m_ns.Close();
				}
				catch { }
				m_server.OnDisconnected(this);
			}
			// Every exit path leaves the thread field cleared.
			m_thread = null;
		}

		#endregion

		#region OnCommand...

		//=======================================================================
		// Commandes de type REGISTER

		/// <summary>Initiate the regiter command</summary>
		private void OnREGISTER(string cmd, string param)
		{
			// A second REGISTER while a user is logged in is refused; from any other state
			// registration restarts in Connecting.
			if (m_state == WesDeviceSessionState.Session)
			{
				Sioux.Warning("Double REGISTER from " + m_netPodId + "/" + m_ipAddress + " !");
				SendERROR(NetPodErrorCode.InvalidState);
				return;
			}
			m_state = WesDeviceSessionState.Connecting;

			if (string.IsNullOrEmpty(param))
			{
				SendERROR(NetPodErrorCode.InvalidSyntax);
				return;
			}

			// Netpod_1002;MACADDR;1.0.14.TEST 2
			var tokens = DecodeStringParams(param);
			// Parameters are the device id, then the MAC, user agent and protocol version, for
			// example "Pod1";"MAC";"1.0.14";"1.1". Two tokens mean id and user agent with no MAC,
			// and a single token leaves the MAC and user agent as they were.
			string netPodId = tokens[0];
			if (tokens.Length == 2)
			{
				m_macAddr = null;
				m_userAgent = tokens[1];
			}
			else if (tokens.Length >= 3)
			{
				m_macAddr = tokens[1];
				m_userAgent = tokens[2];
			}
			// Without a fourth token the device is taken to speak protocol 1.0.
			string protocol = "1.0";
			if (tokens.Length >= 4)
			{
				protocol = tokens[3];
			}

			// version du protocol
			m_log = "[" + netPodId + "@" + m_ipAddress + "#" + m_id + "]";
			// Another client that already holds this device id is looked up now and handled after
			// the queue and protocol checks have passed.
			IPodClient other = m_server.GetByNetPodId(netPodId);
			m_netPodId = netPodId;
			// The queue is found by device id. An unknown id gives UnknownBoxID and a disabled
			// queue gives DisabledBoxID, and both leave the client in Connecting.
			m_queue = Context.GetQueueByNetPodId(m_netPodId, false);
			if (m_queue == null)
			{
				SendERROR(NetPodErrorCode.UnknownBoxID);
				return;
			}
			if (!m_queue.IsEnabled)
			{
				Sioux.Warning(m_log + " The queue '" + m_queue.Name + "' managing the POD '" + m_netPodId + "' is disabled");
				SendERROR(NetPodErrorCode.DisabledBoxID);
				return;
			}

			if (!string.IsNullOrEmpty(protocol))
			{
				// "1.2" maps to Version12 and any other string maps to Invalid. The check below
				// accepts only Version10 and Version11, so both of those are refused with
				// ProtocolNotSupported.
				switch (protocol)
				{
					case "1.0": m_supportedProtocol = ClientProtocol.Version10; break;
					case "1.1": m_supportedProtocol = ClientProtocol.Version11; break;
					case "1.2": m_supportedProtocol = ClientProtocol.Version12; break;
					default: m_supportedProtocol = ClientProtocol.Invalid; break;
				}
			}

			if (m_supportedProtocol != ClientProtocol.Version10 && m_supportedProtocol != ClientProtocol.Version11)
			{
				Sioux.Warning(m_log + " The device '" + m_netPodId + "' is using an unsupported version '" + protocol + "' of the NetPOD protocol. Please update either the NetPOD firmware or the server version!");
				SendERROR(NetPodErrorCode.ProtocolNotSupported);
				return;
			}

			// is the queue's netpod enabled ?
			var cfg = m_queue.ConfigNode;
			// Beyond the queue itself being enabled, the pod feature of the queue must be enabled
			// as well.
			if (!m_queue.IsNetPodEnabled)
			{
				Sioux.Warning("The netpod '" + m_netPodId + "' has been disabled on queue '" + m_queue.Name + "'");
				SendERROR(NetPodErrorCode.DisabledBoxID);
				return;
			}
			// A handler attached by an earlier REGISTER on this same connection is told that the
			// device disconnected before a new one is attached.
			if (m_session != null) m_session.OnDisconnect();

			// Read before m_session is replaced below, so this reflects the previous handler on
			// this connection.
			m_proxied = m_session != null && m_session.IsProxied;

			// recupère le device handler
			if (other != null)
			{
				var pc = other as PodClient;
				// When the same MAC already holds this id, the older connection is killed. If the
				// IP also changed, a printer failure entry records the old and new addresses.
				if (!string.IsNullOrEmpty(m_macAddr) && pc.m_macAddr == m_macAddr)
				{
					// c'est le meme, on deconnecte l'autre :
					m_server.KillClient(pc);
					if (m_ipAddress != pc.IpAddress)
					{
						this.Context.Statistics.FailureSafeAddPrinter(m_queue, FailureCode.SystemError,
							FailureType.Timeout, "POD " + m_netPodId + "[" + m_ipAddress + "]",
							"The IP address of POD device '" + m_netPodId + "' (" + m_macAddr + ") as changed from " + pc.IpAddress + " to " + m_ipAddress + " !");
					}
				}
				// changement de cable rj.45 !
				else if (cfg.GetString("netpod/box-previous-macaddress", string.Empty) == m_macAddr)
				{
					// l'autre est peut-etre un clone ?
					this.Context.Statistics.FailureSafeAddPrinter(m_queue, FailureCode.SystemError,
						FailureType.DocumentLost, "POD " + m_netPodId + "[" + m_ipAddress + "]",
						"There are two POD device sharing the same ID '" + m_netPodId + "' : " + m_ipAddress + "(" + m_macAddr + ") and " + pc.m_ipAddress + "(" + pc.m_macAddr + ") !");

					// on previent le pod qu'il y a un deadlock
					SendERROR(NetPodErrorCode.DeadLockedBoxID);
					// This MAC matches the queue's stored previous MAC while another device holds
					// the id, so both are reported as sharing one id. This client stays in
					// Connecting and the other connection is left alone.
					return;
				}
				else
				{   // pas le meme, on deconnecte l'autre :
					// A different device with no known link to this id loses its connection to the
					// newcomer.
					m_server.KillClient(pc);
				}
			}

			// recupère les parametres de conf
			var proxy = m_queue.DeviceSessionHandler as PodDeviceSessionHandler;
			// The queue must carry a PodDeviceSessionHandler whose profile instance exists;
			// otherwise the device is told ConfigNotSpecified.
			if (proxy == null)
			{
				Sioux.Warning("The netpod '" + m_netPodId + "' has no valid session state defined");
				SendERROR(NetPodErrorCode.ConfigNotSpecified);
				return;
			}
			if (proxy.WesInstance == null)
			{
				Sioux.Error($"{m_log} Queue {m_queue.Id} refers to a missing profile. Please check the configuration");
				SendERROR(NetPodErrorCode.ConfigNotSpecified);
				return;
			}
			if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " Using configuration profile '" + proxy.WesInstance.Id + "'");
			// The handler registers this client before m_session points to it; from here on login
			// and job commands go through this handler.
			proxy.RegisterAsActiveClient(this);
			m_session = proxy;

			// le pod est maintenant connecté
			string lastIp = m_queue.NetPodLastKnownIpAddress;
			// The last known values from the queue are read here and compared below only to write
			// the change log lines.
			string lastMac = m_queue.NetPodLastKnownMacAddress;
			string lastVersion = m_queue.NetPodLastKnownUserAgent;
			string lastProtocol = m_queue.NetPodLastKnownProtocolVersion;
			// Any difference, null included, stores the last known MAC as the queue's previous
			// MAC.
			if (m_macAddr != lastMac)
			{
				m_queue.NetPodPreviousMacAddress = lastMac;
			}

			// notifier l'UI que ce NetPOD est arrivé
			m_session.NotifyDeviceActivity("register", m_ipAddress, m_userAgent, m_macAddr, m_supportedProtocol.ToString());

			// A version line is logged only when the user agent changed; an empty last version is
			// logged as the initial version.
			if (!string.IsNullOrEmpty(m_userAgent) && m_userAgent != lastVersion)
			{
				if (string.IsNullOrEmpty(lastVersion))
					Sioux.Info(m_log + " Initial version is " + m_userAgent + " (protocol " + protocol + ")");
				else
					Sioux.Info($"{m_log} The version of NetPOD device '{m_netPodId}' ({m_ipAddress}) was changed to {m_userAgent} ({m_supportedProtocol}) from {lastVersion} ({lastProtocol})");
			}

			if (!string.IsNullOrEmpty(lastIp) && m_ipAddress != lastIp)
			{
				Sioux.Info(m_log + " IP address of NetPOD device '" + m_netPodId + "' on queue '" + m_queue.Id + "' has changed to " + m_ipAddress + " from " + lastIp);
			}

			if (!string.IsNullOrEmpty(lastMac) && !string.IsNullOrEmpty(m_macAddr) && lastMac != m_macAddr)
			{
				Sioux.Info(m_log + " MAC address of NetPOD device '" + m_netPodId + "' (" + m_ipAddress + ") on queue '" + m_queue.Id + "' has changed to " + m_macAddr + " from " + lastMac + ". The device may have been replaced, or swaped with another one.");
			}

			var qname = m_queue.GetNetPodFriendlyName();
			// Before the final OK the device receives QUEUE with the sanitized friendly name and
			// TIME. Protocol 1.1 also gets PRINTERIP when the queue has an address, plus the whole
			// configuration block.
			SendResponse("QUEUE", Sanitize(qname));
			SendResponse("TIME", DateTime.Now.ToDateTimeString());
			if(m_supportedProtocol >= ClientProtocol.Version11) // KIWI-765 : V1 ne supporte pas la commande PRINTERIP
			{
				var ip = m_queue.IpAddress;
				if(!string.IsNullOrEmpty(ip)) SendResponse("PRINTERIP", ip);
				InternalSendConfig();
			}
			// The state becomes Waiting only after every reply line is written, and OK then closes
			// the REGISTER reply.
			m_state = WesDeviceSessionState.Waiting;
			SendOK();

			if (Sioux.IsVerbose && Server.IsClientDebug) Sioux.Verbose(m_log + " Register from " + m_macAddr + " [" + m_userAgent + "]");
		}

		//=======================================================================
		// Commandes de type INIT

		/// <summary>Initiate the config command</summary>
		private void OnCONFIG(string cmd, string param)
		{
			// CONFIG is valid only in Waiting, which means registered and with no user logged in.
			if (m_state != WesDeviceSessionState.Waiting)
			{
				SendERROR(NetPodErrorCode.InvalidState);
				return;
			}
			if (!m_session.CheckLicenseValidity())
			{
				// L'exception levée dans CheckLicenseValidity doit contenir le détail des erreurs bloquantes
				// Ici on envoi juste une valeur générique pour ne pas vexer le NetPod et en plus ça ne pourra pas être géré intelligement par le pod (par manque de constantes)
				SendERROR(NetPodErrorCode.ServerError);
			}

			// Sends the same configuration block that REGISTER sends to protocol 1.1 devices, then
			// OK; without a profile instance the reply is ConfigNotSpecified.
			if (m_session != null && m_session.WesInstance != null)
			{
				if (Sioux.IsVerbose && Server.IsClientDebug) Sioux.Verbose(m_log + " Sending configuration '" + m_session.WesInstance.Id + "' to " + m_netPodId);
				InternalSendConfig();
				SendOK();
			}
			else
			{	// erreur
				SendERROR(NetPodErrorCode.ConfigNotSpecified);
			}
		}

		/// <summary>
		/// Writes the configuration lines listed below, each through SendResponse, and writes no
		/// OK, so callers close the reply. A profile that is not a NetPodInstance throws, and Run
		/// turns that into a crashed session.
		/// </summary>
		private void InternalSendConfig()
		{
			// S: PROFILE profileId
			// S: PRINTERTYPE printerType [forceMono]
			// S: AUTHMODE (CARD|KEYBOARD) (NONE|LICENSE)
			// S: [AUTHCONFIG name=value]
			// S: [AUTHSELFREG (NONE|CARD|PUK|BOTH)]
			// S: SESSIONMODE (MANUAL|AUTOSTOP)
			// S: [CARDSTOP (yes|no)]
			// S: TIMEOUTS inactivityMS keyPressMS pagesMS transactionMS
			// S: PRICEFORMAT unitName unitFactor decimalPrecision
			// S: BEEPCONFIG (yes|no) (yes|no) (yes|no) (yes|no)

			var netPod = m_session.WesInstance as NetPodInstance;
			if (netPod == null)
				throw new InvalidOperationException("Specified profile does not exist! Please check the queue configuration");

			//S: PRINTERTYPE printerType [forceMono]
			string printerType = netPod.PrinterType;
			SendResponse("PROFILE", netPod.Id);
			// The trailing flag is forceMono; it is sent as yes when the queue cannot print
			// colour.
			SendResponse("PRINTERTYPE", printerType, !m_queue.IsColorCapable);

			//S: AUTHMODE (CARD|KEYBOARD) (NONE|LICENCE)
			string authMode = netPod.AuthenticationMode;
			string authType = netPod.AuthenticationType;
			SendResponse("AUTHMODE", authMode, authType);

			//S: [AUTHCONFIG name=value]
			var ps = netPod.AuthenticationParams;
			// All authentication parameters go on one AUTHCONFIG line, each quoted as name=value.
			// A format value "a;b" becomes "format=a|b" because ';' separates arguments in this
			// protocol.
			if (ps.Count > 0)
			{
				string[] args = new string[ps.Count];
				for (int i = 0; i < ps.Count; i++)
				{
					var v = ps[i];
					string name = v.GetAttribute("name", string.Empty);
					string value = v.GetAttribute("value", string.Empty);
					if (string.Equals(name, "format", StringComparison.OrdinalIgnoreCase))
					{
						// remplace les ';' par des '|'
						value = value.Replace(';', '|');
					}
					args[i] = name + "=" + value;
				}
				SendResponse("AUTHCONFIG", args);
			}

			//S: [AUTHSELFREG (NONE|CARD|PUK|BOTH)]
			string authSelfReg = netPod.SelfRegMode;
			// AUTHSELFREG is left out when the mode is empty or NONE.
			if (!string.IsNullOrEmpty(authSelfReg) && authSelfReg != "NONE")
				SendResponse("AUTHSELFREG", authSelfReg);

			//S: SESSIONMODE (MANUAL|AUTOSTOP)
			string sessionMode = netPod.SessionMode;
			SendResponse("SESSIONMODE", sessionMode);

			//S: [CARDSTOP (yes|no)]
			if (authMode == "CARD")
			{
				// CARDSTOP is sent as yes or no only when authentication is by card.
				bool cardStop = netPod.IsCardStop;
				SendResponse("CARDSTOP", cardStop);
			}

			//S: TIMEOUTS inactivityMS keyPressMS pagesMS transactionMS
			int sessionTimeout = netPod.TimeoutSession;
			int keyTimeout = netPod.TimeoutKey;
			int pageTimeout = netPod.TimeoutPage;
			int transactionTimeout = netPod.TimeoutTransaction;
			// Four integer timeouts in the order session inactivity, key press, page and
			// transaction, separated by ';'.
			SendResponse("TIMEOUTS", sessionTimeout, keyTimeout, pageTimeout, transactionTimeout);

			//S: PRICEFORMAT unitName unitFactor decimalPrecision
			string unit = Context.Pricings.PriceUnit;
			// The euro, pound and yen symbols become words and p or P becomes PAGE; any other unit
			// text is sent unchanged.
			switch (unit)
			{
				case "€": unit = "EURO"; break;
				case "£": unit = "POUND"; break;
				case "¥": unit = "YEN"; break;
				case "p": case "P": unit = "PAGE"; break;
				// On laisse l'unité comme elle était écrite, pas de conversion en USD...
			}
			// The unit factor and decimal precision come from the pricing settings; numbers are
			// written with the invariant culture.
			SendResponse("PRICEFORMAT", unit, Context.Pricings.PriceFactor, Context.Pricings.PricePrecision);

			//S: BEEPCONFIG (yes|no) (yes|no) (yes|no) (yes||no)
			bool beepGlobal = netPod.IsBeepGlobal;
			bool beepLogin = netPod.IsBeepLogin;
			bool beepSession = netPod.IsBeepSession;
			bool beepPage = netPod.IsBeepPage;
			// Four yes/no flags in the order global, login, session and page.
			SendResponse("BEEPCONFIG", beepGlobal, beepLogin, beepSession, beepPage);
		}

		//-------------------------------
		// commandes en mode INIT

		private void OnCARD(string cmd, string param)
		{
			// In Waiting a CARD is treated as a login: ACCOUNT runs with the same parameter
			// string. During a session the device gets the controller state and then InvalidState.
			if (m_state == WesDeviceSessionState.Waiting)
			{
				OnACCOUNT("ACCOUNT", param);
			}
			else if (m_state == WesDeviceSessionState.Session)
			{   // session deja en cours : on renvoie l'etat de la session et une erreur
				SendResponse("SESSIONSTATE", GetControllerSessionState());
				SendERROR(NetPodErrorCode.InvalidState);
			}
			else
			{   // pas en mode login
				SendERROR(NetPodErrorCode.InvalidState);
			}
		}

		/// <summary>
		/// Returns NONE when there is no handler or the handler cannot initiate login; otherwise it
		/// returns the controller state name upper-cased, so a state named Idle gives IDLE.
		/// </summary>
		private string GetControllerSessionState()
		{
			if (m_session == null || !m_session.CanInitiateLogin)
				return "NONE";
			return m_session.Controller.State.ToString().ToUpperInvariant();
		}

		/// <summary>
		/// Reports the controller session state; allowed only in Waiting or Session.
		/// </summary>
		private void OnSESSION(string cmd, string param)
		{
			if (m_state != WesDeviceSessionState.Session && m_state != WesDeviceSessionState.Waiting)
			{
				SendERROR(NetPodErrorCode.InvalidState);
				return;
			}
			SendResponse("SESSIONSTATE", GetControllerSessionState());
			SendOK();
		}

		/// <summary>
		/// Parses "login;password;code" and logs the user in through TryLoginUser. On false the
		/// token may still be set, so callers can tell a rejection from an error through
		/// ErrorOccured. "bob";"";"42" logs in bob with no password and billing code 42.
		/// </summary>
		private bool InternalPerformLogin(string param, out string userId, out Token token)
		{
			userId = null;
			token = null;

			var tokens = DecodeStringParams(param);
			if (tokens.Length == 0) return false;

			// la commande peut prendre 2 ou 3 parametres ; la contrepartie payante est optionnelle
			string password = null, copyRemain = null;
			string login = tokens[0];
			if (tokens.Length > 1)
				password = tokens[1];
			if (tokens.Length > 2)
				copyRemain = tokens[2];

			// avec la nouvelle généricité des modes de login, il faut récupérer la clé dans son premier élément
			if (!TryLoginUser(login, password, m_netPodId, m_ipAddress, out token))
				return false;

			// The user id reported back is the raw first token.
			userId = login;
			// A billing code becomes the token's Code and is remembered as the last selected code
			// for the account.
			if (!string.IsNullOrEmpty(copyRemain))
			{
				token.Code = copyRemain;
				this.Context.LastSelectedBillingCodes.AddItem(token.Account, copyRemain);
			}
			return true;
		}

		/// <summary>
		/// Rights come from the queue's security profile chain for queue usage, evaluated for this
		/// token on this queue.
		/// </summary>
		private Persona InternalComputeRights(Token token)
		{
			// identification des droits de la personne connectée sur la queue en cours
			var chain = m_queue.GetSecurityProfileChain(ProfileManager.TemplateQueueUsage);
			return chain.ComputeUserRights(this.Context, token, m_queue);
		}

		/// <summary>Initiate the account command</summary>
		private void OnACCOUNT(string cmd, string param)
		{
			// Login is accepted only from Waiting, which means registered and with no user.
			if (m_state != WesDeviceSessionState.Waiting)
			{
				SendERROR(NetPodErrorCode.InvalidState);
				return;
			}

			if (string.IsNullOrEmpty(param))
			{
				SendERROR(NetPodErrorCode.InvalidSyntax);
				return;
			}

			// REGISTER sets the handler before the state can reach Waiting, so a null handler here
			// is treated as an internal error.
			if (m_session == null) throw new InvalidOperationException("Invalid internal session state");

			if (!m_session.CheckLicenseValidity()) 
				SendERROR(NetPodErrorCode.UnspecifiedError);

			// Protection en cas de timeout BDD
			if (m_session.IsProxied)
			{
				if (!Context.Statistics.Ping())
					SendERROR(NetPodErrorCode.StatsDbError);
				if (m_session.QuotaEnabled && !Context.Bank.Ping())
					SendERROR(NetPodErrorCode.PmvDbError);
			}

			// Quota and usage start at -1 and prices at 0. The reply writes QUOTA and PMVUSAGE
			// only for values of 0 or more, so -1 means "not sent".
			double a4bwPrice = 0.0, a4coPrice = 0.0;
			double a3bwPrice = 0.0, a3coPrice = 0.0;
			double quotaRemain = -1.0, quotaUsed = -1.0, margin = 0.0;
			int blockedJobs = 0, blockedPages = 0;
			double blockedCost = PRICE_DISALLOWED;
			double printMargin = 0.0;
			double blockedBreakDownFavorCopyCost = 0.0;

			// On peut déclencher l'envoi d'un new login alors que l'on était loggué avant l'envoi de ce new login
			// On ne sait pas faire plus propre protocolairement parlant
			if (m_session.IsUserConnected)
				m_session.EndCurrentSessionAsync(CancellationToken.None).AwaitCompletion();

			// on autorise plus de 2 paramètres pour ce mode de login
			// le deuxieme parametre est un password qui peut etre vide
			// Exemples: TEST;;
			if (!InternalPerformLogin(param, out var login, out var token))
			{
				// A token with ErrorOccured means the login attempt itself failed (ServerError);
				// any other failure is an unknown card or login.
				if (token != null && token.ErrorOccured)
				{
					SendERROR(NetPodErrorCode.ServerError);
					return;
				}
				SendERROR(NetPodErrorCode.UnknownCardID);
				return;
			}
			var rights = InternalComputeRights(token);
			// The handler session begins before the Access check below; any rejection after this
			// point leaves m_state at Waiting.
			m_session.BeginNewSessionAsync(login, token, rights, null, CancellationToken.None).AwaitCompletion();

			// back to normal
			string displayName = token.FullName;
			// The full name is preferred for display, with the token name as fallback.
			if (string.IsNullOrEmpty(displayName)) displayName = token.Name;
			// Access is required; without it the user is recorded as an authentication issue and
			// denied.
			if (!rights.HasRight(Rights.Access))
			{
				if (Sioux.IsInfo && Server.IsClientDebug) Sioux.Info(m_log + " Rejected user " + token);
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(m_queue, FailureCode.SystemError, FailureType.FreeType, token.Domain + "\\" + token.Name + "@" + m_netPodId, "User '" + token.Account + "' "
					+ "does not have access rights on " + m_queue.Name, token.Account);
				SendERROR(NetPodErrorCode.DeniedUserAccount);
				return;
			}
			bool copyEnabled = rights.HasRight(Rights.Copy);
			bool printEnabled = rights.HasRight(Rights.Print);
			bool colorEnabled = rights.HasRight(Rights.Color);
			// A queue the user cannot see turns off both copy and print, which then leads to the
			// rejection further down.
			if (!m_queue.IsVisible(m_session.UserToken))
			{
				if (Sioux.IsInfo && Server.IsClientDebug) Sioux.Info(m_log + " Queue not visible by user " + m_session.UserToken);
				copyEnabled = printEnabled = false;
			}

			// Pricing and accounts below need a NetPodInstance profile; any other instance type
			// ends the login with ConfigNotSpecified.
			var netPod = m_session.WesInstance as NetPodInstance;
			if (netPod == null)
			{
				if (Sioux.IsError) Sioux.Error("Wrong Wes Type");
				SendERROR(NetPodErrorCode.ConfigNotSpecified);
				return;
			}

			if (copyEnabled)
			{
				// calcule les pricings :
				var schema = m_session.CopyScheme;
				if (schema != null)
				{
					// The price array is read in the order A4 mono, A4 colour, A3 mono, A3 colour,
					// the same order COPY sends them; without a scheme all four stay 0.
					double[] prices = schema.GetCopyPrices();
					a4bwPrice = prices[0];
					a4coPrice = prices[1];
					a3bwPrice = prices[2];
					a3coPrice = prices[3];
					if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(
						"Using pricing '" + schema.Name + "' for " +
						m_session.UserId + " : " +
						"A4BW=" + a4bwPrice + "; " +
						"A4Co=" + a4coPrice + "; " +
						"A3BW=" + a3bwPrice + "; " +
						"A3Co=" + a3coPrice);
				}

				// calcul le compte à utiliser pour la copy
				var account = m_session.CopyAccount;
				// Without a copy account, quotaRemain and quotaUsed stay -1, so neither QUOTA nor
				// PMVUSAGE is sent.
				if (account == null)
				{
					if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " No copy account found " + m_session.UserToken);
				}
				else
				{
					// A locked copy account rejects the whole login with DisabledUserAccount and
					// records an authentication issue.
					if (account.IsLocked)
					{
						if (Sioux.IsInfo && Server.IsClientDebug) Sioux.Info(m_log + " Locked quota account '" + account.Name + "' for " + m_session.UserToken);
						this.Context.Statistics.FailureSafeAddAuthenticationIssue(m_queue, FailureCode.SystemError, FailureType.FreeType, m_session.UserToken.Domain + "\\" + m_session.UserToken.Name + "@" + m_netPodId, "PMV account '" + account.Name + "' is locked!", m_session.UserToken.Account);
						SendERROR(NetPodErrorCode.DisabledUserAccount);
						return;
					}

					quotaRemain = account.Remaining;
					margin = account.Margin;
					// double.MaxValue marks an unlimited account and is replaced by -1, so no
					// QUOTA line is sent for it.
					if (quotaRemain == double.MaxValue)
					{
						quotaRemain = QUOTA_UNLIMITED;
						if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " Found unlimited quota account '" + account.Name + "' #" + account.Id + " for " + m_session.UserToken);
					}
					else
					{
						if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " Found quota account '" + account.Name + "' #" + account.Id + " (" + quotaRemain + "u) for " + m_session.UserToken);
					}

					// Usage is the account value only for accounting accounts; for others it is
					// -1, so PMVUSAGE is left out.
					quotaUsed = account.IsAccounting ? account.Value : QUOTA_UNLIMITED; // valeur de l'autre compte
				}
			}

			if (printEnabled)
			{	// envoyer le nombre de jobs bloqués
				// actuellement, on calcule localement, mais il faudrait avoir une méthode générale retournant le décompte de tous les jobs
				// de tous les utilisateurs éligibles au copy favoring pour ce login. Cela pose pb car il peut y avoir plusieurs comptes,
				// certains non visibles par le user lorsqu'il calcule.
				try
				{
					// Blocked pages are logical pages times copies: jobs of 3 pages × 2 copies and
					// 5 × 1 give 11. Cost is summed only when the instance does not do its own
					// accounting.
					var jobs = m_session.GetUserJobs(m_session.UserToken, m_session.UserRights, false, CancellationToken.None).GetAwaiter().GetResult();
					blockedJobs = jobs.Count;
					blockedPages = jobs.Sum(job => job.LogicalPages * job.Copies);
					blockedBreakDownFavorCopyCost = m_session.WesInstance.WesAccounting ? 0.0 : jobs.Sum(job => job.Cost(m_session.UserToken, m_session.Queue));
				}
				catch (Exception e)
				{
					// A failed job lookup is logged and the login goes on with zero blocked jobs.
					if (e.IsFatalError()) throw;
					Sioux.Warning($"{m_log} GetUserJobs failed for {m_session.UserToken}: [{e.GetType().Name}] {e.Message}");
				}

				if(blockedBreakDownFavorCopyCost > 0.0)
				{
					// Our new contrepartie amount isn't correctly evaluated BUT we are in breakdown case which isn't supported by BreakdownFormatFavorCopy module
					var account = m_session.PrintAccount ?? m_session.CopyAccount;
					if (account == null)
					{
						if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " No print account of code found " + m_session.UserToken);
					}
					else
					{
						if (account.IsLocked)
						{
							if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " Locked print quota account '" + account.Name + "' for " + m_session.UserToken);
						}
						else
						{
							blockedCost = account.Remaining;
							printMargin = account.Margin;
							if (blockedCost == double.MaxValue)
							{
								blockedCost = QUOTA_UNLIMITED;
								if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " Found unlimited print quota account '" + account.Name + "' #" + account.Id + " for " + m_session.UserToken);
							}
							else
							{
								if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " Found print quota account '" + account.Name + "' #" + account.Id + " (" + blockedCost + "u) for " + m_session.UserToken);
							}
						}
					}
				}
			}

			// A user with neither copy nor print right after the checks above is rejected and
			// recorded.
			if (!copyEnabled && !printEnabled)
			{
				if (Sioux.IsInfo && Server.IsClientDebug) Sioux.Info(m_log + " Rejected user " + m_session.UserToken);
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(m_queue, FailureCode.SystemError, FailureType.FreeType, m_session.UserToken.Domain + "\\" + m_session.UserToken.Name + "@" + m_netPodId, "User '" + m_session.UserToken.Account + "' "
					+ "rejected on " + m_queue.Name, m_session.UserToken.Account);
				SendERROR(NetPodErrorCode.DeniedUserAccount);
				return;
			}

			if (Sioux.IsVerbose && Server.IsClientDebug)
				Sioux.Verbose($"{m_log} New Session for {m_session.UserId} ({displayName};copy={copyEnabled};quota={quotaRemain};jobs={blockedJobs}/{blockedPages})");
			// FULLNAME is sanitized because the device shows only the reduced character set
			// produced by Sanitize.
			SendResponse("FULLNAME", Sanitize(displayName));

			// With a positive margin both values are sent: remaining 12.5 with margin 2 gives
			// "QUOTA 12.5;2".
			if (quotaRemain >= 0) // Tokens still the same but have a new meaning, sorry...
			{
				if (margin > 0)
					SendResponse("QUOTA", quotaRemain, margin);
				else
					SendResponse("QUOTA", quotaRemain);
			}
			// PMVUSAGE is sent only when the server enables it and the account reports usage.
			if (Server.IsPmvUsageEnabled && quotaUsed >= 0)
			{
				SendResponse("PMVUSAGE", quotaUsed);
			}

			// COPY yes is followed by the four prices; COPY no carries no prices.
			if (copyEnabled)
				SendResponse("COPY", true, a4bwPrice, a4coPrice, a3bwPrice, a3coPrice);
			else
				SendResponse("COPY", false);
			// BLOCKED is sent only when pages are waiting, and its cost field is added only when
			// the cost is positive.
			if (printEnabled && blockedPages > 0)
			{
				if (blockedBreakDownFavorCopyCost > 0)
					SendResponse("BLOCKED", blockedJobs, blockedPages, blockedBreakDownFavorCopyCost);
				else
					SendResponse("BLOCKED", blockedJobs, blockedPages);
			}
			{ ////////// DSP STATUS
				// The device status is sent as an integer only when the queue is not Ready.
				if(m_queue.Status != HALDeviceStatus.Ready)
					SendResponse("STATUS", (int)m_queue.Status);
			}
			{ ////////// SESSION CONTROLLER STATUS
				// SESSIONSTATE is left out when the controller reports NONE.
				var sessionState = GetControllerSessionState();
				if (sessionState != "NONE")
					SendResponse("SESSIONSTATE", sessionState);
			}

			///////////
			m_state = WesDeviceSessionState.Session;
			// Session is entered just before OK, once every reply line is written; every earlier
			// return left the state at Waiting.
			SendOK();
		}

		/// <summary>Initiate the jobs command</summary>
		private void OnJOBS(string cmd, string param)
		{
			//S: BLOCKED blockedCount blockedPages<enter>
			//S: JOB index jobId logicalPages cost<enter>
			//S: ...
			//S: OK<enter>

			if (m_state != WesDeviceSessionState.Session)
			{
				// The job list is available only during a logged-in session.
				SendERROR(NetPodErrorCode.InvalidState);
				return;
			}
			if (m_session == null) throw new InvalidOperationException("Invalid internal session state");

			// Protection en cas de timeout BDD
			if (m_session.IsProxied)
			{
				if (!Context.Statistics.Ping())
					SendERROR(NetPodErrorCode.StatsDbError);
				if (m_session.QuotaEnabled && !Context.Bank.Ping())
					SendERROR(NetPodErrorCode.PmvDbError);
			}

			var tokens = DecodeStringParams(param);
			// The first argument is an optional '|' separated job id list; a missing argument, an
			// empty one or * selects every job.
			string jobIds = tokens != null && tokens.Length >= 1 ? tokens[0] : null;
			if (!TryDecodeJobList(jobIds, out SortedList<string, string> filterByIds))
			{
				Sioux.Error(m_log + " Invalid JobId syntax for 'UNBLOCK' command!");
				SendERROR(NetPodErrorCode.UnknownJobID);
				return;
			}
			// A null filter keeps every job returned by the handler.
			var jobFilter = ComputeJobFilter(filterByIds);

			var jobs = new List<Job>();
			int jobCount = 0;
			int pageCount = 0;
			double jobTotalCost = 0;
			try
			{
				// The filter also drops deleted jobs, but only when an id list was given.
				jobs = m_session.GetUserJobs(m_session.UserToken, m_session.UserRights, false, CancellationToken.None).GetAwaiter().GetResult();// En-tête
				if (jobFilter != null && jobs.Count > 0)
				{
					jobs = jobs
						.Where(job => !job.IsDeleted && jobFilter(job))
						.ToList();
				}

				jobCount = jobs.Count;
				pageCount = jobs.Sum(job => job.LogicalPages * job.Copies);
				// Pages are logical pages times copies, and cost is 0 when the instance does its
				// own accounting.
				jobTotalCost = m_session.WesInstance.WesAccounting ? 0.0 : jobs.Sum(job => job.Cost(m_session.UserToken, m_session.Queue));
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				Sioux.Warning($"{m_log} GetUserJobs failed for {m_session.UserToken}: [{e.GetType().Name}] {e.Message}");
			}
			// Unlike ACCOUNT, this always sends BLOCKED with three values, zeros included, before
			// any JOB line.
			SendResponse("BLOCKED", jobCount, pageCount, jobTotalCost);

			if (jobs != null)
			{
				foreach (var job in jobs)
				{
					if (job != null)
					{
						try
						{
							// One JOB line per job: id, logical pages, cost, station and sanitized
							// title. A job that fails here is logged and left out, and the others
							// are still sent.
							SendResponse("JOB", job.JobId, job.LogicalPages, job.Cost(m_session.UserToken, m_queue), job.StationName, Sanitize(job.Title));
						}
						catch (Exception e)
						{
							Sioux.Warning("onJOBS error on Job[" + job.JobId + "] : " + e.Message);
						}
					}
				}
			}
			{ ////////// DSP STATUS
				if(m_queue.Status != HALDeviceStatus.Ready)
					SendResponse("STATUS", (int)m_queue.Status);
			}
			SendOK();
		}

		/// <summary>
		/// Splits a '|' separated list into a sorted set used as a filter. Empty, whitespace or *
		/// gives null, meaning no filter, and every case shown returns true. A repeated id makes
		/// SortedList.Add throw ArgumentException, which reaches Run's handler.
		/// </summary>
		private bool TryDecodeJobList(string jobIdList, out SortedList<string, string> filterByIds)
		{
			filterByIds = null;
			if (string.IsNullOrWhiteSpace(jobIdList) || jobIdList == "*") return true;

			var ids = jobIdList.Split('|');
			foreach (var id in ids)
			{
				filterByIds = filterByIds ?? new SortedList<string, string>();
				filterByIds.Add(id, id);
			}
			return true;
		}

		/// <summary>
		/// Returns null for no filter. A single id is compared directly; several ids use IndexOfKey
		/// on the sorted list to test membership.
		/// </summary>
		private Func<Job, bool> ComputeJobFilter(SortedList<string, string> filterByIds)
		{
			if (filterByIds == null || filterByIds.Count == 0) return null;

			if (filterByIds.Count == 1)
			{
				string id = filterByIds.Keys[0];
				return (job) => job.JobId == id;
			}

			return (job) => filterByIds.IndexOfKey(job.JobId) >= 0;
		}

		private void OnUNBLOCK(string cmd, string param)
		{
			// Unblocking needs a logged-in session.
			if (m_state != WesDeviceSessionState.Session)
			{
				SendERROR(NetPodErrorCode.InvalidState);
				return;
			}
			if (m_session == null) throw new InvalidOperationException("Invalid internal session state");

			// Protection en cas de timeout BDD
			if (m_session.IsProxied)
			{
				if (!Context.Statistics.Ping())
					SendERROR(NetPodErrorCode.StatsDbError);
				if (m_session.QuotaEnabled && !Context.Bank.Ping())
					SendERROR(NetPodErrorCode.PmvDbError);
			}

			// Per-job payment with breakdown is used only for a Favor6 instance with the format
			// breakdown table enabled; otherwise one debit covers every selected job.
			bool doBreakdownFormat = m_session.Type == InstanceType.Favor6 && Context.Quotas.UseFormatBreakdownTable;

			//S: [BLOCKED blockedCount blockedPages]<enter>
			//S: UNBLOCKED unblockedCount unblockedPages<enter>
			//S: ...
			//S: OK<enter>
			//S: ERROR errorCode [reason]<enter>

			if (m_queue == null)
			{
				SendERROR(NetPodErrorCode.QueueError);
				return;
			}

			var tokens = DecodeStringParams(param);
			string jobIds = tokens != null && tokens.Length >= 1 ? tokens[0] : null;
			// The second argument holds payment keys the device has already debited, for instance
			// at a card reader.
			string paymentKeys = tokens != null && tokens.Length >= 2 ? tokens[1] : null;

			if (!TryDecodeJobList(jobIds, out SortedList<string, string> filterByIds))
			{
				Sioux.Error(m_log + " Invalid JobId syntax for 'UNBLOCK' command!");
				SendERROR(NetPodErrorCode.UnknownJobID);
				return;
			}
			var jobFilter = ComputeJobFilter(filterByIds);

			var jobs = new List<Job>();
			int jobCount = 0;
			int pageCount = 0;
			double jobTotalCost = 0;
			try
			{
				jobs = m_session.GetUserJobs(m_session.UserToken, m_session.UserRights, false, CancellationToken.None).GetAwaiter().GetResult();// En-tête
				if (jobFilter != null && jobs.Count > 0)
				{
					jobs = jobs
						.Where(job => !job.IsDeleted && jobFilter(job))
						.ToList();
				}

				jobCount = jobs.Count;
				pageCount = jobs.Sum(job => job.LogicalPages * job.Copies);
				jobTotalCost = m_session.WesInstance.WesAccounting ? 0.0 : jobs.Sum(job => job.Cost(m_session.UserToken, m_session.Queue));
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				Sioux.Warning($"{m_log} GetUserJobs failed for {m_session.UserToken}: [{e.GetType().Name}] {e.Message}");
			}
			// With an id list and no match the reply is UnknownJobID; without a list, having no
			// blocked job is answered with a plain OK.
			if (jobCount <= 0)
			{
				// Les jobs peuvent avoir été supprimés depuis le lastCopy command, donc pas normal de lever une erreur ici
				// Donc pas de warning ni de raise error mais juste comportement normal
				if (filterByIds != null && filterByIds.Count > 0)
				{
					Sioux.Warning(m_log + " At least one job specified in the list was not found: " + jobIds);
					SendERROR(NetPodErrorCode.UnknownJobID);
					return;
				}

				SendOK();
				return;
			}

			double alreadyPaid = 0.0;
			var transactions = new List<IPaymentTransaction>();
			// Payment keys are summed into alreadyPaid. Statistics transactions are written for
			// them only on the single-debit path, and the first transaction recorded becomes the
			// parent of later ones.
			if (!GetAlreadyPaidAmountFromPaymentKey(paymentKeys, transactions, !doBreakdownFormat, out alreadyPaid))
			{
				SendERROR(NetPodErrorCode.PaymentError);
				return;
			}
			var transaction = transactions.Count > 0 ? transactions[0] : null;
			if (doBreakdownFormat)
			{
				// Both payment helpers send their own ERROR before returning false, so OnUNBLOCK
				// only returns.
				if (!PayAndUnblockOneByOne(jobs, alreadyPaid)) return;
			}
			else
			{
				if (!PayAndUnblockAll(jobs, transaction, alreadyPaid)) return;
			}

			// Refresh
			try
			{
				// Reloads the user's remaining blocked jobs, without the id filter, to report what
				// is still waiting.
				jobs = m_session.GetUserJobs(m_session.UserToken, m_session.UserRights, false, CancellationToken.None).GetAwaiter().GetResult();// En-tête
				jobCount = jobs.Count;
				pageCount = jobs.Sum(job => job.LogicalPages * job.Copies);
				jobTotalCost = m_session.WesInstance.WesAccounting ? 0.0 : jobs.Sum(job => job.Cost(m_session.UserToken, m_session.Queue));
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				Sioux.Warning($"{m_log} GetUserJobs failed for {m_session.UserToken}: [{e.GetType().Name}] {e.Message}");
			}
			// After unblocking, BLOCKED is sent only if pages remain, with the cost field only
			// when it is positive.
			if (pageCount > 0)
			{	// mieux arrondir à défaut de pouvoir dire precisement combien il reste
				// toutes les autres requetes doivent etre arrondies dans le même style
				// ici, on suppose que les jobs bloqués sont toujours en bd n&b (comme le code natif)
				if (jobTotalCost > 0)
					SendResponse("BLOCKED", jobCount, pageCount, jobTotalCost);
				else
					SendResponse("BLOCKED", jobCount, pageCount);
			}
			{ ////////// DSP STATUS
				if(m_queue.Status != HALDeviceStatus.Ready)
					SendResponse("STATUS", (int)m_queue.Status);
			}
			SendOK();
		}

		/// <summary>
		/// Debits the whole selection at once, less the amount the payment keys already covered,
		/// then unblocks the jobs one by one. It returns false after sending ERROR when the debit
		/// fails or when no job could be unblocked.
		/// </summary>
		private bool PayAndUnblockAll(IList<Job> jobs, IPaymentTransaction tid, double alreadyPaid)
		{
			// Calcule howMuch à debiter
			var costs = new double[jobs.Count];
			// Null jobs and negative costs count as 0: costs 1.2, -0.5 and 0.8 give totalCost 2.0.
			double totalCost = 0;
			for (int i = 0; i < costs.Length; i++)
			{
				double cost = 0;
				var job = jobs[i];
				if (job != null)
				{
					cost = job.Cost(m_session.UserToken, m_queue);
					if (cost < 0) cost = 0;
				}
				costs[i] = cost;
				totalCost += cost;
			}

			// MàJ score Copy
			double copyValue = -1.0, copyMargin = 0.0;
			// With totalCost 2.0 and 0.5 already paid, 1.5 is debited; if the keys paid 3.0, the
			// -1.0 below credits 1.0 back to the account.
			double needToBePaid = totalCost - alreadyPaid;
			if (needToBePaid < 0)
			{
				Sioux.Warning(m_log + " Amount remaning (" + needToBePaid + ") is negative ??? NeedsToBePaid=" + needToBePaid + "; TotalCost=" + totalCost + ", AlreadyPaid=" + alreadyPaid);
			}
			bool paymentTransactionRequired = false;
			IPmvAccount account = null;
			bool accountWasCriticalBeforeDebit = false;
			// With nothing to pay or no print account there is no debit and no transaction, and
			// the jobs are still unblocked.
			if (needToBePaid != 0 && m_session.PrintAccount != null)
			{
				account = m_session.PrintAccount;

				// Vide la preautorisation
				if (Context.Bank.IsReady && Context.Bank.Manager.IsReady && !Context.Bank.Manager.IsReadOnly)
				{
					// Each job's pre-authorization on the account is dropped before the real
					// debit, but only when the bank and its manager are ready and writable.
					foreach (Job job in jobs)
					{
						try
						{
							account.AbortPreAuthorization(job.PreAuthorizationKey);
						}
						catch (Exception e)
						{
							// Ne fait pas planter
							// Une préauthorisation sera en timeout dans 3h de toute facon
							Sioux.Error($"{m_log} Failed to delete the pre-authorization {job.PreAuthorizationKey} while unblock jobs for {m_session?.UserToken}", e);
						}
					}
				}

				// The value before the debit and the critical flag are kept for the transaction
				// record and for the low-balance warning.
				double AccountValue = account.Value;
				accountWasCriticalBeforeDebit = account.IsCritical;
				// A positive amount is debited and a negative one is credited back by its absolute
				// value.
				TransactionErrorCode result = needToBePaid > 0 ? account.Debit(needToBePaid, null, null, null) : account.Credit(-needToBePaid);
				if (result != TransactionErrorCode.Success)
				{
					// On failure the first job carries the payment error, and no job is unblocked.
					if (Sioux.IsAudit) Sioux.Audit($"Debit of {needToBePaid}u failed for {m_session.UserToken} : {result}", true);
					Job j = jobs[0];
					if (j != null)
					{
						m_queue.OnPaymentError(j, m_session.UserToken, account, TransactionErrorCode.OperationAborted, null);
					}
					SendERROR(NetPodErrorCode.PaymentError);
					return false;
				}
				else
				{
					paymentTransactionRequired = true;
					if (Context.Statistics.IsReady && !Context.Statistics.IsReadOnly)
					{
						try
						{
							// The new transaction replaces tid, chained to the payment-key
							// transaction passed in, and every unblocked job is linked to it
							// below.
							tid = Context.Statistics.TransactionPerform(m_session.UserToken, "PMV" + account.Code, m_session.UserToken.Domain + "\\" + m_session.UserToken.Name, needToBePaid, AccountValue, account.Value, "PRINTING", TransactionOperationCode.Payment, m_session.UserToken.IP, m_userAgent, tid);
						}
						catch (Exception e)
						{
							if (e.IsFatalError()) throw;
							Sioux.Error(m_log + " Failed to register the payment transaction while unblock jobs for " + m_session.UserToken, e);
						}
					}
					// When the copy account is the print account, the new balance is sent back as
					// QUOTA so the device display stays current.
					if (m_session.CopyAccount != null && m_session.CopyAccount.Id == m_session.PrintAccount.Id)
					{
						copyValue = account.Remaining;
						copyMargin = account.Margin;
						if (copyValue == double.MaxValue)
						{
							copyValue = QUOTA_UNLIMITED;
						}
					}
				}
			}

			// débloque les tâches
			int unblockCount = 0;
			long unblockPages = 0;
			int errCount = 0;
			var unblockedJob = new List<Job>(jobs.Count);
			// Every non-null job gets its cost, transaction and billing code, and its JOB line is
			// sent before the unblock attempt. A failing job is counted in errCount and the loop
			// goes on.
			for (int i = 0; i < jobs.Count; i++)
			{
				Job print = jobs[i];

				if (print != null)
				{
					try
					{
						double cost = costs[i];
						// PmvTransaction
						if (cost > 0) print.UnblockCost = cost;
						if (tid != null) print.SetPaymentTransaction(tid);
						if (!string.IsNullOrEmpty(m_session.UserToken.Code) && string.IsNullOrEmpty(print.Code)) print.Code = m_session.UserToken.Code;

						// Envoi les informations sur le job
						SendResponse("JOB", print.JobId, print.LogicalPages, cost, print.StationName, Sanitize(print.Title));

						// When a spool editor exists, the job's finishing ticket is merged with
						// the queue's finishing capabilities, and the transformations done are
						// copied onto the job.
						if (Context.SpoolEditor != null)
						{
							(JobFinishingOptions adaptedFinishingOptions, TransformationsPerformed transformation) =
									print.SpoolTransformationTicket.MergeWesTicketResult(null, false, m_queue?.FinishingEditor.Capabilities,
									print.Document, print.SpoolFormat);

							print.SpoolTransformationTicket = adaptedFinishingOptions;
							print.ColorTransformation = transformation.ColorTransformation;
							print.DuplexTransformation = transformation.DuplexTransformation;
							print.CopiesTransformation = transformation.CopiesTransformation;
							print.CutPagesMonoCount = transformation.MonoPagesDeleted;
							print.CutPagesColorCount = transformation.ColorPagesDeleted;
						}

						// Debloque le document
						int jobUnblockPages = print.LogicalPages;
						UnblockingResult unblockingResult = print.Unblock(true, true, m_queue as PhysicalQueue, CancellationToken.None).AwaitResult();
						unblockedJob.Add(unblockingResult.ResultJob);
						// UNBLOCKED counts logical pages without copies, unlike the BLOCKED
						// figures, which multiply by copies.
						unblockPages += jobUnblockPages;

						unblockCount++;
					}
					catch (Exception e)
					{
						// On ne fait pas d'indisponiblité requete car au moins un job on pu etre débloqué
						Sioux.Warning("Failed to unblock job " + print + " : " + e.Message);
						errCount++;
					}
				}
			}
			if (Sioux.IsVerbose && Server.IsClientDebug)
			{
				Sioux.Verbose(m_log + " Unblocked " + unblockCount + " docs (" + unblockPages + " pages) for " + m_session.UserId + " (err=" + errCount + ")");
			}

			// Only a total failure is reported as an error; a partial success still answers
			// UNBLOCKED and OK.
			if (errCount > 0 && unblockCount == 0)
			{
				this.Context.Statistics.FailureSafeAddPrinter(m_queue, FailureCode.SystemError, FailureType.FreeType, m_session.UserToken.Domain + "\\" + m_session.UserToken.Name + "@" + m_netPodId, "Print jobs unblocking failed!");
				SendERROR(NetPodErrorCode.ServerError);
				return false;
			}

			SendResponse("UNBLOCKED", unblockCount, unblockPages);
			if (copyValue >= 0)
			{
				if (copyMargin > 0)
					SendResponse("QUOTA", copyValue, copyMargin);
				else
					SendResponse("QUOTA", copyValue);
			}

			if (paymentTransactionRequired)
			{
				if (account != null)
				{
					// The payment warning fires when the account is empty or became critical
					// through this debit, and it uses the first unblocked job.
					if (account.IsEmpty || (!accountWasCriticalBeforeDebit && account.IsCritical))
					{
						try
						{
							Job j = unblockedJob[0];
							if (j != null)
							{
								m_queue.OnPaymentWarning(j, m_session.UserToken, account);
							}
						}
						catch { } // pas important...
					}
				}
			}
			return true;
		}

		/// <summary>
		/// For each job, pays what the payment keys leave from the print account, unblocks it, and
		/// applies the format breakdown. It stops with an ERROR on the first failed debit, unblock
		/// or breakdown; jobs already handled stay paid and unblocked.
		/// </summary>
		private bool PayAndUnblockOneByOne(IList<Job> jobs, double alreadyPaid)
		{
			int unblockCount = 0;
			long unblockPages = 0;
			IPmvAccount paymentAccount = m_session.PrintAccount;
			// The critical flag is captured once before any debit, so the warning below fires only
			// when this whole run made the account critical.
			bool paymentAccountWasCriticalBeforeDebit = paymentAccount?.IsCritical ?? false;
			foreach (Job job in jobs)
			{
				// Let's pay
				TransactionResult transactionResult = null;
				double cost = job.Cost(m_session.UserToken, m_queue);
				// Jobs with zero cost, or with no print account, are unblocked without any
				// payment.
				if (paymentAccount != null && cost > 0)
				{
					job.UnblockCost = cost;
					double AccountValue = paymentAccount.Value;
					// the payment keys pay the jobs in turn, the account pays what they leave of each
					double paidByCard = Math.Min(alreadyPaid, cost);
					alreadyPaid -= paidByCard;
					if (paidByCard >= cost)
					{
						// A job paid entirely by the keys gets a synthetic successful result
						// carrying one CARD amount.
						transactionResult = new TransactionResult() { ErrorCode = TransactionErrorCode.Success };
						transactionResult.PmvAmountList.Add(new Tuple<string, double>("CARD", cost));
					}
					else
					{
						// This debit is not forced, so an account without funds fails it and ends
						// the run here.
						transactionResult = paymentAccount.DebitWithResult(cost - paidByCard, doItAnyway: false);
						if (transactionResult.ErrorCode != TransactionErrorCode.Success)
						{
							if (Sioux.IsAudit) Sioux.Audit($"Debit of {cost - paidByCard}u failed for {m_session.UserToken} : {transactionResult.ErrorCode}", true);
							m_queue.OnPaymentError(job, m_session.UserToken, paymentAccount, TransactionErrorCode.OperationAborted, null);
							SendERROR(NetPodErrorCode.PaymentError);
							return false;
						}
						if (paidByCard > 0) transactionResult.PmvAmountList.Add(new Tuple<string, double>("CARD", paidByCard));
					}

					if (Context.Statistics.IsReady && !Context.Statistics.IsReadOnly)
					{
						try
						{
							// The card part is recorded first, and the account part is chained to
							// it as the parent; the last transaction is linked to the job.
							IPaymentTransaction tid = paidByCard > 0 ? Context.Statistics.TransactionPerform(m_session.UserToken, "CARD", m_session.UserToken.Domain + "\\" + m_session.UserToken.Name, paidByCard, 0, 0, "PRINTING", TransactionOperationCode.Payment, m_session.UserToken.IP, m_userAgent, null) : null;
							if (paidByCard < cost) tid = Context.Statistics.TransactionPerform(m_session.UserToken, "PMV" + paymentAccount.Code, m_session.UserToken.Domain + "\\" + m_session.UserToken.Name, cost - paidByCard, AccountValue, paymentAccount.Value, "PRINTING", TransactionOperationCode.Payment, m_session.UserToken.IP, m_userAgent, tid);
							job.SetPaymentTransaction(tid);
						}
						catch (Exception e)
						{
							if (e.IsFatalError()) throw;
							Sioux.Error(m_log + " Failed to register the payment transaction while unblock Job[" + job.JobId + "] for " + m_session.UserToken, e);
							// A failure to record the transaction does not undo the payment; it is
							// logged and recorded as a document failure.
							Context.Statistics.FailureAddDocument(job, FailureCode.SystemError, FailureType.PaymentProblem, "Failed to add payment transactions", "Payment information will not be available in database.");
						}
					}
				}

				Job unblockJob = null;
				try
				{
					if (!string.IsNullOrEmpty(m_session.UserToken.Code) && string.IsNullOrEmpty(job.Code)) job.Code = m_session.UserToken.Code;
					// Envoi les informations sur le job
					SendResponse("JOB", job.JobId, job.LogicalPages, cost, job.StationName, Sanitize(job.Title));

					if (Context.SpoolEditor != null)
					{
						(JobFinishingOptions adaptedFinishingOptions, TransformationsPerformed transformation) =
								job.SpoolTransformationTicket.MergeWesTicketResult(null, false, m_queue?.FinishingEditor.Capabilities,
								job.Document, job.SpoolFormat);

						job.SpoolTransformationTicket = adaptedFinishingOptions;
						job.ColorTransformation = transformation.ColorTransformation;
						job.DuplexTransformation = transformation.DuplexTransformation;
						job.CopiesTransformation = transformation.CopiesTransformation;
						job.CutPagesMonoCount = transformation.MonoPagesDeleted;
						job.CutPagesColorCount = transformation.ColorPagesDeleted;
					}

					// Debloque le document
					UnblockingResult unblockingResult = job.Unblock(true, true, m_queue as PhysicalQueue, CancellationToken.None).AwaitResult();
					unblockJob = unblockingResult.ResultJob;
					unblockPages += job.LogicalPages;
					unblockCount++;
				}
				catch (Exception e)
				{
					// Payment has already happened for this job, so its failure to unblock is
					// reported as a printer failure and ends the run.
					Sioux.Warning("Failed to unblock job " + job + " : " + e.Message);
					// Cas très dramatique paiemet OK mais debloquage KO
					this.Context.Statistics.FailureSafeAddPrinter(m_queue, FailureCode.SystemError, FailureType.FreeType, m_session.UserToken.Domain + "\\" + m_session.UserToken.Name + "@" + m_netPodId, "Print jobs unblocking failed!");
					SendERROR(NetPodErrorCode.ServerError);
					return false;
				}

				if (transactionResult != null)
				{
					try
					{
						// Result set
						// PmvTransaction
						if (Context.Quotas.UseFormatBreakdownTable)
						{
							// The breakdown uses the transaction result, with its CARD and account
							// parts, and the job returned by the unblock.
							if (Sioux.IsProfile)
								Sioux.Profile("Will perform FormatBreakdownTable for user: '" + m_session.UserToken.FullName + "[" + m_session.UserToken.Account + "]' for job: '" + job.FullName + "[" + job.JobId + "]");
							// Note: On passe true mais il n'est pas utilisé
							DoublePmv.DoBreakdown(transactionResult, unblockJob, m_session.UserToken, this.m_queue, true);
						}
					}
					catch (Exception e)
					{
						if (Sioux.IsError) Sioux.Error("Error while doing breakdown: " + e.Message);
						SendERROR(NetPodErrorCode.ServerError);
						return false;
					}
				}
			}
			SendResponse("UNBLOCKED", unblockCount, unblockPages);
			if (Sioux.IsVerbose && Server.IsClientDebug)
			{
				Sioux.Verbose($"{m_log} Unblocked {unblockCount} docs ({unblockPages} pages) for {m_session.UserId}");
			}

			// The copy quota is echoed only when the copy account is the print account; an
			// unlimited account (MaxValue) becomes -1 and is not sent.
			if (paymentAccount != null && m_session.CopyAccount != null && m_session.CopyAccount.Id == m_session.PrintAccount.Id)
			{
				double copyValue = paymentAccount.Remaining;
				double copyMargin = paymentAccount.Margin;
				if (copyValue == double.MaxValue)
				{
					copyValue = QUOTA_UNLIMITED;
				}
				if (copyValue >= 0)
				{
					if (copyMargin > 0)
						SendResponse("QUOTA", copyValue, copyMargin);
					else
						SendResponse("QUOTA", copyValue);
				}
			}

			if (paymentAccount != null)
			{
				// The warning uses the first job of the list, after all jobs are paid.
				if (paymentAccount.IsEmpty || (!paymentAccountWasCriticalBeforeDebit && paymentAccount.IsCritical))
				{
					try
					{
						Job j = jobs[0];
						if (j != null)
						{
							m_queue.OnPaymentWarning(j, m_session.UserToken, paymentAccount);
						}
					}
					catch { } // pas important...
				}
			}

			return true;
		}

		private void OnPAYMENT(string cmd, string param)
		{
			//* Payer des copies directement dans le pod

			// F: payment pgNumber pgAmount [pgA4Mono pgA4Color [pgA3Mono pgA3Color]] [jobId [paymentKeys]]<enter>
			// S: QUOTA unitsRemaining<enter>

			if (m_state != WesDeviceSessionState.Session)
			{
				// Copy payment needs a logged-in session and a parameter string.
				SendERROR(NetPodErrorCode.InvalidState);
				return;
			}
			if (string.IsNullOrEmpty(param))
			{
				SendERROR(NetPodErrorCode.InvalidSyntax);
				return;
			}
			if (m_session == null) throw new InvalidOperationException("Invalid internal session state");

			// The same Favor6-plus-breakdown-table test as in OnUNBLOCK picks per-format payment.
			bool doBreakdownFormat = m_session.Type == InstanceType.Favor6 && Context.Quotas.UseFormatBreakdownTable;

			string jobId = null, paymentKeys = null;
			// Fields are split on ';' with no quote stripping, so they are bare values.
			// "10;2.5;6;2;1;1;*;KEYS" means 10 pages, 2.5 units, A4 6 mono and 2 colour, A3 1 mono
			// and 1 colour, a generated job id, and payment keys.
			string[] tok = param.Split(';');
			double alreadyPaid = 0.0;
			var transactions = new List<IPaymentTransaction>();
			// Missing or unparsable counts become -1, which the syntax check below rejects.
			int pagesCount = tok.Length != 0 ? Renvolia.Serialization.StringConverters.ToInt32(tok[0], -1) : -1;
			double totalAmount = tok.Length > 1 ? Renvolia.Serialization.StringConverters.ToDouble(tok[1], -1.0) : -1.0;
			// sans détail, toutes les pages sont comptées comme des pages A4 N&B
			int monoPagesCount = pagesCount;
			int colorPagesCount = 0, a3MonoPagesCount = 0, a3ColorPagesCount = 0;
			if (tok.Length >= 4)
			{
				monoPagesCount = Renvolia.Serialization.StringConverters.ToInt32(tok[2], -1);
				colorPagesCount = Renvolia.Serialization.StringConverters.ToInt32(tok[3], -1);
			}
			if (tok.Length >= 6)
			{
				a3MonoPagesCount = Renvolia.Serialization.StringConverters.ToInt32(tok[4], -1);
				a3ColorPagesCount = Renvolia.Serialization.StringConverters.ToInt32(tok[5], -1);
			}
			if (tok.Length >= 7 && tok[6] != "*")
			{
				jobId = tok[6];
			}
			if (string.IsNullOrEmpty(jobId))
			{
				// Without a job id, a counter shared by all clients is incremented atomically to
				// supply one.
				jobId = Interlocked.Increment(ref s_jobIdCounter).ToString();
			}
			if (tok.Length >= 8)
			{
				// paymentKeys : liste des clés de paiement déjà débitées (par exemple via le login Card+PUK)
				paymentKeys = tok[7];
				if (string.IsNullOrEmpty(paymentKeys)) paymentKeys = null;
				// Keys that cannot be decoded end the command with PaymentError before any debit.
				if (!GetAlreadyPaidAmountFromPaymentKey(paymentKeys, transactions, !doBreakdownFormat, out alreadyPaid))
				{
					SendERROR(NetPodErrorCode.PaymentError);
					return;
				}
			}
			int totalPages = monoPagesCount + colorPagesCount;
			int totalPages3 = a3MonoPagesCount + a3ColorPagesCount;
			bool totalPagesAreColor = (colorPagesCount + a3ColorPagesCount > 0);
			// A -1 in any counter or in the amount means a missing or invalid field.
			if (pagesCount == -1 || totalAmount == -1 || monoPagesCount == -1 || colorPagesCount == -1 || a3MonoPagesCount == -1 || a3ColorPagesCount == -1 || string.IsNullOrEmpty(jobId))
			{
				SendERROR(NetPodErrorCode.InvalidSyntax);
				return;
			}
			// The total must equal the sum of the four format counters: 10 against 6+2+1+1 passes,
			// while 10 against 6+2 is rejected and logged as a printer failure.
			if (pagesCount != (monoPagesCount + colorPagesCount + a3MonoPagesCount + a3ColorPagesCount))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Inconsistent pages counters from {m_netPodId} ({m_ipAddress}) : {pagesCount} != {monoPagesCount}+{colorPagesCount}+{a3MonoPagesCount}+{a3ColorPagesCount}");
				this.Context.Statistics.FailureSafeAddPrinter(m_queue, FailureCode.SystemError, FailureType.FreeType, m_session.UserToken.Domain + "\\" + m_session.UserToken.Name + "@" + m_netPodId, "Invalid copy request received!");
				SendERROR(NetPodErrorCode.InvalidSyntax);
				return;
			}

			// paiement en une seule transaction (paiement par le prix moyen)
			if (Sioux.IsInfo && Server.IsClientDebug) Sioux.Info(m_log + " Copy payment of " + pagesCount + " pages (" + totalAmount + " units)");

			// The breakdown path writes its own QUOTA and OK, so this handler stops here.
			if (doBreakdownFormat)
			{
				SedecoPayment(monoPagesCount, colorPagesCount, a3MonoPagesCount, a3ColorPagesCount, alreadyPaid);
				return;
			}

			// Debit and register the payment.
			double copyValue = -1.0, copyMargin = 0.0;
			double pmvUsage = -1.0;
			IPaymentTransaction tid = transactions.Count > 0 ? transactions[0] : null;
			bool debited = false;
			bool lowBalance = false;
			bool quotaFull = false;
			TransactionErrorCode debitError = TransactionErrorCode.Success;
			// The account pays what the keys did not: 2.5 units with 1.0 already paid debits 1.5.
			double a4cost = totalAmount - alreadyPaid;

			var paymentAccount = m_session.CopyAccount;

			if (a4cost > 0)
			{
				if (paymentAccount != null)
				{
					// Debit the account
					double AccountValue = paymentAccount.Value;
					bool AccountWasCriticalBeforeDebit = paymentAccount.IsCritical;
					// The debit is forced, so the balance may go past its limit; IsExceeded then
					// marks quotaFull and the forced debit is audited.
					var result = paymentAccount.Debit(a4cost, doItAnyway: true);
					if (result != TransactionErrorCode.Success)
					{
						if (Sioux.IsAudit) Sioux.Audit(m_log + " Debit of " + a4cost + "u failed for " + m_session.UserToken.Account + " : " + result, true);
						debitError = result;
					}
					else
					{
						debited = true;
						// The statistics transaction is recorded only after a successful debit,
						// chained to the first payment-key transaction when one exists.
						tid = Context.Statistics.TransactionPerform(m_session.UserToken, "PMV" + paymentAccount.Code, m_session.UserToken.Domain + "\\" + m_session.UserToken.Name, a4cost, AccountValue, paymentAccount.Value, "PRINTING", TransactionOperationCode.Payment, m_session.UserToken.IP, m_userAgent, tid);
						if (tid != null) transactions.Add(tid);
						copyValue = paymentAccount.Remaining;
						copyMargin = paymentAccount.Margin;
						if (paymentAccount.IsExceeded)
						{
							quotaFull = true;
							if (Sioux.IsAudit) Sioux.Audit(m_log + " Debit of " + a4cost.ToString(CultureInfo.InvariantCulture) + "u was forced for " + m_session.UserToken.Account + " : now at " + paymentAccount.Value.ToString(CultureInfo.InvariantCulture) + "u", true);
						}
						else if (!AccountWasCriticalBeforeDebit && paymentAccount.IsCritical)
						{
							lowBalance = true;
							if (Sioux.IsAudit) Sioux.Audit(m_log + " Debit of " + a4cost.ToString(CultureInfo.InvariantCulture) + "u reached critical level for " + m_session.UserToken.Account + " : now at " + paymentAccount.Value.ToString(CultureInfo.InvariantCulture) + "u", false);
						}
						// Usage is reported only for accounting accounts; others get -1 and no
						// PMVUSAGE line.
						pmvUsage = paymentAccount.IsAccounting ? paymentAccount.Value : QUOTA_UNLIMITED;
					}
				}
				else
				{
					// With no copy account the copy is free of debit, and -1 keeps QUOTA from
					// being sent.
					copyValue = QUOTA_UNLIMITED;
				}
			}
			else if (paymentAccount != null)
			{ // Send remaining
				// With nothing left to pay, the current balance is still echoed.
				copyValue = paymentAccount.Remaining;
			}
			HALLogEntry logEntry = null;
			// A copy of at least one page is logged as an external, already paid and completed
			// job, built from the session token.
			if (pagesCount > 0)
			{
				logEntry = new HALLogEntry();
				// Header
				logEntry.SpoolFormat = "DSP/NETPOD";
				logEntry.Queue = m_queue.Id;
				logEntry.QueueGroup = m_queue.GroupId;
				logEntry.Printer = m_session.UserToken.DNS;
				logEntry.JobId = jobId;
				logEntry.Type = "copy";
				logEntry.Code = m_session.UserToken.Code;
				logEntry.Domain = m_session.UserToken.Domain;
				logEntry.User = m_session.UserToken.Name;
				logEntry.FullName = m_session.UserToken.FullName;
				logEntry.LoginTrusted = true;
				logEntry.Title = null;
				logEntry.StationIP = m_session.UserToken.IP;
				logEntry.Station = m_session.UserToken.DNS;
				logEntry.Date = m_session.UserToken.Issued;
				logEntry.DateUnblocked = m_session.UserToken.Issued;
				logEntry.Operation = DateTime.Now;
				logEntry.Status = DocumentStatusCode.Unblocked;
				logEntry.IsPrinted = true;
				logEntry.IsCompleted = true;
				logEntry.Cost = totalAmount;
				logEntry.AlreadyPaid = true;
				if (tid != null && !tid.IsEmpty)
				{
					logEntry.TransactionId = tid.Id;
				}

				// With both formats the entry is written twice: first as A4 carrying the full
				// cost, then reused as A3 with zero cost and a derived job id, so the cost is
				// counted only once.
				if (totalPages > 0 && totalPages3 > 0)
				{
					logEntry.Pages = totalPages;
					logEntry.LogicalPages = totalPages;
					logEntry.Media = "A4";
					logEntry.IsColor = (colorPagesCount > 0); // On passe en couleur le job si au moins une page est en couleur
					logEntry.ColorPages = colorPagesCount;
					m_queue.AddExternalLog(logEntry, m_session.UserToken);

					logEntry.Cost = 0.0;
					logEntry.Title = null;
					logEntry.Key = null;
					logEntry.JobId += (1 << 16);
					logEntry.Surface = 0;
					logEntry.Pages = totalPages3;
					logEntry.LogicalPages = totalPages3;
					logEntry.Media = "A3";
					logEntry.IsColor = (a3ColorPagesCount > 0);
					logEntry.ColorPages = a3ColorPagesCount;
					m_queue.AddExternalLog(logEntry, m_session.UserToken);
				}
				else if (totalPages3 > 0)
				{
					logEntry.Pages = pagesCount;
					logEntry.LogicalPages = pagesCount;
					logEntry.IsColor = totalPagesAreColor;
					logEntry.ColorPages = a3ColorPagesCount;
					logEntry.Media = "A3";
					m_queue.AddExternalLog(logEntry, m_session.UserToken);
				}
				else
				{
					logEntry.Pages = pagesCount;
					logEntry.LogicalPages = pagesCount;
					logEntry.IsColor = totalPagesAreColor;
					logEntry.ColorPages = colorPagesCount;
					logEntry.Media = "A4";
					m_queue.AddExternalLog(logEntry, m_session.UserToken);
				}
			}

			// On par du principe Copy==Credit=="Favor Value"
			if (debitError != TransactionErrorCode.Success)
			{
				// The copy has already been logged above; the payment error event gets an external
				// job built from that log entry, and any failure of the event is ignored.
				try
				{
					m_queue.OnPaymentError(new ExternalJob(m_queue, logEntry, m_session.UserToken), m_session.UserToken, paymentAccount, debitError);
				}
				catch { } // pas important...

				SendERROR(NetPodErrorCode.PaymentError);
				return;
			}
			else if (debited)
			{
				// After a debit, a warning event fires when the account is empty, was forced past
				// its limit, or has just become critical.
				if (paymentAccount != null && logEntry != null && (paymentAccount.IsEmpty || quotaFull || lowBalance))
				{
					try
					{
						// Peut etre utilisé pour envoyer BusinessWarningEmptyQuotaAccount ou BusinessWarningLowBalanceQuotaAccount
						m_queue.OnPaymentWarning(new ExternalJob(m_queue, logEntry, m_session.UserToken), m_session.UserToken, paymentAccount);
					}
					catch { } // pas important...
				}
			}

			// QUOTA and PMVUSAGE follow the same rules as in the login reply, then OK closes the
			// reply.
			if (copyValue >= 0)
			{
				if (copyMargin > 0)
					SendResponse("QUOTA", copyValue, copyMargin);
				else
					SendResponse("QUOTA", copyValue);
			}
			if (Server.IsPmvUsageEnabled && pmvUsage >= 0)
			{
				SendResponse("PMVUSAGE", pmvUsage);
			}
			SendOK();
		}

		/// <summary>Pay the copies with a breakdown by page format</summary>
		private void SedecoPayment(int pagesA4_M, int pagesA4_C, int pagesA3_M, int pagesA3_C, double alreadyPaid = 0.0)
		{
			// Pays A4 and then A3 through PayWithBreakdown, which returns true on failure.
			// alreadyPaid is passed by reference, so payment keys are used up by the A4 part
			// first.
			var account = m_session.CopyAccount;
			bool dontCopyMe = false;
			if (pagesA4_M + pagesA4_C > 0)
			{
				dontCopyMe = PayWithBreakdown(pagesA4_M, pagesA4_C, account, PageFormat.A4, ref alreadyPaid);
			}
			if (pagesA3_M + pagesA3_C > 0)
			{
				// Because of the short-circuit, once the A4 part fails the A3 part is neither
				// logged nor paid.
				dontCopyMe = dontCopyMe || PayWithBreakdown(pagesA3_M, pagesA3_C, account, PageFormat.A3, ref alreadyPaid);
			}
			if (dontCopyMe)
			{
				SendERROR(NetPodErrorCode.PaymentError);
			}
			// The copy account balance is echoed as QUOTA, with MaxValue turned into -1 so that an
			// unlimited balance is not sent.
			double copyRemain = account.Remaining;
			double copyMargin = account.Margin;
			if (copyRemain == double.MaxValue)
			{
				copyRemain = QUOTA_UNLIMITED;
			}
			if (copyRemain >= 0)
			{
				if (copyMargin > 0)
					SendResponse("QUOTA", copyRemain, copyMargin);
				else
					SendResponse("QUOTA", copyRemain);
			}
			SendOK();
		}

		/// <summary>
		/// Logs one copy job for a single page format, pays it with payment keys first and then the
		/// account, and applies the breakdown. Returns true on failure and false on success,
		/// matching the caller's dontCopyMe flag.
		/// </summary>
		private bool PayWithBreakdown(int monoPages, int colorPages, IPmvAccount paymentAccount, PageFormat format, ref double alreadyPaid)
		{
			if (m_queue == null) throw new InvalidOperationException("Required PodClient.m_queue was null!");
			if (m_session == null) throw new InvalidOperationException("Required PodClient.m_session was null!");
			if (m_session.UserToken == null) throw new InvalidOperationException("Required PodClient.m_session.UserToken was null!");

			// Create an empty job for favor
			var job = new ExternalJob(m_queue, HALLogEntry.CopyJob(true, false, format.Name), m_session.UserToken );

			// Try to find the pricing
			var favoringScheme = m_queue.SelectPricingScheme(m_session.UserToken, job);
			// Without a pricing scheme for the user the format is neither logged nor paid.
			if (favoringScheme == null)
			{
				if (Sioux.IsError)
					Sioux.Error($"PayWithBreakdown : Cannot find copy pricing scheme for user {m_session.UserToken} on queue {m_queue.Id}");
				return true;
			}

			// Do the log entry for the real job
			HALLogEntry logEntry = new HALLogEntry();
			// Header
			logEntry.SpoolFormat = "DSP/NETPOD";
			logEntry.Queue = m_queue.Id;
			logEntry.QueueGroup = m_queue.GroupId;
			logEntry.Printer = m_session.UserToken.DNS;
			logEntry.JobId = Interlocked.Increment(ref s_jobIdCounter).ToString();
			logEntry.Type = "copy";
			logEntry.Code = m_session.UserToken.Code;
			logEntry.Domain = m_session.UserToken.Domain;
			logEntry.User = m_session.UserToken.Name;
			logEntry.FullName = m_session.UserToken.FullName;
			logEntry.LoginTrusted = true;
			logEntry.Title = null;
			logEntry.StationIP = m_session.UserToken.IP;
			logEntry.Station = m_session.UserToken.DNS;
			logEntry.Date = m_session.UserToken.Issued;
			logEntry.DateUnblocked = m_session.UserToken.Issued;
			logEntry.Operation = DateTime.Now;
			logEntry.Status = DocumentStatusCode.Unblocked;
			logEntry.IsPrinted = true;
			logEntry.IsCompleted = true;
			logEntry.AlreadyPaid = true;
			logEntry.Pages = (logEntry.LogicalPages = monoPages + colorPages);
			logEntry.IsColor = (colorPages > 0);
			logEntry.ColorPages = colorPages;
			logEntry.Media = format.Name;
			// Cost is the colour page price times colour pages plus the mono page price times mono
			// pages; at 0.3 and 0.1, 2 colour and 5 mono pages give 1.1.
			logEntry.Cost = favoringScheme.EvaluateOnePage(format, true, false) * colorPages + favoringScheme.EvaluateOnePage(format, false, false) * monoPages;
			// The id returned for the log record is used later to attach the transaction through
			// DocumentUpdateStatus.
			long id = m_queue.AddExternalLog(logEntry, m_session.UserToken);

			// Create the external job
			ExternalJob externalJob = new ExternalJob(m_queue, logEntry, m_session.UserToken, id);

			double AccountValue = 0;
			TransactionResult transactionResult;
			// the payment keys pay the formats in turn, the account pays what they leave
			double paidByCard = Math.Min(alreadyPaid, logEntry.Cost);
			// byCard is computed before alreadyPaid is reduced, so it tells whether any key amount
			// was available for this format at all.
			bool byCard = alreadyPaid > 0;
			alreadyPaid -= paidByCard;
			// A format fully covered by the keys gets a synthetic successful result and leaves the
			// account untouched.
			if (byCard && paidByCard >= logEntry.Cost)
			{
				transactionResult = new TransactionResult() { ErrorCode = TransactionErrorCode.Success };
				transactionResult.PmvAmountList.Add(new Tuple<string, double>("CARD", logEntry.Cost));
			}
			else
			{
				// The account is refreshed so that the value before the debit and the critical
				// flag are current.
				paymentAccount.Refresh();
				AccountValue = paymentAccount.Value;
				bool AccountIsCritical = paymentAccount.IsCritical;
				// Let's pay
				try
				{
					// A forced debit of the part the keys did not cover.
					transactionResult = paymentAccount.DebitWithResult(logEntry.Cost - paidByCard, true);
					if (transactionResult.ErrorCode != TransactionErrorCode.Success)
					{
						if (Sioux.IsAudit)
							Sioux.Audit($"{m_log} Debit of {logEntry.Cost - paidByCard}u failed for {m_session.UserToken.Account} : {transactionResult.ErrorCode}", true);
						this.Context.Statistics.FailureAddDocument(externalJob, FailureCode.SystemError, FailureType.PaymentProblem, "Payment error", "Payment failed for job " + logEntry.JobId + " [" + transactionResult.ErrorCode + "]");
						// The log entry written above stays in place; the failure is recorded
						// against it as a payment problem.
						return true;
					}
					if (paidByCard > 0) transactionResult.PmvAmountList.Add(new Tuple<string, double>("CARD", paidByCard));
					if (paymentAccount.IsEmpty || (!AccountIsCritical && paymentAccount.IsCritical))
					{
						try
						{
							m_queue.OnPaymentWarning(externalJob, m_session.UserToken, paymentAccount);
						}
						catch { } // pas important...
					}
				}
				catch (Exception e)
				{
					if (Sioux.IsError)
						Sioux.Error($"PayWithBreakdown : Can't pay copy for user {m_session.UserToken} on queue {m_queue.Id}");
					this.Context.Statistics.FailureAddDocument(externalJob, FailureCode.SystemError, FailureType.PaymentProblem, "Payment error", "Payment failed for job " + logEntry.JobId + " [" + e.Message + "]");
					return true;
				}
			}

			try
			{
				// Statistics part
				var tid = byCard ? Context.Statistics.TransactionPerform(m_session.UserToken, "CARD", m_session.UserToken.Domain + "\\" + m_session.UserToken.Name, paidByCard, 0, 0, "PRINTING", TransactionOperationCode.Payment, m_session.UserToken.IP, m_userAgent, null) : null;
				// The card part is recorded first and the account part is chained to it; the
				// status update then links the last transaction to the logged document.
				if (!byCard || paidByCard < logEntry.Cost) tid = Context.Statistics.TransactionPerform(m_session.UserToken, "PMV" + paymentAccount.Code, m_session.UserToken.Domain + "\\" + m_session.UserToken.Name, logEntry.Cost - paidByCard, AccountValue, paymentAccount.Value, "PRINTING", TransactionOperationCode.Payment, m_session.UserToken.IP, m_userAgent, tid);
				Context.Statistics.DocumentUpdateStatus(id, DocumentStatusCode.Unblocked, 0, tid.Id, true, true, null, null, null);
			}
			catch (Exception e)
			{
				if (Sioux.IsError)
					Sioux.Error($"PayWithBreakdown : Error while setting transaction on Job[{logEntry.JobId}] for user {m_session.UserToken} on queue {m_queue.Id}");
				this.Context.Statistics.FailureAddDocument(externalJob, FailureCode.SystemError, FailureType.PaymentProblem, "Payment error", "Payment failed for job " + logEntry.JobId + " [" + e.Message + "]");
			}

			// Job Payment breakdown
			if (Context.Quotas.UseFormatBreakdownTable)
			{
				if (Sioux.IsProfile)
					Sioux.Profile("Will perform FormatBreakdownTable for user: '" + m_session.UserToken.FullName + "[" + m_session.UserToken.Account + "]' for job: '" + externalJob.FullName + "[" + externalJob.JobId + "]");
				// The breakdown is applied whenever the table is enabled, including when the keys
				// paid the whole amount.
				DoublePmv.DoBreakdown(transactionResult, externalJob, m_session.UserToken, m_queue, true);
			}

			// Quota part UI message done by caller
			return false;
		}

		private void OnSTOP(string cmd, string param)
		{
			// STOP ends a logged-in session and takes no parameters.
			if (m_state != WesDeviceSessionState.Session)
			{
				SendERROR(NetPodErrorCode.InvalidState);
				return;
			}

			if (!string.IsNullOrEmpty(param))
			{
				SendERROR(NetPodErrorCode.InvalidSyntax);
				return;
			}

			if (Sioux.IsVerbose && Server.IsClientDebug) Sioux.Verbose(m_log + " End Session for " + m_session.UserId);
			// The state goes back to Waiting before the handler session ends, so the device can
			// log in again after this OK.
			m_state = WesDeviceSessionState.Waiting;
			if (m_session != null)
			{
				m_session.EndCurrentSessionAsync(CancellationToken.None).AwaitCompletion();
			}
			SendOK();
		}

		private void OnEXIT(string cmd, string param)
		{
			if (Sioux.IsInfo && Server.IsClientDebug) Sioux.Info(m_log + " Closing connection");
			// EXIT works in any state: the queue link is dropped, the session ends, the client is
			// unregistered, and the loop stops after OK so that Run closes the stream.
			m_state = WesDeviceSessionState.Disconnected;
			m_queue = null;
			if (m_session != null)
			{
				m_session.EndCurrentSessionAsync(CancellationToken.None).AwaitCompletion();
				m_session.UnRegisterClient(this);
			}
			SendOK();
			m_byebye = true;
		}

		//-------------------------------
		// commandes en mode (INIT => REGISTER)

		private void OnPING(string cmd, string param)
		{
			// Keep-alive answered with OK in any state, without touching the session.
			SendOK();
		}

		private void OnDATE(string cmd, string param)
		{
			if (Sioux.IsDebug && Server.IsClientDebug) Sioux.Debug(m_log + " ... Date");
			// Sends the server's current local time in the same format used during REGISTER.
			SendResponse("TIME", DateTime.Now.ToDateTimeString());
			SendOK();
		}

		private void OnLOG(string cmd, string param)
		{
			// An empty LOG gets no reply line at all; a non-empty one gets OK.
			if (string.IsNullOrEmpty(param))
			{
				Sioux.Info("Empty 'LOG' command received !");
				return;
			}
			if (Sioux.IsInfo && Server.IsClientDebug) Sioux.Info("LOG: " + param);
			SendOK();
		}

		private void OnEVENT(string cmd, string param)
		{
			// event errCode reason
			if (string.IsNullOrEmpty(param))
			{
				Sioux.Info("Empty 'EVENT' command received'");
			}
			else
			{
				var tokens = DecodeStringParams(param);
				if (tokens.Length == 0)
				{
					SendERROR(NetPodErrorCode.InvalidSyntax);
				}

				string title = tokens[0];
				// "Jam";"Tray 2" gives title Jam and reason "Tray 2 [<id>@<ip>]"; without a second
				// token the reason is just the device tag.
				string reason = tokens.Length >= 2 ? tokens[1] + " [" + m_netPodId + "@" + m_ipAddress + "]" : "[" + m_netPodId + "@" + m_ipAddress + "]";
				Sioux.Warning(m_log + " event: Msg=" + title + "; Desc=" + reason);
				// on ajoute un problème
				this.Context.Statistics.FailureSafeAddPrinter(m_queue, FailureCode.SystemError, FailureType.Timeout, title, reason);
			}
			// Every non-empty EVENT is logged as a warning and recorded as a printer failure, and
			// all of them are answered with OK.
			SendOK();
		}

		private void OnTRACE(string cmd, string param)
		{
			// TRACE gets no reply line. It is logged only with client debug on and internal debug
			// off, because the internal log already records every received line.
			if (Sioux.IsDebug && Server.IsClientDebug && !Server.IsInternalDebug)
				Sioux.Debug("TRACE: " + (string.IsNullOrEmpty(param) ? "<empty>" : param));
		}

		private void OnUPDATE(string cmd, string param)
		{
			// laisse le temps a la conn de punir le client
			Thread.Sleep(100);
			// Without parameters UPDATE needs a registered device in Waiting. With "id;mac;agent"
			// parameters it is accepted only before any REGISTER, while the client is
			// Unregistered.
			if (string.IsNullOrEmpty(param) && m_state != WesDeviceSessionState.Waiting)
			{   // trying to update without valid session...
				SendERROR(NetPodErrorCode.InvalidState);
				return;
			}
			if (Sioux.IsVerbose && Server.IsClientDebug) Sioux.Verbose(m_log + " @@@ Firmware update requested ! " + param);
			// check if firmware checking is enabled to prevent bug.
			bool firmwareCheck;
			if (!string.IsNullOrEmpty(param))
			{
				if (m_state != WesDeviceSessionState.Unregistered)
				{
					SendERROR(NetPodErrorCode.InvalidState);
					return;
				}
				string[] tokens = DecodeStringParams(param);
				if (tokens == null)
				{
					SendERROR(NetPodErrorCode.ServerError);
					return;
				}
				// The same token layout as REGISTER: a single token keeps the previous MAC and
				// user agent.
				m_netPodId = tokens[0];
				if (tokens.Length == 2)
				{
					m_macAddr = null;
					m_userAgent = tokens[1];
				}
				else if (tokens.Length >= 3)
				{
					m_macAddr = tokens[1];
					m_userAgent = tokens[2];
				}
				m_log = "[UPDATE->" + m_netPodId + "@" + m_ipAddress + "#" + m_id + "]";
				m_queue = Context.GetQueueByNetPodId(m_netPodId, true);
			}
			if (m_queue != null && !m_queue.IsEnabled)
			{
				Sioux.Warning("NetPOD Device " + m_netPodId + " tried to update its firmware while the queue '" + m_queue.Name + "' was disabled!");
				SendERROR(NetPodErrorCode.DisabledBoxID);
				return;
			}
			if (m_queue != null)
			{
				var qcfg = m_queue.ConfigNode;
				// The firmware-debug flag is looked up on the queue, then its group, then the
				// server settings, defaulting to false.
				var fwdebug = qcfg.GetBoolean("netpod/firmware-debug");
				if (!fwdebug.HasValue)
				{
					var gcfg = m_queue.Group.ConfigNode;
					fwdebug = gcfg.GetBoolean("netpod/firmware-debug");
					if (!fwdebug.HasValue)
					{
						fwdebug = Server.ConfigNetPod.GetBoolean("firmware-debug", false);
					}
				}
				firmwareCheck = fwdebug.GetValueOrDefault(); 
			}
			else
			{
				firmwareCheck = Server.ConfigNetPod.GetBoolean("firmware-debug", false);
			}

			// check if a specific path is set at queue or group level
			string firmwareFile;
			if (m_queue != null)
			{
				var qcfg = m_queue.ConfigNode;
				var gcfg = m_queue.Group.ConfigNode;
				// A firmware path is looked up in the same order: queue, group, then server.
				firmwareFile = qcfg.GetString("netpod/firmware-path") ?? gcfg.GetString("netpod/firmware-path") ?? Server.ConfigNetPod.GetString("firmware-path");
			}
			else
			{
				firmwareFile = Server.ConfigNetPod.GetString("firmware-path");
			}

			if (string.IsNullOrEmpty(firmwareFile))
			{
				// Without a configured path the bundled file is used, with the diagnostic variant
				// when firmware debug is on.
				firmwareFile = firmwareCheck ? "./redist/netpod-firmware-diag.tar" : "./redist/netpod-firmware.tar";
			}
			else if (firmwareFile.IndexOf("/", StringComparison.Ordinal) < 0)
			{ // path relative au dossier redist
				// A bare file name is resolved under ./redist/, so "fw.tar" becomes
				// "./redist/fw.tar".
				firmwareFile = "./redist/" + firmwareFile;
			}
			// solve wildcard characters
			firmwareFile = PathEnv.MapPath(firmwareFile);

			// A missing file ends the command with ServerError before anything is sent.
			if (!File.Exists(firmwareFile))
			{
				Sioux.Error($"{m_log}Failed to find firmware file {firmwareFile} for {m_netPodId}");
				SendERROR(NetPodErrorCode.ServerError);
				return;
			}

			if (Sioux.IsVerbose && Server.IsClientDebug) Sioux.Verbose($"{m_log} @@@ Uploading {firmwareFile} ...");

			// Upload file
			byte[] buffer = null;
			try
			{
				using (var fs = new FileStream(firmwareFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					// The whole file is read into memory, and a short read is treated as an error
					// instead of sending a partial image.
					buffer = new byte[fs.Length];
					int bytes = fs.Read(buffer, 0, buffer.Length);
					if (bytes != buffer.Length)
					{
						Sioux.Error($"{m_log}Did not read complete firmware {firmwareFile} ({bytes}/{buffer.Length} bytes)");
						SendERROR(NetPodErrorCode.ServerError);
						return;
					}
				}
			}
			catch (Exception e)
			{
				Sioux.Error($"{m_log}IO Error while reading firmware {firmwareFile}", e);
				SendERROR(NetPodErrorCode.ServerError);
				return;
			}

			// A registered device gets its register date refreshed; an unregistered one is only
			// logged.
			if (m_queue != null)
				m_queue.NetPodLastKnownRegisterDate = DateTime.Now;
			else
				Sioux.Warning($"Sending firmware {firmwareFile} to unregistered netpod device {m_netPodId} {m_macAddr}");
			// The wire order is a SIZE line, the raw bytes written directly to the socket stream,
			// and then OK. SendResponse has already flushed the writer, so the text and the bytes
			// do not interleave.
			SendResponse("SIZE", buffer.Length);
			SendRAW(buffer);
			SendOK();
			if (Sioux.IsVerbose && Server.IsClientDebug) Sioux.Verbose(m_log + " @@@ Firmware upated!");
		}

		//-------------------------------
		// commandes de management (a n'importe quel moment)

		/// <summary>Self-registration of a new card, mapped to an existing account by its PUK code</summary>
		private void OnSELFREG(String cmd, String param)
		{
			// Self-registration is done from Waiting, before any user logs in, with exactly two
			// tokens: the card code and the PUK or complement.
			if (m_state != WesDeviceSessionState.Waiting)
			{
				SendERROR(NetPodErrorCode.InvalidState);
				return;
			}
			if (string.IsNullOrEmpty(param))
			{
				SendERROR(NetPodErrorCode.InvalidSyntax);
				return;
			}
			if (m_session == null) throw new InvalidOperationException("Invalid internal session state");

			// SEDECO Protocol : 
			// KEYBOARD (or STRING) => string : login
			// CARD (or BADGE) => string : badge code
			// BOTH => string : badge_code ; password

			var tokens = DecodeStringParams(param);
			if (tokens.Length != 2)
			{
				SendERROR(NetPodErrorCode.InvalidSyntax);
				return;
			}
			string cardCode = tokens[0];
			string pukOrComplement = tokens[1];

			// The time is captured before the lookups and passed to the self-registration
			// notification.
			var lastSelfRegTime = DateTime.Now;

			// 1. Vérifier ici que le login existait pas déjà !
			if (InternalPerformLogin('"' + cardCode + '"', out string login, out var token))
			{
				if (Sioux.IsAudit)
				{
					Sioux.Audit($"{m_log} Self-registration attempt with card '{login}' (with a PUK code) for already existing account {token}", false);
				}
				SendERROR(NetPodErrorCode.ExistingUserAccount);
				return;
			}
			// A failed login with an error, as opposed to a plain rejection, stops
			// self-registration with ServerError.
			if (token != null && token.ErrorOccured)
			{
				if (Sioux.IsError)
				{
					Sioux.Error(m_log + " Cannot proceed with self registration because the login attempt failed with an exception! " + token.Error.Message);
				}
				SendERROR(NetPodErrorCode.ServerError);
				return;
			}

			// identifie le login directory
			var directoryId = m_session.WesInstance.CardDomain;
			// The card directory comes from the profile's CardDomain. It must allow
			// self-registration, and it must point to an existing target directory that can search
			// PUK codes.
			var dir = Context.Directories[directoryId];
			if (dir == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error(m_log + " Could not find login directory " + directoryId);
				}
				SendERROR(NetPodErrorCode.ServerError);
				return;
			}

			// Vérifier que c'est bien une LoginDirectory
			if (!dir.CanSelfRegUsers)
			{
				if (Sioux.IsError)
				{
					Sioux.Error(m_log + " Directory '" + dir.Id + "' does not support user self registration!");
				}
				SendERROR(NetPodErrorCode.ServerError);
				return;
			}

			// cherche le target directory
			//! ce sont les target directories qui gere les rights et les registry
			var targetDirectory = dir.AliasedDirectory;
			if (targetDirectory == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error(m_log + " Directory '" + dir.Id + "' does not have any target directory for user mapping! Check the configuration");
				}
				SendERROR(NetPodErrorCode.ServerError);
				return;
			}

			var target = Context.Directories[targetDirectory];
			if (target == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error(m_log + " Directory '" + dir.Id + "' points to a target directory '" + targetDirectory + "' that does not exist! Check the configuration");
				}
				SendERROR(NetPodErrorCode.ServerError);
				return;
			}

			if (!target.CanSearchPukCodes)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"{m_log} The target directory '{target.Id}' used by '{dir.Id}' does not support PUK code mapping!");
				}
				SendERROR(NetPodErrorCode.ServerError);
				return;
			}
			string searchResult;
			try
			{
				// The lookup returns the matching account or null; an exception from the directory
				// becomes ServerError.
				searchResult = target.SearchByPukCodes(pukOrComplement);
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;

				if (Sioux.IsError)
				{
					Sioux.Error($"{m_log} The target directory '{target.Id}' has failed while looking up the PUK code for card '{cardCode}: {e.Message}");
				}
				SendERROR(NetPodErrorCode.ServerError);
				return;
			}
			// No account matches the PUK: the attempt is audited and the device gets
			// UnknownCardID.
			if (searchResult == null)
			{
				if (Sioux.IsAudit) Sioux.Audit(m_log + "Failed to find an account matching the PUK Code for card '" + cardCode + "' in target directory " + target.Id, true);
				SendERROR(NetPodErrorCode.UnknownCardID);
				return;
			}

			// le login est OK
			var self = dir.Authority as ISelfRegistrableAuthority;
			// Maps the card code to the found account in the login directory's authority, tagged
			// with the queue id and an expiry of DateTime.MaxValue.
			self.AddSelfRegistrationEntry(dir, cardCode, searchResult, null, null, m_queue.Id, DateTime.MaxValue, false, false);

			// The notification receives the token from the rejected login attempt above together
			// with the card code and the queue.
			if (m_session.NotifyUserOnSelfRegistration)
				Context.Notifications.SendUserSelfRegisteredEvent(token, cardCode, m_queue, lastSelfRegTime);

			SendOK();
		}

		#endregion

		#region SendResponses/Errors...

		/// <summary>Send a command with no parameters</summary>
		private void SendResponse(string cmd)
		{
			// Each reply line is flushed at once, so the device never waits on buffered text.
			if (Sioux.IsDebug && Server.IsProtocolDebug) Sioux.Debug(m_log + " > " + cmd);
			if (Server.IsInternalDebug) InternalLog("SEND --> " + cmd);
			m_output.WriteLine(cmd);
			m_output.Flush();
		}

		/// <summary>
		/// Builds "CMD a;b;c": a space before the first non-null argument and ';' between the
		/// others. Strings are quoted, bools become yes/no, numbers use the invariant culture, and
		/// nulls are skipped. ("QUOTA", 12.5, 2.0) gives "QUOTA 12.5;2".
		/// </summary>
		private void SendResponse(string cmd, params object[] args)
		{
			var sb = new StringBuilder(cmd);
			bool isFirst = true;
			foreach (var arg in args)
			{
				if (arg == null) continue;
				if (!isFirst)
					sb.Append(';');
				else
				{
					sb.Append(' ');
					isFirst = false;
				}
				if (arg is string s)
					sb.Append('"').Append(s).Append('"');
				else if (arg is bool b)
					sb.Append(b ? "yes" : "no");
				else if (arg is int i)
					sb.Append(i.ToString(CultureInfo.InvariantCulture));
				else if (arg is long l)
					sb.Append(l.ToString(CultureInfo.InvariantCulture));
				else if (arg is double d)
					sb.Append(d.ToString(CultureInfo.InvariantCulture));
				else if (arg is float f)
					sb.Append(f.ToString(CultureInfo.InvariantCulture));
				else throw new ArgumentException($"Invalid type '{arg.GetType().FullName}' for command {cmd} with value = {arg}", nameof(args));
			}

			SendResponse(sb.ToString());
		}

		/// <summary>Report an OK</summary>
		private void SendOK()
		{
			// A successful reply resets LastError.
			m_lastError = NetPodErrorCode.Success;
			if (Sioux.IsDebug && Server.IsProtocolDebug) Sioux.Debug(m_log + " > OK");
			if (Server.IsInternalDebug) InternalLog("SEND --> OK");
			m_output.WriteLine("OK");
			m_output.Flush();
		}

		/// <summary>Report an ERROR</summary>
		private void SendERROR(NetPodErrorCode code)
		{
			// The code goes out as its integer enum value after "ERROR ", and LastError keeps the
			// enum.
			m_lastError = code;
			int errid = (int)code;
			string error = "ERROR " + errid;
			if (Server.IsClientDebug) Sioux.Warning(m_log + " sending error " + code);
			SendResponse(error);
		}

		/// <summary>Send a buffer</summary>
		private void SendRAW(byte[] buffer)
		{
			if (Sioux.IsDebug && Server.IsProtocolDebug) Sioux.Debug(m_log + " > RAW[" + buffer.Length + "]");
			if (Server.IsInternalDebug) InternalLog("SEND --> RAW[" + buffer.Length + "]");
			// Bytes bypass the writer and go straight to the network stream; because every text
			// helper flushes, no text is still pending ahead of them.
			m_output.BaseStream.Write(buffer, 0, buffer.Length);
			m_output.BaseStream.Flush();
		}

		#endregion

		#region Utility Methods...

		/// <summary>Décode les clés de paiement déjà débitées et calcule le montant déjà payé</summary>
		private bool GetAlreadyPaidAmountFromPaymentKey(string paymentKey, IList<IPaymentTransaction> transactions, bool doTransactions, out double alreadyPaid)
		{
			// Decodes a global payment key into individual keys and sums their amounts. With
			// doTransactions it also records one statistics transaction per key, the first
			// becoming parent of the rest. Returns false only when decoding throws
			// ArgumentException.
			alreadyPaid = 0.0;
			string[] keys = null;
			try
			{
				keys = Bank.DecodeGlobalKey(paymentKey);
			}
			catch (ArgumentException e)
			{
				if (Sioux.IsAudit) Sioux.Audit(m_log + " Invalid payment key '" + paymentKey + "' during payment: [" + e.GetType().Name + "] " + e.Message, true);
				return false;
			}

			if (keys != null && keys.Length != 0)
			{
				// An existing first transaction in the list serves as parent; otherwise the first
				// one recorded here becomes the parent.
				IPaymentTransaction parent = transactions != null && transactions.Count > 0 ? transactions[0] : null;
				foreach (var key in keys)
				{
					// Each key is '|' separated: field 1 is the payment source label, field 3 the
					// amount and field 4 the balance before. Amount 1.5 with balance 10 adds 1.5
					// and records a transaction going from 10 to 8.5.
					string[] parts = key.Split('|');
					double amount = Renvolia.Serialization.StringConverters.ToDouble(parts[3], 0.0);
					alreadyPaid = alreadyPaid + amount;
					if (doTransactions)
					{
						double balance = Renvolia.Serialization.StringConverters.ToDouble(parts[4], 0.0);
						var transaction = Context.Statistics.TransactionPerform(m_session.UserToken, parts[1], m_session.UserToken.Domain + "\\" + m_session.UserToken.Name, amount, balance, balance - amount, "COPYING", TransactionOperationCode.Payment, m_session.UserToken.IP, m_userAgent, parent);
						if (transactions != null && transaction != null)
						{
							transactions.Add(transaction);
						}
						if (parent == null)
						{
							parent = transaction;
						}
					}
				}
				if (alreadyPaid < 0)
				{
					Sioux.Warning(m_log + " Amount already paid (" + alreadyPaid + ") is negative ???");
				}
			}
			return true;
		}

		private bool TryLoginUser(string login, string password, string netpodId, string ip, out Token token)
		{
			// An empty password is passed on as null, which login also logs as "with no password".
			if (password != null && password.Length == 0) password = null;
			var wes = m_session.WesInstance as NetPodInstance;
			if (wes == null)
			{
				if (Sioux.IsError) Sioux.Error("Please check your configuration");
				token = null;
				return false;
			}

			LoginMode keyboardMode;
			// Card authentication always uses LoginMode.card; otherwise the profile's
			// authentication type is parsed case-insensitively into a LoginMode, and an unparsable
			// value fails with a null token.
			if (wes.AuthenticationMode == "CARD") 
				keyboardMode = LoginMode.card;
			else if(!Enum.TryParse(wes.AuthenticationType, true, out keyboardMode))
			{
				token = null;
				if (Sioux.IsWarning) Sioux.Warning("Config Error! unable to parse keyboard login mode [" + m_session.WesInstance.KeyboardMode + "] for queue " + m_session.QueueId);
				return false;
			}

			// The asynchronous login is awaited on the client thread; the result yields the token
			// even on failure.
			var login_result = m_session.TryLoginUser(keyboardMode, login, password, null, ip, CancellationToken.None).AwaitResult();
			string message;
			bool result = login_result.IsSuccess(out token, out message);

			// Callers rely on a token to tell errors from rejections, so a missing one is an
			// internal error.
			if (token == null) throw new InvalidOperationException("Internal error: no token returned by TryLoginUser!");
			// Le TryLoginUser a perdu le DNS du device!! => On le remet...
			token.DNS = netpodId;

			// On rejection the token is still returned through out, with ErrorOccured telling an
			// error from a refusal.
			if (!result)
			{
				if (Server.IsClientDebug)
				{
					if (token.ErrorOccured)
						Sioux.Error(m_log + " Login failure for '" + login + (!string.IsNullOrEmpty(password) ? "' with specified password" : "' with no password"));
					else
						Sioux.Warning(m_log + " Login rejected for '" + login + (!string.IsNullOrEmpty(password) ? "' with specified password" : "' with no password"));
				}
				return false;
			}
			// A user logged in through the pod never gets admin or anonymous status.
			token.IsAdmin = false;
			token.IsAnonymous = false;
			return true;
		}

		#region Log dans un fichier séparé...

		/// <summary>
		/// Path of this client's private log file; it stays null until the first InternalLog call
		/// and again after a failed setup.
		/// </summary>
		private string m_logPath;
		/// <summary>
		/// Time of the last message written, used to mark long gaps in the file.
		/// </summary>
		private DateTime m_logLastTrace;

		/// <summary>
		/// The log file is "netpod-&lt;ip&gt;.log" under the configured log-path, or under a
		/// subfolder next to the main trace file. If the directory cannot be created the path stays
		/// null, and the next InternalLog call tries again.
		/// </summary>
		private void InternalSetupLog()
		{
			lock (this)
			{
				if (m_logPath != null) return;

				string basePath = Server.ConfigNetPod.GetString("log-path");
				if (string.IsNullOrEmpty(basePath))
				{
					basePath = Path.Combine(Path.GetDirectoryName(SiouxTrace.Instance.Path), "NetPOD");
				}
				m_logPath = PathEnv.MapPath(Path.Combine(basePath, "netpod-" + m_ipAddress + ".log"));

				string dir = Path.GetDirectoryName(m_logPath);
				try
				{
					if (!Directory.Exists(dir))
						Directory.CreateDirectory(dir);
				}
				catch
				{
					m_logPath = null;
				}

				m_logLastTrace = DateTime.Now;
			}
		}

		/// <summary>
		/// Prefixes the current time and appends the message to the file, which is opened and
		/// closed for each message.
		/// </summary>
		private void InternalLog(string msg)
		{
			var now = DateTime.Now;
			var path = m_logPath;
			if (path == null)
			{
				InternalSetupLog();
				path = m_logPath;
				if (path == null) return; // impossible de loger nulle part
			}

			// marque le temps écoulé depuis le dernier log dans les logs ecrits sur disque
			// (permet d'identifier plus facilement les pods muets, les gros trou dans les logs et la reprise)
			var elapsed = now.Subtract(m_logLastTrace);
			msg = now.ToDateTimeString() + " " + msg;

			bool first = false;
			// A gap of 10 minutes or more writes an elapsed-time line before the message; from 30
			// minutes on, the main log also gets a warning, and below that an info line. A
			// 45-minute gap gives the warning.
			if (elapsed.TotalMinutes >= 10)
			{
				first = true;
				// Log coté watchdoc
				if(elapsed.TotalMinutes >= 30)
				// Admettons qu'en moins de 30 mn un pod ait eu le temps de reconnexion on n'affiche plus de warning ce qui reduit un peu le nombre de ligne...
				// c'est le log seulement qui affiche une première ligne identifiable pour commencer à scroller à partir d'ici
					Sioux.Warning($"First log from NetPod {m_netPodId} ({m_ipAddress}) since {elapsed.FormatDuration()} : {msg}");
				else
					Sioux.Info($"First log from NetPod {m_netPodId} ({m_ipAddress}) since {elapsed.FormatDuration()} : {msg}");
			}

			// On sequentialise l'écriture (plusieurs logs peuvent être envoyés à la suite par le pod)
			try
			{
				// Locking on this client's path string serializes writes made through this client.
				lock (path)
				using (var output = new StreamWriter(path, true))
				{
					// Alerte de gros vide dans les logs seulement (pas besoin de bruiter plus pour rien)
					if(first)
						output.WriteLine("*** Elapsed time : " + elapsed + " ***");
					output.WriteLine(msg);
				}
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;

				// silent error si impossible d'écrire dans le fichier de log (ex: access deny sur le dossier)
				if (Sioux.IsWarning) Sioux.Warning($"Failed to log for NetPOD '{m_netPodId}' message '{msg}' because: [{e.GetType().Name}] {e.Message}");
			}

			// The last-trace time moves on even when the write failed.
			m_logLastTrace = now;
		}

		#endregion

		#region Utility...

		/// <summary>Converti une propriété separée par un char ';' en un tableau selon le (pseudo) encoding demandé par le protocol NetPod</summary>
		/// <param name="value">Valeur brute de la propriété</param>
		/// <remarks>valeur retourner nulle si valeur == null</remarks>
		private static string[] DecodeStringParams(string value)
		{
			// Null input gives null, so callers either check param first or test the result for
			// null; any other input gives at least one element.
			if (value == null) return null;

			// Trims, splits on every ';', then strips one pair of surrounding quotes:
			// "\"a\";b;\"\"" gives a, b and an empty string. A ';' inside quotes still splits, so
			// "\"a;b\"" gives "\"a" and "b\"", each keeping its single quote.
			var lstTokens = value.Trim().Split(';');

			//Netpod Doc:
			//Les champs données sont des chaînes délimitées par des caractères double-quote, séparées par des ';'.

			//On utilise 'split' pour la découpe de chaine, celle-ci va couper un mot si il contient le séparateur d'où boucle suivante
			for (int i = 0; i < lstTokens.Length; i++)
			{
				var s = lstTokens[i];
				if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
				{ // suppresion des doubles quotes
					lstTokens[i] = s.Substring(1, s.Length - 2);
				}
			}

			return lstTokens;
		}

		/// <summary>Charmap to sanitize a string for conversion to ascii-charset POD firmware</summary>
		private const string CHARMAP_SOURCE = "àâäîïùûüéèêëôöÿç";
		/// <summary>
		/// Each source character maps to the target character at the same index; é and è map to
		/// themselves.
		/// </summary>
		private const string CHARMAP_TARGET = "aaaiiuuuéèeeooyc";

		/// <summary>Convert a string to an ASCII compatible equivalent and remove POD unsuppoted characters</summary>
		private static string Sanitize(string s)
		{
			// Null and empty strings become empty, so callers can pass titles and names without
			// checking.
			if (string.IsNullOrEmpty(s)) return string.Empty;
			var chars = s.ToCharArray();
			int len = chars.Length;
			for (int i = 0; i < len; i++)
			{
				char c = chars[i];
				// Control characters below 32, such as tab, become '?'; 127 is kept.
				if (c < 32)
				{	// control character not supported, just replace with '?'
					chars[i] = '?';
				}
				else if (c >= 128)
				{	// try to convert unicode character into ascii character
					// Accented lower-case letters listed in the map are replaced, so "Noël" gives
					// "Noel". Upper-case accented letters and other characters from 128 up become
					// '?'.
					int x = CHARMAP_SOURCE.IndexOf(c);
					if (x < 0)
					{	// not converted, just replace with '?'
						chars[i] = '?';
					}
					else
					{
						chars[i] = CHARMAP_TARGET[x];
					}
				}
			}
			return new string(chars);
		}
		#endregion

		/// <summary>Dispose the pod session</summary>
		public void Dispose()
		{
			// Dispose(true) releases the streams and socket; the finalizer call is then
			// suppressed.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Dispose the pod session</summary>
		/// <param name="disposing"></param>
		private void Dispose(bool disposing)
		{
			// ne jamais appeler la methode stop car elle peut etre appelé par le thread client...
			if (disposing)
			{
				// The client thread is not stopped here. The handler is told first, then the
				// writer, reader, stream and socket are closed.
				if (m_session != null)
					m_session.UnRegisterClient(this);
				if (m_output != null)
					m_output.Close();
				if (m_input != null)
					m_input.Close();
				if (m_ns != null)
					m_ns.Close();
				if (m_socket != null)
					m_socket.Close();
			}
			// Fields are cleared even when disposing is false; m_byebye stops the Run loop at its
			// next check.
			m_queue = null;
			m_session = null;
			m_ns = null;
			m_socket = null;
			m_output = null;
			m_input = null;
			m_byebye = true;
			// After disposal the client reports InvalidState and Disconnected.
			m_lastError = NetPodErrorCode.InvalidState;
			m_state = WesDeviceSessionState.Disconnected;
			m_thread = null;
		}

		#endregion

		/// <summary>
		/// Protocol levels agreed in REGISTER; their numeric order matters because OnREGISTER
		/// compares m_supportedProtocol &gt;= Version11.
		/// </summary>
		private enum ClientProtocol
		{
			Invalid = 0,
			Version10 = 1,
			Version11 = 2,
			Version12 = 3, // Ajout de PAYMENT|OldSid
		}
	}
}
