/*
 * Reads and writes the text form of a license key. Encoding prefixes a line-wrapped base64 PKCS#12
 * payload with '#' comment lines that describe the certificate and its attributes. Decoding drops
 * every '#' line and joins the remaining lines back into bytes. SaveToWLK and LoadFromWLK wrap
 * these two with file I/O and PKCS12 construction.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security.Certificates;
using Renvolia.Serialization.Json;
using Mono.Security.X509;

namespace Renvolia.Licensing.CBSLL
{
	public static class WLKHelper
	{
		public static string EncodeWLK(byte[] data, X509Certificate2 certificate, JsonObject attributes)
		{
			Contract.NotNull(data);
			Contract.NotNull(certificate);
			Contract.NotNull(attributes);

			var output = new StringBuilder();

			output.AppendLine("# " + Oem.Watchdoc.Name + " License Key v1.0");
			output.Append("# Serial Number: ").AppendLine(certificate.SerialNumber);
			output.Append("# Thumbprint : ").AppendLine(certificate.Thumbprint);
			output.Append("# Server: ").AppendLine(certificate.Subject);
			output.Append("# Issuer: ").AppendLine(certificate.Issuer);
			output.Append("# Generated: ").AppendLine(certificate.NotBefore.ToUniversalTime().ToString("R"));
			// A NotAfter that expands to DateTime.MaxValue means no expiry, so the Valid Until
			// line is written only for a finite date.
			if (CertificateHelper.ExpandDateTime(certificate.NotAfter) < DateTime.MaxValue)
			{
				output.Append("# Valid Until: ").AppendLine(certificate.NotAfter.ToUniversalTime().ToString("R"));
			}
			output.Append("# Attributes: ").AppendLine(attributes.ToJson(CrystalJsonSettings.JsonCompact.WithoutNullMembers()));

			output.AppendLine("# BEGIN LICENSE");
			// InsertLineBreaks wraps the base64 text every 76 characters, and DecodeWLK trims and
			// concatenates those lines again.
			output.AppendLine(Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks));
			output.AppendLine("# END LICENSE");

			return output.ToString();
		}

		public static byte[] DecodeWLK(string text)
		{
			// Normalising CRLF first lets a single split on '\n' handle both line-ending styles,
			// and the Trim below removes any other stray whitespace.
			var lines = text.Replace("\r\n", "\n").Split('\n');

			var payload = new StringBuilder();
			foreach (var line0 in lines)
			{
				var line = line0;
				if (line == null || line.Length == 0) continue;
				line = line.Trim();
				if (line.Length == 0) continue;
				// Header lines, including the BEGIN and END markers, start with '#' and are
				// skipped, so the payload is just the concatenated base64 lines.
				if (line[0] == '#') continue;
				payload.Append(line);
			}

			if (payload.Length == 0)
			{
				throw new FormatException("Specified text does not contain a WLK serial");
			}

			// A payload that does not start with 'M' is rejected before base64 decoding, which can
			// itself still throw FormatException.
			if (payload[0] != 'M')
			{
				throw new FormatException("Specified text does not appear to contain a valid WLK serial");
			}

			var data = Convert.FromBase64String(payload.ToString());

			return data;
		}

		public static void SaveToWLK(string path, PKCS12 p12, X509Certificate2 certificate, JsonObject attributes)
		{
			if (path == null) throw new ArgumentNullException("path");
			if (p12 == null) throw new ArgumentNullException("p12");
			if (certificate == null) throw new ArgumentNullException(nameof(certificate));

			string text;

			text = EncodeWLK(p12.GetBytes(), certificate, attributes);

			using (var writer = File.CreateText(path))
			{
				writer.Write(text);
			}
		}

		public static PKCS12 LoadFromWLK(string path, string password)
		{
			string text;
			using (var reader = File.OpenText(path))
			{
				text = reader.ReadToEnd();
			}

			var blob = DecodeWLK(text);
			return new PKCS12(blob, password);
		}

	}
}
