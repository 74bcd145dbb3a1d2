/*
 * Four transfer protocols; FTP, listed first, is the zero default.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.WES.Sharp
{
	public enum OsaTransfert
	{
		FTP,
		HTTP,
		SMB,
		EMAIL
	}
}
