namespace Renvolia.Networking
{
	using System;
	using System.Diagnostics;
	using System.Net;
	using System.Net.NetworkInformation;
	using System.Net.Sockets;
	using Renvolia.Tools;

	/// <summary>Contient les propriétés d'une connexion réseau TCP active sur cette machine</summary>
	[DebuggerDisplay("{Protocol}://{Local}, State={State}, PID={OwnerPID}")]
	public class SocketConnectionInfo
	{
		/// <summary>Type de protocole utilisé (actuellement TCP uniquement)</summary>
		public readonly ProtocolType Protocol;

		/// <summary>Etat de la connexion (servie, attente de connexion, connexion refusée, etc...)</summary>
		public readonly TcpState State;

		/// <summary>Endpoint local utilisé par la connexion</summary>
		public readonly IPEndPoint Local;

		/// <summary>Endpoint distant utilisé par la connexion</summary>
		public readonly IPEndPoint Remote;

		/// <summary>PID du processus propriétaire de la connexion sur cette machine</summary>
		public readonly int OwnerPID;

		/// <summary>Créé un nouvel objet décrivant une connexion</summary>
		public SocketConnectionInfo(ProtocolType protocol, TcpState state, IPEndPoint local, IPEndPoint remote, int ownerPid)
		{
			this.Protocol = protocol;
			this.State = state;
			this.Local = local;
			this.Remote = remote;
			this.OwnerPID = ownerPid;
		}

		/// <summary>Retourne le processus propriétaire de cette connexion</summary>
		public Process GetOwnerProcess()
		{
			// Throws ArgumentException when no running process has this PID, for example after the
			// owner has exited.
			return Process.GetProcessById(this.OwnerPID);
		}

		/// <summary>Retourne le nom du processus propriétaire de cette connexion</summary>
		public string GetOwnerProcessName()
		{
			try
			{
				// Any non-fatal failure while looking up the process falls through to the PID
				// text.
				var process = this.GetOwnerProcess();
				if (process != null) return process.ProcessName;
			}
			catch(Exception e) when (!e.IsFatalError())
			{}
			// Fallback name built from the PID, e.g. "PID:4312".
			return "PID:" + this.OwnerPID.ToString();
		}
	}
}
