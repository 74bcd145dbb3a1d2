/*
 * Four direct printing modes; Unknown, listed first, is the zero default.
 */
using Renvolia;

namespace Renvolia.Watchdoc.SpoolMonitor.API.PrintAPI.V10.Protocol
{
	public enum DirectPrintingMode
	{
		Unknown,
		Raw,
		IPP,
		PrintApi
	}
}
