/*
 * Preferences record for one OSA queue, saved and loaded whole by OsaJsonDb. The ACL and limits
 * XML are kept as strings and are parsed into nodes each time they are read.
 */
using System.Xml;

namespace Renvolia.WES.Sharp
{
	public class OsaPreferences
	{
		public NodaTime.Instant Date { get; set; }

		public string IP { get; set; }

		public string Login { get; set; }

		public string Password { get; set; }

		public int Port { get; set; }

		public string Path { get; set; }

		public string ProtocolVersion { get; set; }

		public bool HIDModeEnabled { get; set; }

		public string ACLNodeStr { get; set; }

		public string LimitsNodeStr { get; set; }

		public string UISessionId { get; set; }

		public XmlNode ACLNode
		{
			get
			{
				// Each read parses the string into a new XmlDocument, so edits to the returned
				// node never reach ACLNodeStr. Malformed XML makes LoadXml throw.
				if (string.IsNullOrEmpty(ACLNodeStr))
				    return null;
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(ACLNodeStr);
				return xmlDoc.DocumentElement;
			}
		}

		public XmlNode LimitsNode
		{
			get
			{
				// Null or empty gives null; otherwise this is parsed on every read, like ACLNode.
				if (string.IsNullOrEmpty(LimitsNodeStr))
					return null;
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(LimitsNodeStr);
				return xmlDoc.DocumentElement;
			}
		}
	}
}
