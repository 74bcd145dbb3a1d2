/*
 * Holds the optional per-format settings for a scan file and writes them as one XML element,
 * passing each child field a condition that is true only when that field has a value or, for the
 * password, is non-empty.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.WES.Scan.HP
{
	public class HpFileOptions
	{

		public OcrLanguage? OcrLanguage;
		public CompressionMode? PdfCompressionMode;
		public string PdfEcryptionPassword;
		public TiffCompressionMode? TiffCompressionMode;
		public CompressionMode? XpsCompressionMode;

		/// <summary>
		/// Nullable.ToString() returns an empty string when no value is set, so these value
		/// arguments evaluate without throwing even when their condition is false.
		/// </summary>
		public void SerializeTo(CrystalXmlBuilder builder, string rootNodeName = "fileOptions", string nsName = "scan")
		{
			builder.BeginElement(nsName + ":" + rootNodeName)
				.WriteFieldWhen(OcrLanguage.HasValue, nsName + ":ocrLanguage", OcrLanguage.ToString())
				.WriteFieldWhen(PdfCompressionMode.HasValue, nsName + ":pdfCompressionMode", PdfCompressionMode.ToString())
				.WriteFieldWhen(!string.IsNullOrEmpty(PdfEcryptionPassword), nsName + ":pdfEncryptionPassword", PdfEcryptionPassword)
				.WriteFieldWhen(TiffCompressionMode.HasValue, nsName + ":tiffCompressionMode", TiffCompressionMode.ToString())
				.WriteFieldWhen(XpsCompressionMode.HasValue, nsName + ":xpsCompressionMode", XpsCompressionMode.ToString())
				.EndElement(nsName + ":" + rootNodeName)
			;

		}
	}
}
