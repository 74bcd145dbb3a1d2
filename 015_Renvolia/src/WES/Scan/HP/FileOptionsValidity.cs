/*
 * Reads the validation codes a response node gives for each file option (OCR language, PDF, TIFF
 * and XPS compression, and PDF encryption password) and prints them as text. ParseFrom checks the
 * node and fills all five properties from "scan:fileOptions_<option>_validity" tags, looked up
 * with the OXPd namespace set and ValidationCode.Ignored as the default. DumpTo appends the stored
 * codes to a StringBuilder, one line each, in declaration order.
 */
using System.Text;
using System.Xml;
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES.HP.SoapManagement;

namespace Renvolia.WES.Scan.HP
{
	/// <summary>
	/// The properties are public get/set codes that start at default(ValidationCode) on a new
	/// instance.
	/// </summary>
	public class FileOptionsValidity
    {
        #region Properties
        /// <summary>
        /// Ocr Language
        /// ocr_language.
        /// </summary>
        public ValidationCode OcrLanguageValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Pdf Compression Mode
        /// pdf_compression_mode.
        /// </summary>
        public ValidationCode PdfCompressionModeValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Pdf Encryption Password
        /// pdf_encryption_password.
        /// </summary>
        public ValidationCode PdfEncryptionPasswordValidity
        {
            // Holds only the validation code for the password option, never a password value.
            get;
            set;
        }
        /// <summary>
        /// Tiff Compression Mode
        /// tiff_compression_mode.
        /// </summary>
        public ValidationCode TiffCompressionModeValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Xps Compression Mode
        /// xps_compression_mode.
        /// </summary>
        public ValidationCode XpsCompressionModeValidity
        {
            get;
            set;
        }
        #endregion
        /// <summary>
        /// ParseFrom
        /// </summary>
        /// <param name="node">XMLNode</param>
        /// <returns>FileOptionsValidity</returns>
        public static FileOptionsValidity ParseFrom(XmlNode node)
        {
            // Checks the node before the instance is created or any tag is read.
            Contract.NotNull(node, "node");
            FileOptionsValidity fileOptionsValidity = new FileOptionsValidity();
            // The five lookups share the node, namespace set and Ignored default. They are
            // independent, so their order does not matter.
            fileOptionsValidity.OcrLanguageValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:fileOptions_ocrLanguage_validity", ValidationCode.Ignored);
            fileOptionsValidity.PdfCompressionModeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:fileOptions_pdfCompressionMode_validity", ValidationCode.Ignored);
            fileOptionsValidity.PdfEncryptionPasswordValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:fileOptions_pdfEncryptionPassword_validity", ValidationCode.Ignored);
            fileOptionsValidity.TiffCompressionModeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:fileOptions_tiffCompressionMode_validity", ValidationCode.Ignored);
            fileOptionsValidity.XpsCompressionModeValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:fileOptions_xpsCompressionMode_validity", ValidationCode.Ignored);
            // Returns a new instance per call.
            return fileOptionsValidity;
        }
        /// <summary>
        /// DumpTo
        /// </summary>
        /// <param name="sb">Builder</param>
        public void DumpTo(StringBuilder sb)
        {
            Contract.NotNull(sb, "sb");
            // Appends a "FileOptionsValidity : " header and five tab-indented "Name : value" lines
            // after whatever sb already holds, with enum codes printed by name.
            sb
				.AppendLine("FileOptionsValidity : ")
				.AppendLine(string.Format("\tOcrLanguageValidity : {0}", this.OcrLanguageValidity))
				.AppendLine(string.Format("\tPdfCompressionModeValidity : {0}", this.PdfCompressionModeValidity))
				.AppendLine(string.Format("\tPdfEncryptionPasswordValidity : {0}", this.PdfEncryptionPasswordValidity))
				.AppendLine(string.Format("\tTiffCompressionModeValidity : {0}", this.TiffCompressionModeValidity))
				.AppendLine(string.Format("\tXpsCompressionModeValidity : {0}", this.XpsCompressionModeValidity))
				;
        }
    }
}
