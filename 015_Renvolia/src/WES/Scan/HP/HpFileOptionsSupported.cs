/*
 * Reads the scanner's GetFileOptionsProfile SOAP response into lists of the file options it
 * accepts. The abstract base supplies three XPath parsers that turn each matched node's text into
 * an enum, an int or a bool. They log a warning for text they cannot convert and skip it, and they
 * return an empty list, never null, when nothing matches. HpFileOptionsSupported.ParseFrom checks
 * the request outcome, finds the result node and fills its lists through those parsers. ToString
 * renders the result as a multi-line summary.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using System.Text;
using System.Xml;
using System.Web;
using Renvolia.Web.Soap;
using Renvolia.WES.HP.SoapManagement;
using System.Collections.Generic;

namespace Renvolia.WES.Scan.HP
{
	public abstract class HpOptionsSupported
	{
		/// <summary>
		/// Warning sink shared by all parsers; every warning call is guarded by IsWarning, so the
		/// message string is built only when it will be written.
		/// </summary>
		static readonly SiouxSink Sioux = new("SCAN", nameof(HpOptionsSupported));

		/// <summary>
		/// Matching is case-sensitive because no ignoreCase flag is passed, and numeric text also
		/// parses, even to a number that no member defines.
		/// </summary>
		protected static List<T> ParseEnumValues<T>(XmlNode resultNode, string xpath, XmlNamespaceManager ns)
			where T : struct, System.Enum
		{
			Contract.NotNull(resultNode);
			Contract.NotNullOrEmpty(xpath);
			Contract.NotNull(ns);

			var nodes = resultNode.SelectNodes(xpath, ns);
			if (nodes == null || nodes.Count == 0)
			{
				return [ ];
			}

			var result = new List<T>(nodes.Count);
			foreach (XmlNode node in nodes)
			{
				string nodeValue = node.InnerText;
				if (!System.Enum.TryParse(nodeValue, out T value))
				{
					if (Sioux.IsWarning) Sioux.Warning($"received unsupported value for {xpath} : {nodeValue}");
					continue;
				}

				result.Add(value);
			}

			return result;
		}

		/// <summary>
		/// Sorts the caller's list in place and returns its first and last elements, e.g. [300, 75,
		/// 150] gives (75, 300); the list must hold at least one value, and a -1 from
		/// ParseNumericValues always becomes the minimum.
		/// </summary>
		protected static (int Min, int Max) ParseMinMax(List<int> vals)
		{
			vals.Sort();
			return (vals[0], vals[vals.Count - 1]);
		}

		/// <summary>
		/// Returns one int per convertible node, so the list can be shorter than the number of
		/// matched nodes.
		/// </summary>
		protected static List<int> ParseNumericValues(XmlNode resultNode, string xpath, XmlNamespaceManager ns)
		{
			Contract.NotNull(resultNode);
			Contract.NotNullOrEmpty(xpath);
			Contract.NotNull(ns);

			var nodes = resultNode.SelectNodes(xpath, ns);
			if (nodes == null || nodes.Count == 0)
			{
				return [ ];
			}

			var result = new List<int>(nodes.Count);
			foreach (XmlNode node in nodes)
			{
				string nodeValue = node.InnerText;
				// The comparison ignores case, so "notapplicable" also becomes -1.
				if (string.Equals(nodeValue, "NotApplicable", System.StringComparison.OrdinalIgnoreCase))
				{
					result.Add(-1); // HP use not applicable flag to flag an autoselect option
					continue;
				}

				string substr = nodeValue.Length >= 5 ? nodeValue.Substring(5) : string.Empty; //this is to remove 'Level' prefix

				// The first five characters are dropped whatever they are: "Level3" yields 3,
				// while "Lvl3" is too short, leaves an empty string and is logged and skipped.
				if (!int.TryParse(substr, out int value))
				{
					if (Sioux.IsWarning) Sioux.Warning("Received unexpected " + xpath + " value : " + nodeValue);
					continue;
				}

				result.Add(value);
			}

			return result;
		}

		/// <summary>
		/// Accepts only "on" and "off", in any case; anything else, "true" included, is logged and
		/// left out, so the result can hold fewer entries than matched nodes.
		/// </summary>
		protected static List<bool> ParseBoolValues(XmlNode resultNode, string xpath, XmlNamespaceManager ns)
		{
			Contract.NotNull(resultNode);
			Contract.NotNullOrEmpty(xpath);
			Contract.NotNull(ns);

			var nodes = resultNode.SelectNodes(xpath, ns);
			if (nodes == null || nodes.Count == 0)
			{
				return [ ];
			}

			var result = new List<bool>(nodes.Count);
			foreach (XmlNode node in nodes)
			{
				string nodeValue = node.InnerText;
				if (string.Equals(nodeValue, "on", System.StringComparison.OrdinalIgnoreCase))
				{
					result.Add(true);
					continue;
				}
				if (string.Equals(nodeValue, "off", System.StringComparison.OrdinalIgnoreCase))
				{
					result.Add(false);
					continue;
				}

				if (Sioux.IsWarning) Sioux.Warning("received unexpected " + xpath + " : " + nodeValue);
			}

			return result;
		}
	}

	/// <summary>
	/// ParseFrom always fills the four lists, empty rather than null, but an instance made with the
	/// public default constructor keeps them null, which is why ToString tests each list for null.
	/// </summary>
	public class HpFileOptionsSupported : HpOptionsSupported
	{

		public FileType Type { get; private set; }
		public ScanColorMode ColorMode { get; private set; }

		public List<OcrLanguage> OcrLanguagesSupported { get; private set; }
		public List<CompressionMode> PdfCompressionModesSupported { get; private set; }
		public List<TiffCompressionMode> TiffCompressionModesSupported { get; private set; }
		public List<CompressionMode> XpsCompressionModesSupported { get; private set; }

		public bool PdfEncryptionSupported { get; private set; }

		public static HpFileOptionsSupported ParseFrom(SoapRequest req, bool required = false)
		{
			// A failed or faulted request, or one without a result message, yields null unless
			// required is set; then the request's ErrorBox, when present, is asked to Throw first,
			// and the InvalidOperationException with code and status follows if that call returns.
			if (req.HasFailed || req.HasFaulted || req.ResultMessage is null)
			{
				if (required)
				{
					req.ErrorBox?.Throw();
					throw new System.InvalidOperationException($"Cannot parse FileOptionSupported from failed request: {req.Code}|{req.Status}");
				}
				return null;
			}

			// Every lookup passes the OXPdNamespaces table so the scan: prefix in the XPath can be
			// resolved.
			var resultNode = req.ResultMessage.BodyNode.SelectSingleNode("scan:GetFileOptionsProfileResponse/scan:GetFileOptionsProfileResult", HPSoapMessageBuilder.OXPdNamespaces);
			if (resultNode == null)
			{
				if (required)
				{
					throw new System.InvalidOperationException("Cannot parse GetFileOptionsProfileResult, result node not found...");
				}
				return null;
			}
			var opts = new HpFileOptionsSupported();

			var encrypSupported = resultNode.SelectSingleNode("scan:isPdfEncryptionPasswordSupported", HPSoapMessageBuilder.OXPdNamespaces);
			// Only the exact text "true" counts; a missing node, "True" or "1" all leave
			// encryption unsupported.
			opts.PdfEncryptionSupported = encrypSupported != null && encrypSupported.InnerText == "true";

			opts.OcrLanguagesSupported = ParseEnumValues<OcrLanguage>(resultNode, "scan:ocrLanguages/scan:OcrLanguage", HPSoapMessageBuilder.OXPdNamespaces);
			opts.PdfCompressionModesSupported = ParseEnumValues<CompressionMode>(resultNode, "scan:pdfCompressionModes/scan:PdfCompressionMode", HPSoapMessageBuilder.OXPdNamespaces);
			opts.TiffCompressionModesSupported = ParseEnumValues<TiffCompressionMode>(resultNode, "scan:tiffCompressionModes/scan:TiffCompressionMode", HPSoapMessageBuilder.OXPdNamespaces);
			opts.XpsCompressionModesSupported = ParseEnumValues<CompressionMode>(resultNode, "scan:xpsCompressionModes/scan:XpsCompressionMode", HPSoapMessageBuilder.OXPdNamespaces);

			return opts;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendLine("Supported file options :");
			if (OcrLanguagesSupported != null && OcrLanguagesSupported.Count > 0)
			{
				sb.AppendLine("OcrLanguageSupported : " + string.Join<OcrLanguage>("|", OcrLanguagesSupported));
			}
			else
			{
				sb.AppendLine("No OcrLanguage supported");
			}
			sb.AppendLine($"Pdf encryption supported : {PdfEncryptionSupported}");
			if (PdfCompressionModesSupported != null && PdfCompressionModesSupported.Count > 0)
			{
				sb.AppendLine("PdfCompression supported : " + string.Join<CompressionMode>("|", PdfCompressionModesSupported));
			}
			else
			{
				sb.AppendLine("No PdfCompressionMode supported");
			}
			if (TiffCompressionModesSupported != null && TiffCompressionModesSupported.Count > 0)
			{
				sb.AppendLine("TiffCompressionMode supported : " + string.Join<TiffCompressionMode>("|", TiffCompressionModesSupported));
			}
			else
			{
				sb.AppendLine("No TIFF compression supported");
			}
			if (XpsCompressionModesSupported != null && XpsCompressionModesSupported.Count > 0)
			{
				sb.AppendLine("XpsCompressionModes supported : " + string.Join<CompressionMode>("|", XpsCompressionModesSupported));
			}
			else
			{
				sb.AppendLine("No XpsCompression mode supported");
			}

			return sb.ToString();
		}
	}
}
