/*
 * Carries the optional file-naming metadata for a scan and writes it as one XML element, passing
 * each child a condition that is true only when that field is non-empty.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.WES.Scan.HP
{
	public class ScanMetadata
	{ 

		public string FileListDelimiter;
		public string FileNameBase;
		public string FileNameExtension;
		public string FormatString;

		/// <summary>
		/// Both the root name and the namespace prefix can be overridden; with the defaults the
		/// element is scan:metadata and each child is prefixed scan:.
		/// </summary>
		public void SerializeTo(CrystalXmlBuilder builder, string rootNodeName = "metadata", string nsName = "scan")
		{
			builder.BeginElement(nsName + ":" + rootNodeName)
				.WriteFieldWhen(!string.IsNullOrEmpty(FileListDelimiter), nsName + ":fileListDelimiter", FileListDelimiter)
				.WriteFieldWhen(!string.IsNullOrEmpty(FileNameBase), nsName + ":fileNameBase", FileNameBase)
				.WriteFieldWhen(!string.IsNullOrEmpty(FileNameExtension), nsName + ":fileNameExtension", FileNameExtension)
				.WriteFieldWhen(!string.IsNullOrEmpty(FormatString), nsName + ":formatString", FormatString)
				.EndElement(nsName + ":" + rootNodeName)
			;

		}
	}
}
