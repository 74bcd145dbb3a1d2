/*
 * Three colour choices; Auto, listed first, is the zero default.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.API
{
	public enum ColorMode
	{
		Auto,
		Color,
		Monochrome
	}
}
