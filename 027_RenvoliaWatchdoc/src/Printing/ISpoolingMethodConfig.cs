namespace Renvolia.Watchdoc.Printing
{
	using System;

	/// <summary>Settings of one spooling protocol of a queue (RAW, IPP, LPR, ...), compared with its own Equals</summary>
	public interface ISpoolingMethodConfig : IEquatable<ISpoolingMethodConfig>
	{
	}
}
