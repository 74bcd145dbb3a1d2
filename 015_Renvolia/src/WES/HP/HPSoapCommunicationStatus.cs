/*
 * Result codes for SOAP communication with an HP device; zero is Unknown.
 */
#pragma warning disable 1591

namespace Renvolia.WES.HP
{
	public enum HPSoapCommunicationStatus
	{
		Unknown = 0,
		Ok = 1,
		WrongPort = 2,
		WrongAdminLoginAndOrAdminPassword = 3,
	}

}

#pragma warning restore 1591
