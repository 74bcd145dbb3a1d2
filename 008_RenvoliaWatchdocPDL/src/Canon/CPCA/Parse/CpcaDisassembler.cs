/*
 * Writes a human-readable listing of a CPCA stream to a TextWriter by overriding the CpcaParser
 * callbacks. Each packet becomes one line, or several for multi-attribute packets, showing its
 * operation, its attribute and its value as a string, a number or a hex dump. Job, Binder and
 * Document operations are indented by nesting level. Send payload ranges are collected while
 * listing, and End joins them into a segmented stream, auto-detects the embedded language and
 * appends that language's own dump.
 */
using System;
using System.Globalization;
using System.IO;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL.Canon.CPCA.Parse;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.PDL.Canon.CPCA.Parse
{
	/// <summary>
	/// CPCA disassemble and dump
	/// </summary>
	public sealed class CpcaDisassembler : CpcaParser
	{
		private readonly TextWriter m_output;
		/// <summary>
		/// Filled by ProcessCpcaCommand with each Send payload range; a non-empty list at End means
		/// there is an embedded stream to dump.
		/// </summary>
		private readonly FileSegmentList m_segments = new FileSegmentList();

		public CpcaDisassembler(TextWriter output)
		{
			if (output == null) throw new ArgumentNullException("output");
			m_output = output;
		}

		public override bool Start(BufferedBinaryStream stream)
		{
			m_output.WriteLine("# Start of CPCA Stream at 0x{0:X} (Real 0x{1:X})", stream.Position, stream.RealPosition);
			m_output.WriteLine("# Warning: Stream position in CPCA virtual streams differ from actual file position!");
			return true;
		}

		public override bool End(BufferedBinaryStream stream)
		{
			m_output.WriteLine("# End of CPCA Stream at 0x{0:X} (Real 0x{1:X})", stream.Position, stream.RealPosition);

			if (m_segments.Count > 0L)
			{
				m_output.WriteLine("# Start of Embedded Stream");

				long pos = stream.Position;
				try
				{
					// Setting up the segment list
					stream.SetSegmentList(m_segments);

					// Detect embedded file format
					ILanguageParser lang = LanguageFactory.AutoDetect(stream);

					// With no matching parser the error is written but End still returns true;
					// with a match, that parser's Dump result becomes the result.
					if (lang == null)
					{
						m_output.WriteLine("# ERROR: no valid parser found!");
					}
					else
					{
						m_output.WriteLine("# Branching from CPCA to {0} at 0x{1:X} (Real 0x{2:X})", lang.LanguageClass, stream.Position, stream.RealPosition);

						return lang.Dump(stream, m_output);
					}

				}
				finally
				{
					// This runs whether or not the embedded dump throws, so the stream returns to
					// the end of the CPCA packets and the closing marker is always written.
					stream.IsSegmented = false;
					stream.Seek(pos, SeekOrigin.Begin);
					m_output.WriteLine("# End of Embedded Stream");
				}
			}

			return true;
		}

		public static string FormatAttribute(CpcaAttributeId attribute)
		{
			// An Unknown or zero id gives an empty string and a named id gives its quoted name.
			// Anything else gives a four-digit hex code, for example 0x12AB.
			if (attribute == CpcaAttributeId.Unknown || ((ushort) attribute) == 0) return string.Empty;
			if (Enum.IsDefined(typeof(CpcaAttributeId), attribute))
			{
				return "\"" + attribute.ToString() + "\"";
			}
			return "0x" + ((ushort)attribute).ToString("X04", CultureInfo.InvariantCulture);
		}

		public static string FormatOperation(CpcaOperationId operation)
		{
			// Uses the same scheme without quotes and without an empty case.
			if (Enum.IsDefined(typeof(CpcaOperationId), operation))
			{
				return operation.ToString();
			}
			return "0x" + ((ushort)operation).ToString("X04", CultureInfo.InvariantCulture);
		}

		public override bool ProcessCpcaCommand(CpcaPacket command, long position)
		{
			if (command.Operation == CpcaOperationId.Send)
			{
				// Offset 21 past the marker is where the payload begins in the file: 20 header
				// bytes plus the channel byte.
				m_output.WriteLine("    Send => {{ {0} bytes }} at offset 0x{1:x}", command.Length, position + 21);

				m_segments.Add(position + 21, command.Length);

				return true;
			}

			// Leading spaces follow the nesting Job, Binder, Document. Start and End use 0, 1 or 2
			// spaces, and each Set uses one more. ReadCpcaPacket always gives Set packets exactly
			// one attribute, so index 0 exists.
			switch (command.Operation)
			{
				case CpcaOperationId.JobStart: m_output.Write("Job.Start() => "); break;
				case CpcaOperationId.JobStart2: m_output.Write("Job.Start2() => "); break;
				case CpcaOperationId.SetJob: m_output.Write(" Job[" + FormatAttribute(command.Attributes[0].Id) + "] = "); break;
				case CpcaOperationId.JobEnd: m_output.Write("Job.End() => "); break;
				case CpcaOperationId.BinderStart: m_output.Write(" Binder.Start() => "); break;
				case CpcaOperationId.SetBinder: m_output.Write("  Binder[" + FormatAttribute(command.Attributes[0].Id) + "] = "); break;
				case CpcaOperationId.BinderEnd: m_output.Write(" Binder.End() => "); break;
				case CpcaOperationId.DocumentStart: m_output.Write("  Document.Start() => "); break;
				case CpcaOperationId.SetDocument: m_output.Write("   Document[" + FormatAttribute(command.Attributes[0].Id) + "] = "); break;
				case CpcaOperationId.DocumentEnd: m_output.Write("  Document.End() => "); break;
				default:
					// Packets of other operations may have no attributes at all, so the attribute
					// suffix is only added when one exists.
					string attr = (command.Attributes == null || command.Attributes.Length == 0) ? string.Empty : "-" + FormatAttribute(command.Attributes[0].Id);
					m_output.Write("<" + FormatOperation(command.Operation) + attr + "> => ");
					break;
			}

			// Data stays null for packets whose length field was zero.
			if (command.Data == null)
			{
				m_output.WriteLine("<null>");
			}
			else
			{
				// For Set packets Length includes the two id bytes, so a Set with an empty value
				// prints only those two bytes here.
				if (command.Length == 1)
				{
					m_output.WriteLine("0x{0:X02}", command.Data[0]);
				}
				else if (command.Length == 2)
				{
					m_output.WriteLine("0x{0:X02}{1:X02}", command.Data[0], command.Data[1]);
				}
				else if (command.Attributes == null || command.Attributes.Length == 0)
				{
					m_output.WriteLine("[" + command.Length.ToString(CultureInfo.InvariantCulture) + "] { " + KTL.HexEncode(command.Data, 0, command.Length, 0, " ", null) + " }");
				}
				else if (command.Attributes.Length == 1)
				{
					DumpAttributeValue(m_output, command.Attributes[0]);
				}
				else
				{
					m_output.WriteLine(String.Format("{0} attributes", command.Attributes.Length));
					foreach (var attr in command.Attributes)
					{
						m_output.Write("  - [{0}] = ", attr.Id);
						DumpAttributeValue(m_output, attr);
					}
				}
			}

			return true;
		}

		private static void DumpAttributeValue(TextWriter output, CpcaAttribute attr)
		{
			// The submission time needs at least 8 bytes and is shown as two raw big-endian 32-bit
			// words, not decoded.
			if (attr.Id == CpcaAttributeId.JobSubmissionTimeOnClient && attr.Data.Array != null && attr.Data.Count >= 8)
			{
				output.WriteLine("Date=0x{0:X08}, Time=0x{1:X08}", attr.Data.Array.ToUInt32BE(attr.Data.Offset), attr.Data.Array.ToUInt32BE(attr.Data.Offset + 4));
				return;
			}
			// Otherwise the value prints as a string if TryDecodeAsString accepts it. Failing
			// that, 1-, 2- and 4-byte values print as hex plus decimal, and any other size prints
			// as a counted hex dump.
			string chaine = TryDecodeAsString(attr);
			if (chaine != null)
			{
				output.WriteLine("\"{0}\"", chaine);
			} 
			else if (attr.Data.Count == 1)
			{
				output.WriteLine("0x{0:X02} ({0})", attr.Data.Array[attr.Data.Offset]);
			}
			else if (attr.Data.Count == 2)
			{
				output.WriteLine("0x{0:X04} ({0})", attr.Data.Array.ToInt16BE(attr.Data.Offset));
			}
			else if (attr.Data.Count == 4)
			{
				output.WriteLine("0x{0:X08} ({0})", attr.Data.Array.ToInt32BE(attr.Data.Offset));
			}
			else
			{
				output.WriteLine("({0}) [ {1} ]", attr.Data.Count, KTL.HexEncode(attr.Data.Array, attr.Data.Offset, attr.Data.Count, 0, " ", null));
			}
		}

		private static string TryDecodeAsString(CpcaAttribute attr)
		{
			var data = attr.Data;

			// The five name attributes are always treated as strings.
			bool isString = attr.Id == CpcaAttributeId.JobName ||
				attr.Id == CpcaAttributeId.JobDetailName ||
				attr.Id == CpcaAttributeId.JobOwnerDomain ||
				attr.Id == CpcaAttributeId.JobOwner ||
				attr.Id == CpcaAttributeId.BinderName;
			// Any other attribute qualifies only when it has more than 3 bytes, the length byte
			// equals exactly Count - 3, and the code set is 3, 4, 5 or 0x11. For example, 8 bytes
			// starting 00 03 05 pass.
			if (!isString && attr.Data.Count > 3)
			{
				int codeset = data.Array.ToInt16BE(data.Offset);
				int declength = data.Array[data.Offset + 2];
				if (declength == attr.Data.Count - 3)
				{
					// these set up a string!
					if (codeset == 0x03 || codeset == 0x04 || codeset == 0x05 || codeset == 0x11)
					{
						isString = true;
					}
				}
			}
			// Null tells DumpAttributeValue to fall back to numeric or hex output.
			if (!isString) return null;

			// string!
			return ReadString8CodeSet(attr.Data);
		}
	}

}
