/*
 * Plain property holders for a SOAP command, its message builder and an attachment with id,
 * content type, bytes and a base64 flag.
 */
using Renvolia.Web.Soap;

namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	public class OpenPlatformSoapCommand
	{
		public string CommandName { get; set; }
		public string FullNamespace { get; set; }
		public SoapMessageBuilder SoapMessageBuilder { get; set; }
		public SoapAttachement Attachement { get; set; }
	}

	public class SoapAttachement
	{
		public string ContentId { get; set; }
		public string ContentType { get; set; }
		public byte[] Content { get; set; }
		public bool IsBase64 { get; set; }
	}
}
