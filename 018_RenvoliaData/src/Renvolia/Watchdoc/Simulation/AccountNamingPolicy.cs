/*
 * Lists account naming policies; LastAll is zero and each following member adds one.
 */
namespace Renvolia.Watchdoc.Simulation
{
	public enum AccountNamingPolicy
	{
		LastAll = 0,
		FirstOneLastAll,
		LastAllFirstOne,
		FirstAllLastAll,
	}
}
