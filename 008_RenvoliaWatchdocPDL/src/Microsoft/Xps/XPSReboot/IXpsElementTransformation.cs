namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Change that a classifier rule applies to the parts it concerns, on their DOM or on their stream</summary>
	public interface IXpsElementTransformation
	{
		bool IsDOMBased { get; }
		bool IsStreamBased { get; }
	}
}
