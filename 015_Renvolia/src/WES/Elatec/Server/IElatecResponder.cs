/*
 * Contract for reacting to a card value read at a device identified by its IP.
 */
#pragma warning disable 1591

namespace Renvolia.WES.Elatec.Server
{
	using System.Threading.Tasks;

	public interface IElatecResponder
	{

		Task TryLoginCard(string deviceIp, string card, System.Threading.CancellationToken ct);

	}

}
#pragma warning restore 1591
