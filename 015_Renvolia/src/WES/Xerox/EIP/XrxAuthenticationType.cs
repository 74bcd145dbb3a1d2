namespace Renvolia.WES.Xerox.EIP
{
	/// <summary>How a Xerox device authenticated the user that an AccessAllowed answer names, written by its member name.</summary>
	public enum XrxAuthenticationType
	{
		xeLDAP
	}
}
