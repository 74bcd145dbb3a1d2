using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Tools;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using Renvolia.Diagnostics;


namespace Renvolia.Watchdoc.PDL.Zeno.Zj
{
	#region Support...

	/// <summary>ZJRCA_HEADER</summary>
	internal struct ZJRCA_HEADER
	{
		public uint Size; // Size of this section in bytes
		public uint Type; // Section type
		public uint Param; // type specific
		public ushort Reserved; // must be 0
		public ushort Signature; // 'RZ'

		/// <summary>
		/// Reads the 16-byte record header from fixed offsets 0 to 15. Size, Type, Param and
		/// Reserved are swapped when the stream is big-endian.
		/// </summary>
		public ZJRCA_HEADER(byte[] buffer, int offset, bool be)
		{
			// Fields are read from fixed offsets, so any other buffer length is refused.
			if (buffer.Length != 16) throw new ArgumentException("Buffer length must be 16 bytes!", "buffer");

			Size = BitConverter.ToUInt32(buffer, 0);
			Type = BitConverter.ToUInt32(buffer, 4);
			Param = BitConverter.ToUInt32(buffer, 8);
			Reserved = BitConverter.ToUInt16(buffer, 12);
			Signature = BitConverter.ToUInt16(buffer, 14);

			// Signature is never swapped, so IsValid checks the same stored bytes whichever byte
			// order the stream uses.
			if (be)
			{
				Size = KTL.Swap32(Size);
				Type = KTL.Swap32(Type);
				Param = KTL.Swap32(Param);
				Reserved = KTL.Swap16(Reserved);
			}
		}

		public bool IsValid
		{
			get { return Signature == 0x5A52 /*'RZ'*/; }
		}
	}

	/// <summary>
	/// Walks a ZJ stream record by record. It creates a page for each start-page record and stores
	/// header and footer offsets as metadata.
	/// </summary>
	internal sealed class ZjStreamAnalyser
	{
		#region Private Constructors...

		static readonly SiouxSink Sioux = new SiouxSink("ZENO", "ZjStreamAnalyser");

		public ZjStreamAnalyser(JobDocument document)
		{
			m_document = document;
		}

		#endregion

		#region Private Methods...

		/// <summary>Read the header of the ZX package at the start of a document</summary>
		/// <param name="stream"></param>
		/// <param name="zjHeader"></param>
		private bool ProcessStartOfDoc(BufferedBinaryStream stream, ref ZJRCA_HEADER zjHeader)
		{
			// for now, just skip
			stream.Seek(zjHeader.Size - 16u, SeekOrigin.Current);
			return true;
		}

		/// <summary>End of document header</summary>
		private bool ProcessEndOfDoc(BufferedBinaryStream stream, ref ZJRCA_HEADER zjHeader)
		{
			// Size counts the 16-byte header already read, so only the remaining body is skipped.
			// Example: Size 0x40 skips 48 bytes.
			stream.Seek(zjHeader.Size - 16u, SeekOrigin.Current);
			return true;
		}

		private bool ProcessStartOfPage(BufferedBinaryStream stream, ref ZJRCA_HEADER zjHeader)
		{
			stream.Seek(zjHeader.Size - 16u, SeekOrigin.Current);
			return true;
		}

		private bool ProcessEndOfPage(BufferedBinaryStream stream, ref ZJRCA_HEADER zjHeader)
		{
			stream.Seek(zjHeader.Size - 16u, SeekOrigin.Current);
			return true;
		}

		private void AddMessage(bool fatal, JobParseErrorCode code, string message, long position)
		{
			m_document.ParseError.AddMessage(fatal, code, message, null, position, "ZJ");
		}

		#endregion

		#region Private Fields...

		private JobDocument m_document;
		private bool m_bigendian;

		#endregion

		#region Interface IZenoAnalyser Members...

		/// <summary>Analyse the content of a document and fill the Document's structure information (Pages, Metadata, ...)</summary>
		/// <param name="stream">Stream of the spool file, starting at the very beginning of a job</param>
		public bool Analyse(BufferedBinaryStream stream, ILanguageParser parser)
		{
			long position = stream.Position;

			m_document.MetaSetBool("ZJ", true);
			m_document.MetaSetInt64("$ZJ_HEADER_START", position);

			// The first DWORD sets the byte order used to decode every following record header.
			// Any other value stops analysis with a fatal message.
			ZJRCA_SIGNATURE signature = (ZJRCA_SIGNATURE) stream.ReadDWord();
			switch (signature)
			{
				case ZJRCA_SIGNATURE.ZJRCA_SIGNATURE_LE:
					m_bigendian = false;
					break;

				case ZJRCA_SIGNATURE.ZJRCA_SIGNATURE_BE:
					m_bigendian = true;
					break;

				default:
					AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid ZJ signature found 0x" + signature.ToString("X"), position);
					return false;
			}

			byte[] buffer = new byte[16];
			ZJRCA_HEADER zjHeader;

			long nPages = 0; // pages start counter
			long nPagesDone = 0; // pages end counter

			// ZJ is just a list of headers, with varying sizes

			while (!stream.IsEof)
			{
				position = stream.Position;
				// A short header read is fatal, including a partial record at the end of the
				// stream.
				if (stream.Read(buffer, 0, 16) != 16)
				{
					AddMessage(true, JobParseErrorCode.EOFError, "Unexpected end of ZJ stream while reading ZJRCA_HEADER", position);
					return false;
				}

				zjHeader = new ZJRCA_HEADER(buffer, 0, m_bigendian);

				// The walk relies on each Size to reach the next header, so a bad signature stops
				// it.
				if (!zjHeader.IsValid)
				{
					AddMessage(true, JobParseErrorCode.CorruptionError, "Invalid ZJRCA_HEADER signature found", position);
					return false;
				}

				switch (zjHeader.Type)
				{
					case 0: // ZJRCA_STARTDOC
						ProcessStartOfDoc(stream, ref zjHeader);
						// Recorded after the body is skipped, so the header range ends past the
						// whole start-doc record.
						m_document.MetaSetInt64("$ZJ_HEADER_END", stream.Position);
						break;

					case 1: // ZJRCA_ENDDOC
						// Recorded before skipping, so the footer begins at the end-doc record
						// header.
						m_document.MetaSetInt64("$ZJ_FOOTER_START", position);
						ProcessEndOfDoc(stream, ref zjHeader);
						break;

					case 2: // ZJRCA_STARTPAGE
						++nPages;
						ProcessStartOfPage(stream, ref zjHeader);
						// The page is created after its record is skipped, but PosStart still
						// points at the record header.
						m_document.StartNewPage("ZJ", PageFormat.A4, 600, 600);
						m_document.CurrentPage.PosStart = position;
						m_document.CurrentPage.CreateReason = "ZJ-START-PAGE";
						break;

					case 3: // ZJRCA_ENDPAGE
						++nPagesDone;
						ProcessEndOfPage(stream, ref zjHeader);
						// Taken after the end-page body is skipped, so the page range includes the
						// whole end-page record.
						m_document.CurrentPage.PosEnd = stream.Position;
						break;

					default:
						// skip this block by reading the size from the header, minus the size of the header itself
						if (zjHeader.Size > 16) stream.Seek(zjHeader.Size - 16u, SeekOrigin.Current);
						break;
				}
			}

			// Reached only when the loop hits end of stream without a fatal error.
			m_document.MetaSetInt64("$ZJ_FOOTER_END", stream.Position);
			return true;
		}

		#endregion

	}

	#endregion


	//======================================================================
	// Support des fichiers ZEN-Jet

	// On devrait ne trouver que le header ZJRCA en début de document,
	// suivi de messages ZENOJ "Start...Page", "End...Page", "Start...Job", "End...Job", "SetBackTray".
	// Les messages tels que les images (de signature ZENOJ "JPEG") incluent le message "File", et éventuellement un padding des données.

	/// <summary>Gestionnaire des fichiers spool natif Xerox (Spinner, Zephyr, Carbone, ZX ...)</summary>
	public class ZjStreamManager : ILanguageParser
	{
		#region Public constants...

		/// <summary>Configuration XPath for XML config of this API</summary>
		internal const string CONFIG_XPATH = "languages/languages-config/zjstream";

		/// <summary>ZenoJet ZJ Language class</summary>
		public  const string ZJ_CLASS	 = "ZJ";

		#endregion

		#region Private Constants...

		private readonly static SiouxSink Sioux = new SiouxSink("ZENO", "ZjStreamManager");

		#endregion

		#region ILanguageParser Members...

		/// <inheritdoc />
		public string LanguageName
		{
			get { return "Zenographics J"; }
		}

		/// <inheritdoc />
		public string LanguageClass
		{
			get { return ZJ_CLASS; }
		}

		/// <inheritdoc />
		public bool IsSupported(LanguageParserProperty property)
		{
			switch (property)
			{
				case LanguageParserProperty.metaPages:
				case LanguageParserProperty.metaCopies: 
				case LanguageParserProperty.metaPaper:
				case LanguageParserProperty.metaColor:
				case LanguageParserProperty.metaOrientation: 
					return true;

				case LanguageParserProperty.metaFullText:
					return false;

				case LanguageParserProperty.jobPreview: 
					// Preview stays off unless the configuration enables it.
					return Config.GetBoolean(CONFIG_XPATH + "/preview-enabled", false);

				case LanguageParserProperty.jobProcessing: 
				case LanguageParserProperty.jobPartialPrint: 
					return false;

				case LanguageParserProperty.langAutoDetect: 
					return true;

				case LanguageParserProperty.langBranching:
					return true;

				case LanguageParserProperty.debugTest: 
					return true;

				case LanguageParserProperty.debugDump: 
					return false;

				default: 
					return false;
			}
		}

		/// <inheritdoc />
		public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
		{
			Contract.NotNull(stream, "stream");

			// Peeks at offset 0 without moving the stream. Either byte order of the signature is
			// accepted.
			ZJRCA_SIGNATURE signature = (ZJRCA_SIGNATURE)stream.PeekDWordAt(0);
			if (signature == ZJRCA_SIGNATURE.ZJRCA_SIGNATURE_LE || signature == ZJRCA_SIGNATURE.ZJRCA_SIGNATURE_BE)
				return LanguageParserConfidence.ItsMineAndOthersAreLiars;

			return LanguageParserConfidence.HonestlyItsNotMine;
		}

		/// <inheritdoc />
		public bool Analyse(JobDocument document, BufferedBinaryStream stream)
		{
			Contract.NotNull(stream, "stream");

			ZjStreamAnalyser analyser = new ZjStreamAnalyser(document);
			long startPos = stream.Position;
			long startTicks = HiPerfTimer.Ticks;

			// we just parse data blocks
			bool res = analyser.Analyse(stream, this);

			// startTicks and startPos are reused to hold the elapsed ticks and the number of bytes
			// consumed.
			startTicks = HiPerfTimer.Ticks - startTicks;
			startPos = stream.Position - startPos;

			// The message is built only when info logging is on. Invariant culture keeps a '.'
			// decimal separator in the logged rate.
			if (Sioux.IsInfo)
				Sioux.Info("ZJ analysis: " + KTL.FormatSize(startPos) + " in " + HiPerfTimer.FormatDurationMs(startTicks, 1) + " [" +
					Math.Round(HiPerfTimer.BandwidthM(startTicks, startPos), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + " MBps]" +
					(document.CanPreview ? " (previewable)" : " (not previewable)") + " for Job[" + document.SpoolId + "]");

			return res;
		}

		/// <inheritdoc />
		public Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpiY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
		{
			throw new NotSupportedException("Job preview for ZenoJ spool format is not supported");
		}

		/// <inheritdoc />
		public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output)
		{
			throw new NotSupportedException("Job transform for ZenoJ spool format is not supported");
		}

		/// <inheritdoc />
		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			throw new NotSupportedException("Job disassembly for ZenoJ spool format is not supported");
		}

		#endregion

	}

}
