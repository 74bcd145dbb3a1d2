/*
 * Holds the settings for one scan job and writes them as a config-data block into a SOAP message,
 * together with plain holders for HTTP and e-mail delivery targets and a set of scanner property
 * names. SerializeTo walks the object once, writing nested complex elements whose sys-name
 * attribute names each group, and property elements for each value. The object must be filled
 * before serialization: Settings, and when e-mail is used its To, Cc and Bcc lists, are
 * enumerated, so none of them may be null.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using Renvolia.Web.Soap;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Sharp
{

	#region Messages

	public class OsaScanSettings
	{
		public string JobId { get; set; }
		public JsonObject Settings { get; set; }
		public bool CustomizeNextScanDialog { get; set; }
		public OsaTransfert TransfertProtocol { get; set; }
		public string FileName { get; set; }
		public HttpDestinationSettings HttpDestination { get; set; }
		public EmailDestinationSettings EmailDestinationSettings { get; set; }

		/// <summary>
		/// Writes config-data, then a scanner complex holding one property per Settings entry, a
		/// custom/message complex with next-scan-dialog, and a delivery-info complex with
		/// transfer-protocol, file-name and at most one destination block.
		/// </summary>
		public void SerializeTo(SoapMessageBuilder builder)
		{
			builder.Body.BeginElement("config-data").BeginElementWithAttribute("complex", "sys-name", "scanner");
			// Each Settings key becomes the sys-name, and its value is written through ToString().
			foreach (var value in Settings)
			{
				builder.Body.WriteFieldWithAttribute("property", "sys-name", value.Key, value.Value.ToString());
			}
			// The boolean is written lower-case, so true appears as true rather than True.
			builder.Body.BeginElementWithAttribute("complex", "sys-name", "custom").BeginElementWithAttribute("complex", "sys-name", "message")
				.WriteFieldWithAttribute("property", "sys-name", "next-scan-dialog", CustomizeNextScanDialog.ToString().ToLowerInvariant())
				.EndElement("complex")
				.EndElement("complex");
			builder.Body.BeginElementWithAttribute("complex", "sys-name", "delivery-info")
				.WriteFieldWithAttribute("property", "sys-name", "transfer-protocol", TransfertProtocol.ToString())
				.WriteFieldWithAttribute("property", "sys-name", "file-name", FileName);

			// Only one destination is written: HTTP takes precedence, and e-mail settings are used
			// only when HttpDestination is null. With neither set, delivery-info holds just the
			// protocol and file name.
			if (HttpDestination != null)
			{
				builder.Body.BeginElementWithAttribute("complex", "sys-name", "http-destination")
					.WriteFieldWithAttribute("property", "sys-name", "url", HttpDestination.Url)
					.WriteFieldWithAttribute("property", "sys-name", "method", HttpDestination.Method)
					.EndElement("complex");
			}
			else if (EmailDestinationSettings != null)
			{
				builder.Body.BeginElementWithAttribute("complex", "sys-name", "email-destination");
				// Each address gets its own to, cc or bcc property, in list order; an empty list
				// writes none.
				foreach (string name in EmailDestinationSettings.To)
				{
					builder.Body.WriteFieldWithAttribute("property", "sys-name", "to", name);
				}
				foreach (string name in EmailDestinationSettings.Cc)
				{
					builder.Body.WriteFieldWithAttribute("property", "sys-name", "cc", name);
				}
				foreach (string name in EmailDestinationSettings.Bcc)
				{
					builder.Body.WriteFieldWithAttribute("property", "sys-name", "bcc", name);
				}
				builder.Body.WriteFieldWithAttribute("property", "sys-name", "subject", EmailDestinationSettings.Subject);
				builder.Body.WriteFieldWithAttribute("property", "sys-name", "body", EmailDestinationSettings.Body);
				builder.Body.EndElement("complex");
			}
			// Closes delivery-info; the next line closes the scanner complex and then config-data.
			builder.Body.EndElement("complex");
			builder.Body.EndElement("complex").EndElement("config-data");
		}
	}

	public class HttpDestinationSettings
	{
		public string Url { get; set; }
		public string Method { get; set; }
	}

	public class EmailDestinationSettings
	{
		public List<string> To { get; set; }
		public List<string> Cc { get; set; }
		public List<string> Bcc { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
	}

	#endregion Messages

	/// <summary>
	/// Scanner property names in the lower-case hyphenated form used as sys-name values;
	/// NextScanDialog equals the name SerializeTo writes under custom/message.
	/// </summary>
	public static class OsaScanTokens
	{
		public static readonly string ColorMode = "color-mode";
		public static readonly string OriginalSource = "original-source";
		public static readonly string OriginalSize = "original-size";
		public static readonly string SendSize = "send-size";
		public static readonly string Resolution = "resolution";
		public static readonly string ExposureMode = "exposure-mode";
		public static readonly string MoireReduction = "moire-reduction";
		public static readonly string ExposureLevel = "exposure-level";
		public static readonly string DuplexMode = "duplex-mode";
		public static readonly string DuplexDir = "duplex-dir";
		public static readonly string Compression = "compression";
		public static readonly string CompressionRatio = "compression-ratio";
		public static readonly string Rotation = "rotation";
		public static readonly string FileFormat = "file-format";
		public static readonly string PdfPassword = "pdf-password";
		public static readonly string Preview = "preview";
		public static readonly string SpecialMode = "special-mode";
		public static readonly string BusinessCardLanguage = "business-card-language";
		public static readonly string BusinessCardFormat = "business-card-format";
		public static readonly string SendBusinessCardImage = "send-business-card-image";
		public static readonly string ExtractBusinessCardFilename = "extract-business-card-filename";
		public static readonly string PagePerFile = "pages-per-file";
		public static readonly string UseOcr = "use-ocr";
		public static readonly string OcrLanguage = "ocr-language";
		public static readonly string OcrOutputFont = "ocr-output-font";
		public static readonly string CorrectImageRotation = "correct-image-rotation";
		public static readonly string ExtractFilename = "extract-filename";
		public static readonly string OcrAccuracy = "ocr-accuracy";
		public static readonly string NextScanDialog = "next-scan-dialog";

	}
}
