namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Flavour of an XPS document, told by the namespace of its root elements</summary>
	public enum XpsDocumentMode
	{
		Microsoft,
		OpenXps,
	}
}
