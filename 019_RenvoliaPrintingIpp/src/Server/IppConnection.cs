#nullable enable

namespace Renvolia.Printing.Ipp.Server
{
	using System.Diagnostics;
	using System.Net;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Networking;
	using Renvolia.Serialization.Json;
	using Renvolia.Web.Hosting;

	[DebuggerDisplay("Id={" + nameof(Id) + "}, Remote={" + nameof(RemotePeer) + "}, Local={" + nameof(LocalPeer) + "}")]
	public sealed class IppConnection
	{
		/// <summary>
		/// The middleware creates one per IPP request, copying the HTTP connection's id and both
		/// endpoints at that moment.
		/// </summary>
		public IppConnection(string id, EndPoint localPeer, EndPoint remotePeer)
		{
			this.Id = id;
			this.LocalPeer = localPeer;
			this.RemotePeer = remotePeer;
		}

		/// <summary>ID unique de cette connexion</summary>
		public string Id { get; }

		/// <summary>Adresse locale du peer sur cette connexion</summary>
		public EndPoint LocalPeer { get; }
		
		/// <summary>Adresse du client de cette connexion</summary>
		public EndPoint RemotePeer { get; }

	}


}
