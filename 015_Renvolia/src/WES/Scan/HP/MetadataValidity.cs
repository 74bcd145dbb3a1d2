/*
 * Reads the validation codes a response node gives for the four metadata settings and prints them
 * as text. ParseFrom checks the node and fills each property from a
 * "scan:metadata_<setting>_validity" tag, looked up with the OXPd namespace set and
 * ValidationCode.Ignored as the default. DumpTo appends the stored codes to a StringBuilder in
 * declaration order.
 */
using System.Text;
using System.Xml;
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES.HP.SoapManagement;

namespace Renvolia.WES.Scan.HP
{
	/// <summary>
	/// The properties are public get/set codes, starting at default(ValidationCode) until assigned.
	/// </summary>
	public class MetadataValidity
    {
        /// <summary>
        /// File List Delimiter
        /// file_list_delimiter.
        /// </summary>
        public ValidationCode FileListDelimiterValidity
        {
            get;
            set;
        }
        /// <summary>
        /// File Name Base
        /// file_name_base.
        /// </summary>
        public ValidationCode FileNameBaseValidity
        {
            get;
            set;
        }
        /// <summary>
        /// File Name Extension
        /// file_name_extension.
        /// </summary>
        public ValidationCode FileNameExtensionValidity
        {
            get;
            set;
        }
        /// <summary>
        /// Format String
        /// format_string.
        /// </summary>
        public ValidationCode FormatStringValidity
        {
            get;
            set;
        }
        /// <summary>
        /// ParseFrom
        /// </summary>
        /// <param name="node">XMLNode</param>
        /// <returns>MetadataValidity</returns>
        public static MetadataValidity ParseFrom(XmlNode node)
        {
            // Checks the node before the instance is created or any tag is read.
            Contract.NotNull(node, "node");
            MetadataValidity metadataValidity = new MetadataValidity();
            metadataValidity.FileListDelimiterValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:metadata_fileListDelimiter_validity", ValidationCode.Ignored);
            metadataValidity.FileNameBaseValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:metadata_fileNameBase_validity", ValidationCode.Ignored);
            metadataValidity.FileNameExtensionValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:metadata_fileNameExtension_validity", ValidationCode.Ignored);
            metadataValidity.FormatStringValidity = Tools.KTL.GetTagEnum<ValidationCode>(node, HPSoapMessageBuilder.OXPdNamespaces, "scan:metadata_formatString_validity", ValidationCode.Ignored);
            // Returns a new instance per call. Nothing is kept between calls.
            return metadataValidity;
        }
        /// <summary>
        /// DumpTo
        /// </summary>
        /// <param name="sb">Builder</param>
        public void DumpTo(StringBuilder sb)
        {
            Contract.NotNull(sb, "sb");
            // Appends a "MetadataValidity : " header and four tab-indented lines after existing
            // content, for example "\tFormatStringValidity : Ignored".
            sb
				.AppendLine("MetadataValidity : ")
				.AppendLine(string.Format("\tFileListDelimiterValidity : {0}", this.FileListDelimiterValidity))
				.AppendLine(string.Format("\tFileNameBaseValidity : {0}", this.FileNameBaseValidity))
				.AppendLine(string.Format("\tFileNameExtensionValidity : {0}", this.FileNameExtensionValidity))
				.AppendLine(string.Format("\tFormatStringValidity : {0}", this.FormatStringValidity))
				;
        }
    }
}
