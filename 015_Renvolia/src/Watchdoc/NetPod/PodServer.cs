using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading;
using Renvolia.Watchdoc.SpoolMonitor;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Renvolia.Watchdoc.NetPod
{

	/// <summary>Serveur qui attend les connections des différents clients PODs</summary>
	[DebuggerDisplay("Port={m_port}, Clients={m_clients.Count}, Counter={m_counter}")]
	public sealed class PodServer : IPodServer, IDisposable
	{

		private static readonly SiouxSink Sioux = new SiouxSink("POD", "PodServer");

		/// <summary>Contexte Watchdoc associé</summary>
		public WatchdocContext Context { get; }
		/// <summary>Initialise une nouvelle instance du serveur</summary>
		/// <param name="context">Contexte Watchdoc de cette instance</param>
		public PodServer(WatchdocContext context)
			: this(context, null, 5743) { }
		/// <summary>Initialise une nouvelle instance du serveur</summary>
		/// <param name="context">Contexte Watchdoc de cette instance</param>
		public PodServer(WatchdocContext context, int port)
			: this(context, null, port) { }
		/// <summary>Initialise une nouvelle instance du serveur</summary>
		/// <param name="context">Contexte Watchdoc de cette instance</param>
		public PodServer(WatchdocContext context, string? host, int port)
		{
			Contract.NotNull(context, nameof(context));
			this.Context = context;
			// Without trusted-hosts the list is ";", which no address can match.
			this.ConfigNetPod = context.GetConfigNode("netpod", true);
			this.m_host = host;
			this.m_port = port;
			m_aborting = false;
			this.IsServerDebug = this.ConfigNetPod.GetBoolean("server-debug", true);
			this.IsClientDebug = this.ConfigNetPod.GetBoolean("client-debug", true);
			var trusted = this.ConfigNetPod.GetString("trusted-hosts", ";");
			if (!trusted.StartsWith(";", StringComparison.Ordinal))
			{
				trusted = ";" + trusted;
			}
			if (!trusted.EndsWith(";", StringComparison.Ordinal))
			{
				trusted += ";";
			}
			if (trusted.IndexOf(' ') >= 0)
			{
				trusted = trusted.Replace(" ", "");
			}
			if (trusted.IndexOf(',') >= 0)
			{
				trusted = trusted.Replace(',', ';');
			}
			if (trusted.IndexOf('|') >= 0)
			{
				trusted = trusted.Replace('|', ';');
			}
			
			s_trustedHosts = trusted;
			this.IsProtocolDebug = this.ConfigNetPod.GetBoolean("protocol-debug", false);
			this.IsInternalDebug = this.ConfigNetPod.GetBoolean("internal-debug", false);
			this.IsPmvUsageEnabled = this.ConfigNetPod.GetBoolean("send-pmv-usage", false);
		}
		
		public string? Host
		{
			get { return m_host; }
			set
			{
				if (IsRunning) throw new InvalidOperationException("Cannot change PODServer host while it is running");
				m_host = value;
			}
		}

		public int Port
		{
			get { return m_port; }
			set
			{
				if (IsRunning) throw new InvalidOperationException("Cannot change PODServer port while it is running");
				// Zero passes this check.
				if (value < 0) throw new ArgumentException("Port number must be a positive integer");
				m_port = value;
			}
		}
		
		public bool IsRunning
		{
			get { return m_thread != null; }
		}

		/// <summary>Retourne le nombre de client connectés</summary>
		public int Count
		{
			get { return m_clients.Count; }
		}
		
		/// <summary>Retourne la liste des clients enregistrés (copie en lecture seule de la liste interne)</summary>
		public IReadOnlyDictionary<long, PodClient> Clients
		{
			get { return new ReadOnlyDictionary<long, PodClient>(m_clients); }
		}

		/// <summary>Retourne un client par son identifiant</summary>
		/// <returns>Instance du client, ou null si aucun client avec cet identifiant n'est connecté</returns>
		public PodClient? this[long id]
		{
			get
			{
				PodClient client;
				if (!m_clients.TryGetValue(id, out client)) return null;
				return client;
			}
		}
		
		/// <summary>Retourne la liste des clients connectés (copie)</summary>
		public IList<IPodClient> GetConnectedClients()
		{
			lock (m_clients)
			{
				List<IPodClient> connected = new List<IPodClient>(m_clients.Count);
				connected.AddRange(m_clients.Values);
				return connected;
			}
		}

		public IPodClient? GetByQueue(string queueId)
		{
			lock (m_clients)
			{
				foreach (PodClient client in m_clients.Values)
					if (client.QueueId == queueId) return client;
			}
			return null;
		}

		/// <summary>Retourne le client connecté depuis cette IP, si il existe</summary>
		/// <param name="ip">IP du client à trouver</param>
		/// <returns>Instance du client connecté depuis cette adresse, ou null</returns>
		public PodClient? GetByIpAddress(string? ip)
		{
			lock (m_clients)
			{
				foreach (PodClient client in m_clients.Values)
					if (client.IpAddress == ip) return client;
			}
			return null;
		}

		/// <summary>Retourne le client identifié par ce netpodId</summary>
		/// <returns>Instance du client identifié par cet id, ou null</returns>
		public IPodClient? GetByNetPodId(string? id)
		{
			lock (m_clients)
			{
				foreach (PodClient client in m_clients.Values)
					if (client.NetPodId == id) return client;
			}
			return null;
		}

		#region IsTrustedHost...

		private readonly string s_trustedHosts;

		/// <summary>Retourne true si cet IP est dans la liste des trusted</summary>
		public bool IsTrustedHost(string? ip)
		{
            // An empty address must not match an empty entry such as ";;".
            if (string.IsNullOrEmpty(ip))
				return false;

            return s_trustedHosts.IndexOf(";" + ip + ";", StringComparison.Ordinal) >= 0;
		}

		#endregion

		private readonly Dictionary<long, PodClient> m_clients = new Dictionary<long, PodClient>();

		#region DebugFlags

		/// <summary>Mode debug du serveur? (debug/info du thread "PodServer")</summary>
		internal bool IsServerDebug { get; set; }

		/// <summary>Mode debug des clients POD? (debug/info dans les threads "HandleClient-XXX")</summary>
		internal bool IsClientDebug { get; set; }

		/// <summary>Mode debug du protocol? (log détaillé des requêtes/réponses dans les threads "HandleClient-XXX")</summary>
		internal bool IsProtocolDebug { get; set; }

		/// <summary>Mode debug interne? (extra log de cycle de vie des threads et des connections)</summary>
		internal bool IsInternalDebug { get; set; }

		/// <summary>Mode debug des usages PMV? (log des stats envoyés par les PODs)</summary>
		internal bool IsPmvUsageEnabled { get; set; }

		#endregion

		internal ConfigNode ConfigNetPod;

		#region Operations...

		/// <summary>Démarrage du PODServer</summary>
		public void Start()
		{
			// Calling Start on a running server restarts it.
			if (m_thread != null && m_thread.IsAlive)
			{
				Sioux.Warning("PodServer already running! Restarting...");
				Stop();
			}
			// An empty host falls back to the context's remoting IP.
			var host = string.IsNullOrEmpty(m_host) ? Context.Server.RemotingIP : m_host;
			// The host must be a literal IP address. No name resolution is done, and Parse throws
			// on anything else.
			IPAddress address = IPAddress.Parse(host);
			if (Sioux.IsDebug) Sioux.Debug($"POD server will bind {address}:{m_port}");

			m_server = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			IPEndPoint local = new IPEndPoint(address, m_port);
			m_server.Bind(local);
			// Up to 16 pending connections wait here before Accept takes them.
			m_server.Listen(16); // Max. backlog
			m_aborting = false;
			ThreadMaster.Launch(out m_thread, this.Run, "PodServer", ThreadPriority.Normal, true);

			if (Sioux.IsInfo) Sioux.Info($"POD Server started on {address}:{m_port}");
		}

		/// <summary>Arrêt du PODServer</summary>
		public void Stop()
		{
			if (m_thread == null) return;

			if (Sioux.IsVerbose && IsServerDebug) Sioux.Verbose($"Stopping PodServer on port {m_port}");

			// Both flags are set before the socket is closed, so Run treats the exception from
			// Accept as a shutdown.
			m_byebye = true;
			m_aborting = true;
			try
			{
				if (m_server != null) m_server.Close();
			}
			catch (Exception e)
			{
				Sioux.Error(e.Message, e);
			}

			m_thread?.Abort();

			// m_byebye is already true, so OnDisconnected ignores clients and this call clears the
			// list instead.
			DisconnectClients();
			m_server = null;

			// Join waits until Run has finished before the server counts as stopped.
			m_thread?.Join();
			m_thread = null;

			if (Sioux.IsInfo) Sioux.Info("POD Server has stopped");
		}

		#region Implementation...

		/// <summary>Thread chargé d'attendre les connexions</summary>
		private void Run()
		{
			try
			{
				if (Sioux.IsDebug && IsServerDebug) Sioux.Debug("POD Server Thread running");
				m_byebye = false;
				while (!m_byebye)
				{
					// attend les connexions entrantes
					Socket client = m_server.Accept();
					PodClient podClient;
					try
					{
						if (Sioux.IsDebug && IsServerDebug) Sioux.Debug($"Accept from {client.RemoteEndPoint}");

						// Stop sets m_byebye before closing the socket, so a connection accepted
						// during shutdown is closed instead of registered.
						if (m_byebye)
						{
							client.Close(); // shouldn't happend ...
							break;
						}
						// A 1500 ms send timeout keeps a stalled terminal from blocking sends forever.
						client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 1500);

						// Ids come from a counter used only on this thread, so they are unique keys
						// for m_clients.
						podClient = new PodClient(this, m_counter++, client);
					}
					catch (SocketException e)
					{
						if (Sioux.IsWarning) Sioux.Warning("Client socket error: " + e.Message, e);
						client.Close();
						continue;
					}

					// vérifit si il n'y a pas un client zombie avec cet ip (pb de déconnection réseau/gpo forcé)
					PodClient oldClient = GetByIpAddress(podClient.IpAddress);
					if (oldClient != null)
					{
						// Trusted hosts keep every connection. A proxied client shares its address
						// with other terminals, so it is only dropped when disconnected or idle
						// for at least 60 minutes. Any other older connection from the same
						// address is treated as dead and killed.
						if (IsTrustedHost(podClient.IpAddress))
						{
							if (Sioux.IsDebug) Sioux.Debug("Allowing extra POD connecion from trusted host " + podClient.IpAddress);
						}
						else if (oldClient.IsProxied)
						{
							if (!oldClient.IsConnected || DateTime.Now.Subtract(oldClient.LastAction).TotalMinutes >= 60)
							{
								if (Sioux.IsVerbose) Sioux.Verbose($"Aborting dead POD client {oldClient.Id} from proxy {oldClient.IpAddress}");
								KillClient(oldClient);
							}
						}
						else
						{
							if (Sioux.IsVerbose) Sioux.Verbose("Aborting zombie POD client from " + podClient.IpAddress);
							KillClient(oldClient);
						}
					}
					// The client is registered before Start, so OnDisconnected can find and remove
					// it from the first moment it runs.
					lock (m_clients) m_clients.Add(podClient.Id, podClient);
					podClient.Start();
				}
			}
			catch (IOException e)
			{ // aborted
				// m_aborting tells a shutdown from Stop apart from a real socket failure.
				if (m_aborting)
				{
					if (Sioux.IsDebug) Sioux.Debug("PodServer thread io stopped");
				}
				else if (Sioux.IsWarning)
				{
					Sioux.Warning("Server i/o error: " + e.Message, e);
				}
				m_thread = null;
			}
			catch (SocketException e)
			{ // aborted
				if (m_aborting)
				{
					Sioux.Debug("PodServer thread socket stopped");
				}
				else if (Sioux.IsWarning)
				{
					Sioux.Warning("Server socket error: " + e.Message, e);
				}
				m_thread = null;
			}
			catch (ThreadAbortException)
			{
				Sioux.Debug("PodServer thread aborted");
				// Stop aborts this thread, and ResetAbort lets it end normally instead of
				// rethrowing.
				Thread.ResetAbort();
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Uncaught server exception: " + e.Message, e);
				Context.Notifications.SendAdminErrorEvent("The POD server has crashed with the following error: " + e.Message + "\r\nNo POD clients will be able to log in until the next reboot !!!", e);
			}
			finally
			{
				// Any exit that was not asked for by Stop drops every client. Errors are ignored
				// so the finally block always completes.
				if (!m_byebye)
				{
					Sioux.Fatal("PodServer has crashed! All connected PodClients were disconnected and will try to reboot!");
					try
					{
						m_server?.Close();
					}
					catch { }
					try
					{
						DisconnectClients();
					}
					catch { }
				}
			}
		}

		/// <summary>Déconnecte tous les clients PODs</summary>
		private void DisconnectClients()
		{
			if (Sioux.IsVerbose) Sioux.Verbose("Disconnecting all POD clients");
			if (m_clients.Count == 0) return;
			lock (m_clients)
			{
				foreach (PodClient client in m_clients.Values)
				{
					client.Stop(true);
				}
				m_clients.Clear();
			}
		}

		/// <summary>Appeler pour notifier que la connection au serveur est brisée</summary>
		/// <param name="client">Client qui vient d'être signalé comme déconnecté</param>
		internal void OnDisconnected(PodClient client)
		{
			// While stopping, DisconnectClients owns m_clients, so nothing is removed here.
			if (m_byebye) return;
			lock (m_clients)
			{
				// retourne si le client a déjà été supprimé
				if (!m_clients.ContainsKey(client.Id)) return;
				// retire de la liste
				m_clients.Remove(client.Id);
				// A LastError of 0 is logged as a normal disconnect and any other value as a
				// failure.
				if (client.LastError == 0)
				{
					if (Sioux.IsDebug && IsServerDebug) Sioux.Debug($"Removed disconnected client {client.Id} from pool");
				}
				else if (Sioux.IsInfo && IsServerDebug) Sioux.Info($"Removed failed client {client.Id} from pool ({client.NetPodId}/{client.IpAddress}/{client.LastError})");
				client.Dispose();
			}
		}

		internal void KillClient(PodClient client)
		{
			if (client == null) return;
			if (Sioux.IsDebug) Sioux.Debug($"Killing client {client.Id}/{client.IpAddress}");
			try
			{
				// Errors from Stop are ignored so that the client is always removed from the pool.
				client.Stop(true);
			}
			catch { }
			OnDisconnected(client);
		}

		#endregion

		/// <summary>Libération des resources</summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// If disposing is true, Dispose was called directly and resources can
			// be disposed.  
			// If disposing is false, Dispose was called by thefinalize process. Resources that reference unmanaged resources
			// should be disposed regardless.

			if (disposing)
			{
				if (m_thread != null) Stop();
			}

			m_clients.Clear();
			m_server = null;

		}
		private string? m_host;

		private int m_port;

		private Socket? m_server;
		private Thread? m_thread;
		private bool m_aborting;
		private bool m_byebye;

		private long m_counter;

		#endregion
	}

}
