namespace Renvolia.WES.Epson.Hello
{
	/// <summary>Access control of an Epson device, sent as its number in AccessControlSettings.AccessControlBasic</summary>
	public enum EnhancedSecurityKeyOffvalue
	{
		AccessControlBasicByNone,
		AccessControlBasicByPassWord
	}
}
