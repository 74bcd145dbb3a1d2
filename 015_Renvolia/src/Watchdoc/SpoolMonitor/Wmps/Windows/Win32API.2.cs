namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows
{
	using System.Drawing.Printing;
	using System.Management;
	using System.Security.Cryptography;
	using Renvolia.Watchdoc.Core;
}
