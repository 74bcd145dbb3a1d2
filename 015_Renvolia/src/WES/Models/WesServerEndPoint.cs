using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.WES.Models
{
	/// <summary>Description of a WES server end point</summary>
	[DebuggerDisplay("Address={" + nameof(Address) + "}")]
	public sealed class WesServerEndPoint
	{
		/// <summary>Address of the server</summary>
		public string Address { get; set; }
		public IList<WesServerPort> Ports { get; set; }
		public int Priority { get; set; }
	}

	/// <summary>
	/// Mutable struct: changing Port or Secure on an item read from Ports changes only a copy.
	/// </summary>
	public struct WesServerPort
	{
		public int Port;
		public bool Secure;

		public WesServerPort(int port, bool secure)
		{
			this.Port = port;
			this.Secure = secure;
		}
	}
}
