/*
 * Levels a profile may apply at; unset values read as Unknown.
 */
namespace Renvolia.Watchdoc.Profiles
{
	public enum ProfileScope
	{
		Unknown,
		Queue,
		Group,
		Server,
		Domain,
	}
}
