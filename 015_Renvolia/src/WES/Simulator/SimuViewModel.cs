/*
 * View model whose single field carries the login URL that Simu() builds.
 */
namespace Renvolia.WES.Simulator
{
	public class SimuViewModel
	{
		public string SimulatorUrl;
	}

}
