using Renvolia.WES.HP.SoapManagement;

namespace Renvolia.WES.HP.SoapManagement
{
	public static partial class HPSoapMessageParser
	{
	}
}
