/*
 * Fills a JobDocument from a CPCA stream by overriding the CpcaParser callbacks. Start records the
 * header position and checks the header bytes. ProcessCpcaCommand turns attribute packets into
 * title, user, station, colour, copies, duplex, paper and toner-saving settings, and remembers
 * where each Send payload lies. End joins those payloads into one segmented stream, auto-detects
 * the embedded language and lets its parser keep analysing into the same document. PJL found in
 * place of a packet is handed to the PJL parser, and every error goes to the document's parse
 * error list tagged "CPCA".
 */
using System;
using Renvolia.Diagnostics;
using Renvolia.IO;
using Renvolia.Tools;
using Renvolia.Watchdoc.PDL.Canon.CPCA.Parse;

namespace Renvolia.Watchdoc.PDL.Canon.CPCA
{

	/// <summary>
	/// Canon Proprietary Command Architecture
	/// </summary>
	public sealed class CpcaMetaExtractor : CpcaParser
	{

		#region | Private Fields |

		private readonly JobDocument m_document;
		/// <summary>
		/// Created in Start and filled with the file range of each Send payload; End turns it into
		/// the virtual stream of the embedded document.
		/// </summary>
		private FileSegmentList m_segments;

		#endregion
		#region | Constructors |

		public CpcaMetaExtractor(JobDocument document)
		{
			m_document = document;
		}

		#endregion
		#region | CPCA Parser |

		public override bool Start(BufferedBinaryStream stream)
		{
			// Mark as CPCA
			m_document.MetaSetBool("CPCA", true);

			// The header start is stored before the magic check, so it is recorded even when the
			// header turns out to be wrong.
			m_document.MetaSetInt64("$CPCA_HEADER_START", stream.Position);
			if (!stream.CheckMagic("\u00CD\u00CA\u0010"))
			{
				AddMessage(true, JobParseErrorCode.ProtocolError, "0xCDCA Magic Number expected!", stream.RealPosition);
				return false;
			}

			m_segments = new FileSegmentList();

			return true;
		}

		public override bool End(BufferedBinaryStream stream)
		{
			// This is the position where CPCA parsing stopped; it is stored as the footer end and
			// restored in the finally block.
			long pos = stream.Position;
			m_document.MetaSetInt64("$CPCA_FOOTER_END", pos);

			try
			{
				// Setting up the segment list
				stream.SetSegmentList(m_segments);

				// The document keeps the same list, so the embedded payload ranges stay known
				// after this call.
				m_document.Segments = m_segments;

				// Detect embedded file format
				ILanguageParser lang = LanguageFactory.AutoDetect(stream);

				// When no parser matches, a DocumentFormat attribute seen earlier lets the message
				// name the unsupported family; without one a generic detection failure is
				// reported. Both cases are fatal.
				if (lang == null)
				{
					var family = (CpcaFormatFamily)(int)m_document.MetaGetInt64("$CPCA_DOCUMENT_FORMAT", 0);
					if (family == 0)
						AddMessage(true, JobParseErrorCode.ProtocolError, "Failed to autodetect embedded stream format", stream.RealPosition);
					else
						AddMessage(true, JobParseErrorCode.ProtocolError, "Embedded document format '" + family.ToString() + "' is not supported", stream.RealPosition);
					return false;
				}

				// The embedded parser reads through the segmented stream and writes into the same
				// JobDocument.
				return lang.Analyse(m_document, stream);
			}
			finally
			{
				// Segmentation is switched off and the position restored even if the embedded
				// parser throws, so the stream is left where the CPCA packets ended.
				stream.IsSegmented = false;
				stream.Seek(pos, System.IO.SeekOrigin.Begin);
			}

		}

		public override void AddMessage(bool fatal, JobParseErrorCode code, string message, long position)
		{
			m_document.ParseError.AddMessage(fatal, code, message, null, position, "CPCA");
		}

		private static readonly SiouxSink Sioux = new SiouxSink("CPCA", "CpcaMetaExtractor");

		public override bool ProcessCpcaCommand(CpcaPacket command, long position)
		{
			if (command.Operation == CpcaOperationId.Send)
			{
				// The payload starts 21 bytes after the packet marker: the 3 marker bytes, flags,
				// operation, block, length, 8 reserved bytes and the status word make 20, plus the
				// channel byte. Length already excludes that channel byte.
				m_segments.Add(position + 21, command.Length);
				return true;
			}

			// Only Set and JobStart2 packets carry attributes; other operations are accepted
			// without effect.
			if (command.Attributes == null)
				return true;

			foreach (var attr in command.Attributes)
			{
				Slice data = attr.Data;

				switch (attr.Id)
				{
					// Job name, detail name and binder name all set Title, so the last non-blank
					// one in stream order wins.
					case CpcaAttributeId.JobName:
						{
							string name = ReadString8CodeSet(data);
							if (!String.IsNullOrWhiteSpace(name))
								m_document.Title = name;
							break;
						}
					case CpcaAttributeId.JobDetailName:
						{
							string name = ReadString8CodeSet(data);
							if (!String.IsNullOrWhiteSpace(name))
								m_document.Title = name;
							break;
						}
					case CpcaAttributeId.BinderName:
						{
							string name = ReadString8CodeSet(data);
							if (!String.IsNullOrWhiteSpace(name))
								m_document.Title = name;
							break;
						}
					case CpcaAttributeId.JobOwner:
						{
							string owner = ReadString8CodeSet(data);
							if (!String.IsNullOrWhiteSpace(owner))
								m_document.UserName = owner;
							break;
						}
					case CpcaAttributeId.JobOwnerDomain:
						{
							string domain = ReadString8CodeSet(data);
							if (!String.IsNullOrWhiteSpace(domain))
								m_document.UserDomain = domain;
							break;
						}
					case CpcaAttributeId.JobIdentifierOnClient:
						{
							// At least 33 bytes are required. The first 17 are skipped and the
							// next 16 are read with the system default encoding, trimmed, as the
							// station.
							if (data.Count >= 33)
							{
								// Skip Application UUID
								string s = System.Text.Encoding.Default.GetString(data.Array, data.Offset + 17, 16).Trim();
								if (!String.IsNullOrWhiteSpace(s))
									m_document.Station = s;
							}
							break;
						}
					case CpcaAttributeId.DocumentFormat:
						{
							if (data.Array != null && data.Count > 0)
							{
								// The first byte is the format family, and it is stored as
								// metadata so End can name it in an error. A five-byte PCL value
								// with 0x02 0x35 in bytes two and three also sets black-forced
								// (fourth byte 0x65) or automatic colour (0x63); any other fourth
								// byte changes nothing.
								var format = (CpcaFormatFamily)data.Array[data.Offset];
								if (format == CpcaFormatFamily.PCL && data.Count == 5 && data.Array[data.Offset + 1] == 0x02 && data.Array[data.Offset + 2] == 0x35)
								{
									if (data.Array[data.Offset + 3] == 0x65)
										m_document.BlackForced = true;
									else if (data.Array[data.Offset + 3] == 0x63)
										m_document.ColorAuto = true;
								}
								m_document.MetaSetInt64("$CPCA_DOCUMENT_FORMAT", (int)format);
							}
							break;
						}
					case CpcaAttributeId.CopyCount:
						{
							// continue moves on to the next attribute, so a value of any length
							// other than two bytes is ignored.
							if (data.Count != 2)
								continue;
							// This is a big-endian count, and 0 or 1 leaves NbCopies untouched;
							// for example, bytes 00 03 give 3 copies.
							int copies = data.Array.ToUInt16BE(data.Offset);
							if (copies > 1)
								m_document.NbCopies = copies;
							break;
						}
					case CpcaAttributeId.DuplexPrint:
						{
							if (data.Count > 0)
							{
								// 1 means simplex and any higher value means duplex; 0 leaves the
								// setting as it was.
								int duplex = data.Array[data.Offset];
								if (duplex == 1)
									m_document.Duplex = false;
								else if (duplex > 1)
									m_document.Duplex = true;
							}
							break;
						}
					case CpcaAttributeId.Medium:
						{
							// Only a 13-byte value with the expected first three bytes is read.
							// Its fourth byte picks the paper size, and codes not listed leave
							// DefaultFormat unchanged.
							if (data.Count != 13 || (data.Array[data.Offset] != 0x03 && data.Array[data.Offset] != 0xFF)
								|| data.Array[data.Offset + 1] != 0xFE
								|| data.Array[data.Offset + 2] != 0)
								continue;
							switch (data.Array[data.Offset + 3])
							{
								case 0x01: m_document.DefaultFormat = PageFormat.A3; break;
								case 0x02: m_document.DefaultFormat = PageFormat.A4; break;
								case 0x03: m_document.DefaultFormat = PageFormat.A5; break;
								case 0x06: m_document.DefaultFormat = PageFormat.B4; break;
								case 0x07: m_document.DefaultFormat = PageFormat.B5; break;
								case 0x0A: m_document.DefaultFormat = PageFormat.Executive; break;
								case 0x0C: m_document.DefaultFormat = PageFormat.Legal; break;
								case 0x0D: m_document.DefaultFormat = PageFormat.Letter; break;
							}
							break;
						}
					case CpcaAttributeId.PrintTonerSaving:
						{
							if (data.Count > 0)
							{
								int savings = data.Array[data.Offset];
								// Only 0x02 switches economy mode on; no value switches it off.
								if (savings == 0x02)
									m_document.EconoMode = true;
							}
							break;
						}
				}
			}

			return true;
		}

		/// <summary>
		/// Delegates to the registered PJL parser on the same stream and document. If none is
		/// registered it returns false without a message, which ends parsing as a failure.
		/// </summary>
		public override bool ProcessPJLPassThrough(BufferedBinaryStream stream, long position)
		{
			// find the parser for this language
			var lang = LanguageFactory.GetParser("PJL");
			if (lang == null)
			{
				return false;
			}
			return lang.Analyse(m_document, stream);
		}

		#endregion

	}

}
