namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Element that writes itself through an IXpsSerializer</summary>
	public interface IXpsElementDataSerializer
	{
		void Serialize(IXpsSerializer xpsSerialiser);
	}
}
