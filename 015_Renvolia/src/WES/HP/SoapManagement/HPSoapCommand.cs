using Renvolia.Web.Soap;

namespace Renvolia.WES.HP.SoapManagement
{
	/// <summary>
	/// A SOAP command to send to an HP device: the operation's name, the path of the device's
	/// service it goes to, and the builder of its message.
	/// </summary>
	public class HPSoapCommand
	{
		public string CommandName { get; set; }
		public string UrlPath { get; set; }
		public SoapMessageBuilder SoapMessageBuilder { get; set; }
	}
}
