/*
 * String keys for the rights a template may define, used as the keys of a Persona's rights.
 */
namespace Renvolia.Watchdoc.Profiles
{
	/// <summary>Liste des droits gérés par un Template</summary>
	public static class Rights
	{
		/// <summary>
		/// In Profile.ComputeUserRights, once this right is denied, every later template key is
		/// denied as well.
		/// </summary>
		public static readonly string Access = "access";
		public static readonly string Admin = "admin";
		public static readonly string Color = "color";
		public static readonly string LargeFormat = "large";
		public static readonly string Print = "print";
		public static readonly string Copy = "copy";
		public static readonly string Scan = "scan";
		public static readonly string Fax = "fax";
		public static readonly string ScanToUsb = "scan2usb";
		public static readonly string UsbPrint = "printfromusb";
		public static readonly string Scan2Email = "scan2email";
		public static readonly string Scan2Smb = "scan2smb";
	}
}
