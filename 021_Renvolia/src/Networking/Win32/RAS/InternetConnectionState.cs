/*
 * Flag bits that InternetGetConnectedState writes into its out value; several can be set together.
 */
namespace Renvolia.Networking.Win32.RAS
{
	using System;

	/// <summary>Flags of InternetGetConnectedState (wininet.h)</summary>
	[Flags]
	internal enum InternetConnectionState
	{
		INTERNET_CONNECTION_LAN = 0x02,
		INTERNET_CONNECTION_OFFLINE = 0x20,
	}
}
