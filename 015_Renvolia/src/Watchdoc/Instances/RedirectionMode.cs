/*
 * Redirection choices; NONE is 0, the default for an unset value.
 */
namespace Renvolia.Watchdoc.Instances
{
	using Renvolia.WES;

	public enum RedirectionMode
	{
		NONE,
		AUTOJOBS,
		ALWAYSASK,
		ALWAYSJOBS,
		ALWAYSHOME,
		ALWAYSCOPY,
		ALWAYSSCAN,
		ALWAYSFAX,
	}
}
