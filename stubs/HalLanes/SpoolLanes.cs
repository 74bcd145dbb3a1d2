// Stand-in for the HAL server's spool lanes: the connections that print clients and terminals open to
// the server, through which it sends HAL messages to the device at the other end (to inspect it, ...).
// Those lanes are devices and client programs that this machine does not have, and nothing in the
// program opens one: the server holds no lane, so every lane id is unknown, as for a client that is
// not connected. PrintApiController10.Map (015, DSP) asks it for the lane of the client it maps.
// It is compiled into Renvolia.csproj, in the namespaces that its callers name.

namespace Renvolia.Spooler
{
	using System.Threading.Tasks;
	using Renvolia.Watchdoc.HAL.Messages;

	/// <summary>Connection of a print client to the HAL server, that carries HAL messages to its device</summary>
	public interface ISpoolLane
	{
		/// <summary>Sends a message to the device of the lane, and returns its answer</summary>
		Task<IHalMessageResult> Execute(IHalMessage message);
	}

	/// <summary>HAL server, that holds the spool lanes of the connected print clients</summary>
	public sealed class HalServer
	{
		public static HalServer Instance { get; } = new HalServer();

		/// <summary>Lane of a connected client, or null when no such client is connected (none is, here)</summary>
		public ISpoolLane GetLaneById(string id) => null;
	}
}
