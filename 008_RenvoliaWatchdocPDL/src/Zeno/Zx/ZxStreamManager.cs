using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Tools;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;


namespace Renvolia.Watchdoc.PDL.Zeno.Zx
{
	#region Support...

	/// <summary>SDPIPE_HEADER</summary>
	internal struct SDPIPE_HEADER
	{

		// This structure is used to chunk sections in a spool file
		// 
		// Each section represents a message sent from the firmware to the RAM/FLASH pipeline
		// The firmware may have split the sent buffer in several block before and this header is an envelop for them.
		// A section ends on a 32-bits boundary, a partial section is thus always padded with garbage data.
		//
		// For example, if the firmware sends a Print Data Block Header (an ESCP message) with a buffer of 80 bytes, there will be 1 section with 1 block of 80 bytes followed by 2 bytes of padding before the next section header. 
		// However, if the firmware sends 80 bytes one by one, or if the BlockHeader contained multiple blocks, then there would be one section with an initial block 36 bytes (section header + block pointers) followed by 80 block of 1 byte each (= only ONE section for all previously sent blocks).


		/// <summary>File Signature</summary>
		public uint Signature;

		/// <summary>Offset of the next Header section</summary>
		public uint cbNext;

		/// <summary>Size of the extra data after the blocks</summary>
		/// <remarks>Used for job details: client node, user name, document title, document version.</remarks>
		public uint cbLink;

		/// <summary>Size of the extra preview data after the blocks</summary>
		/// <remarks>Only used for preview pipe, not spool!</remarks>
		public uint cbPreview;

		/// <summary>SPDISPE_MESSAGE ID</summary>
		public uint Message;

		/// <summary>Message specific data</summary>
		/// <remarks>
		/// <para>For SDPIPE_MESSAGE.SDPIPE_PREVIEW and SDPIPE_MESSAGE.SDPIPE_ESCPJOB, this is the total size of the job that is being sent..</para>
		/// </remarks>
		public uint Misc;

		/// <summary>Sender Process</summary>
		public uint ProcessId;

		/// <summary>Number of blocks included in this section</summary>
		public uint nBlocks;

		/// <summary>True if the header has context is a valid ZX message.</summary>
		public bool IsValid;

		/// <summary>Offset of the beginning of this header in the stream.</summary>
		private long m_position;

		/// <summary>Position and size of the blocks in this section</summary>
		private long[] m_pointers;

		/// <summary>Read the next header section from the stream (advances the read position)</summary>
		/// <returns>True if the header is known (and can be processed), false if skipping</returns>
		public bool ReadNext(BufferedBinaryStream stream)
		{
			// at the end of this function, or on error, the stream will be positioned at the end of the sdpipe header 

			IsValid = false;
			// Cleared first, so on any early return the caller's error message shows the signature
			// actually read (or zero) and zero blocks.
			Signature = nBlocks = 0;
			// Header start. cbNext and every block pointer are offsets from here.
			m_position = stream.Position;

			if (stream.IsEof) return false;

			Signature = (uint)stream.ReadDWord();
			if (Signature != ZxStreamAnalyser.SDPIPE_SIGNATURE)
			{ // Invalid section!
				return false;
			}

			cbNext = (uint)stream.ReadDWord();
			cbLink = (uint)stream.ReadDWord();
			cbPreview = (uint)stream.ReadDWord();
			Message = (uint)stream.ReadDWord();
			Misc = (uint)stream.ReadDWord();
			ProcessId = (uint)stream.ReadDWord();
			nBlocks = (uint)stream.ReadDWord();
			// Counts of 0x10000000 (268,435,456) or more are rejected before any pointer is read.
			if (nBlocks >= 0x10000000)
			{ // way too many blocks...
				return false;
			}

			if (nBlocks == 0)
			{
				m_pointers = null;
			}
			else
			{
				if (stream.IsEof) return false;

				// the pointer table is collected as it is read, so that its size follows the data actually present in the stream
				List<long> pointers = new List<long>();
				// Reads nBlocks + 1 pointers; the extra one marks the end of the last block, which
				// GetBlockSize needs. Example: nBlocks 2 reads 3 pointers.
				for (long i = 0; i <= nBlocks; i++)
				{
					// Running out of data in the middle of the table returns false, with IsValid
					// still false.
					if (stream.IsEof) return false;
					// Each pointer is made absolute. Example: a header at 0x1000 with a stored
					// pointer of 0x28 gives 0x1028.
					pointers.Add(m_position + stream.ReadDWord());
				}
				m_pointers = pointers.ToArray();
			}

			IsValid = true;
			return true;
		}

		/// <summary>Position of the next section</summary>
		public long NextBlock
		{
			// cbNext is unsigned, so this is never before the header. Example: a header at 0x1000
			// with cbNext 0x60 gives 0x1060.
			get { return m_position + cbNext; }
		}

		/// <summary>Position of the block <paramref name="index"/> in the stream</summary>
		public long GetBlockPosition(int index)
		{
			if (index < 0 || index >= nBlocks) throw new ArgumentOutOfRangeException("index", index, "Block index out of range");
			return m_pointers[index];
		}

		/// <summary>Return the size (in bytes) of a block in the stream</summary>
		public long GetBlockSize(int index)
		{
			if (index < 0 || index >= nBlocks) throw new ArgumentOutOfRangeException("index", index, "Block index out of range");
			// A block's size is the gap to the following pointer. Example: pointers 0x1028 and
			// 0x1078 give 80 bytes.
			return m_pointers[index + 1] - m_pointers[index];
		}
	}


	/// <summary>
	/// Walks a ZX stream section by section after its ZIMF signature. It creates a page for each
	/// start-page message.
	/// </summary>
	internal class ZxStreamAnalyser
	{
		#region Public Constants...

		/// <summary>
		/// "ZIMF" as a little-endian DWORD, with 'Z' in the low byte, giving 0x464D495A.
		/// </summary>
		internal const long ZIMF_SIGNATURE = 'Z' | ('I' << 8) | ('M' << 16) | ('F' << 24);
		internal const long SDPIPE_SIGNATURE = 0xDCA99ACDu;

		#endregion

		#region Public Constructors...

		public ZxStreamAnalyser(JobDocument document)
		{
			m_document = document;
		}

		#endregion

		#region Private Methods...

		/// <summary>Read the header of the ZX package at the start of a document</summary>
		/// <param name="stream"></param>
		/// <param name="sdPipeHeader"></param>
		private bool ProcessStartOfDoc(BufferedBinaryStream stream, ref SDPIPE_HEADER sdPipeHeader)
		{
			// SDPIPE_STARTDOC
			// The datablock contains the following elements in the order giben below. 1 is sent always. All other elements are optional.
			// - A unicide string indicating the firmware version
			// - A DWORD printer status (???)
			// - A DWORD gross paper count
			// - A DWORD of printer configuration (??)
			// - An array of dwords describing printer options (????)
			// - A unicode string of the form "8-4-000000-M.01.00" for a monochrome printer or 8-4-000000-M.01.00" for a color printer (??)

			if (sdPipeHeader.nBlocks > 0)
			{
				long blockPosition = sdPipeHeader.GetBlockPosition(0);
				long blockSize = sdPipeHeader.GetBlockSize(0);
				stream.Seek(blockPosition, SeekOrigin.Begin);
				// A block shorter than the 8-byte prefix is left unread, and the main loop still
				// moves on to the next section.
				if (blockSize < 8) return true;

				byte[] headerBuffer = stream.ReadBuffer(8);

				// The title is taken only when the 8-byte prefix matches this exact byte pattern.
				// Otherwise the block is skipped.
				if (headerBuffer != null && headerBuffer.Length >= 8 && headerBuffer[0] == 1 && headerBuffer[3] == 0xd2 && headerBuffer[6] == 1 && headerBuffer[7] == 0xae)
				{
					// Two bytes are subtracted from the 16-bit length at offset 4 to get the text
					// size. Example: 0x0024 gives 34 bytes, which is 17 UTF-16 characters.
					int count = BitConverter.ToUInt16(headerBuffer, 4) - 2 /*0x0001*/;
					string firmware = null;
					// The text must fit inside the block after the prefix. A zero or negative
					// count leaves the title unchanged.
					if (count > 0 && count <= blockSize - 8)
					{
						byte[] textBuffer = stream.ReadBuffer(count);
						if (textBuffer != null && textBuffer.Length >= count)
							firmware = System.Text.Encoding.Unicode.GetString(textBuffer, 0, count);
					}
					if (!string.IsNullOrEmpty(firmware)) m_document.Title = firmware;
				}

				// Leaves the stream at the end of the block whether or not text was read, so
				// $ZX_HEADER_END points past it.
				stream.Seek(blockPosition + blockSize, SeekOrigin.Begin);
				return true;
			}

			return true;
		}


		/// <summary>End of document header</summary>
		/// <param name="stream"></param>
		/// <param name="sdPipeHeader"></param>
		private bool ProcessEndOfDoc(BufferedBinaryStream stream, ref SDPIPE_HEADER sdPipeHeader)
		{
			return true;
		}

		private bool ProcessStartOfPage(BufferedBinaryStream stream, ref SDPIPE_HEADER sdPipeHeader)
		{
			return true;
		}

		private bool ProcessEndOfPage(BufferedBinaryStream stream, ref SDPIPE_HEADER sdPipeHeader)
		{
			return true;
		}

		private void AddMessage(bool fatal, JobParseErrorCode code, string message, long position)
		{
			m_document.ParseError.AddMessage(fatal, code, message, null, position, "ZX");
		}

		#endregion
		private JobDocument m_document;


		#region Interface IZenoAnalyser Members...

		/// <summary>Analyse the content of a document and fill the Document's structure information (Pages, Metadata, ...)</summary>
		/// <param name="stream">Stream of the spool file, starting at the very beginning of a job</param>
		/// <param name="parser"></param>
		public bool Analyse(BufferedBinaryStream stream, ILanguageParser parser)
		{
			long position = stream.Position;
			m_document.MetaSetBool("ZX", true);
			m_document.MetaSetInt64("$ZX_HEADER_START", position);

			// The ZIMF signature comes before the first section header; any other value is fatal.
			long signature = stream.ReadDWord();
			if (signature != ZIMF_SIGNATURE)
			{ // Invalid ZX stream!
				AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid ZIMF signature found 0x" + signature.ToString("X"), position);
				return false;
			}

			// A single header value is reused, and ReadNext overwrites it for each section.
			SDPIPE_HEADER sdPipeHeader = default(SDPIPE_HEADER);

			long nPages = 0; // pages start counter
			long nPagesDone = 0; // pages end counter

			// ZX files are composed of block of chunks
			// Each YZ chunk is possibly splitted into several blocks

			while (!stream.IsEof)
			{
				position = stream.Position;
				// A false return covers end of data, a wrong signature, too many blocks and a
				// truncated pointer table. Each of these is fatal.
				if (!sdPipeHeader.ReadNext(stream))
				{ // EOF ??
					AddMessage(true, JobParseErrorCode.CorruptionError, "Invalid SDPIP_HEADER found (Signature = 0x" + sdPipeHeader.Signature.ToString("X") + ", " + sdPipeHeader.nBlocks + " blocks)", position);
					return false;
				}

				// Unknown messages fall through, and the seek below skips their sections.
				switch ((SDPIPE_MESSAGE)sdPipeHeader.Message)
				{
					case SDPIPE_MESSAGE.SDPIPE_STARTDOC:
						// this section should only be used to update the infos
						ProcessStartOfDoc(stream, ref sdPipeHeader);
						m_document.MetaSetInt64("$ZX_HEADER_END", stream.Position);
						break;

					case SDPIPE_MESSAGE.SDPIPE_ENDDOC:
						// starting at the Job end, which is where we should find the footer
						m_document.MetaSetInt64("$ZX_FOOTER_START", position);
						ProcessEndOfDoc(stream, ref sdPipeHeader);
						break;

					case SDPIPE_MESSAGE.SDPIPE_STARTPAGE:
						// we found the beginning of a page
						++nPages;
						ProcessStartOfPage(stream, ref sdPipeHeader);
						m_document.StartNewPage("ZX", PageFormat.A4, 600, 600);
						m_document.CurrentPage.PosStart = position;
						m_document.CurrentPage.CreateReason = "ZX-START-PAGE";
						break;

					case SDPIPE_MESSAGE.SDPIPE_ENDPAGE:
						// we found the end of a page
						++nPagesDone;
						ProcessEndOfPage(stream, ref sdPipeHeader);
						// ProcessEndOfPage does not move the stream, so PosEnd is the end of the
						// section header and pointer table, not the start of the next section.
						m_document.CurrentPage.PosEnd = stream.Position;
						break;
				}

				// A cbNext of zero would make the loop read the same section forever, so the next
				// section must start later than this one.
				if (sdPipeHeader.NextBlock <= position)
				{ // the next section must start after the current one
					AddMessage(true, JobParseErrorCode.CorruptionError, "Invalid SDPIP_HEADER next section offset (cbNext = 0x" + sdPipeHeader.cbNext.ToString("X") + ")", position);
					return false;
				}

				// Handlers may stop anywhere inside the section, so every iteration resumes at the
				// next section header.
				if (stream.Position != sdPipeHeader.NextBlock)
				{
					stream.Seek(sdPipeHeader.NextBlock, SeekOrigin.Begin);
				}
			} // not EOF

			m_document.MetaSetInt64("$ZX_FOOTER_END", stream.Position);
			return true;
		}

		#endregion

	}

	#endregion


	//======================================================================
	// Support des fichiers ZEN-ZX

	// Le plus souvent, on a droit au header SDPIPE, suivi du ZIMF avec "EDSWSDS$....WW...TPW2TDB_..." (ou quelque chose comme ça)
	// Éventuellement contenu dans un message "reply-to-query" (0x91)
	// Lire les infos de status pour savoir si on est en train d'imprimer (et ou).

	/// <summary>Gestionnaire des fichiers spool natif Xerox (Spinner, Zephyr, Carbone, ZX ...)</summary>
	public class ZxStreamManager : ILanguageParser
	{
		#region Public constants...

		/// <summary>Configuration XPath for XML config of this API</summary>
		internal const string CONFIG_XPATH = "languages/languages-config/zxstream";

		/// <summary>ZenoXpress ZX Language class</summary>
		public const string ZX_CLASS	= "ZX";

		#endregion

		private readonly static SiouxSink Sioux = new SiouxSink("ZENO", "ZxStreamManager");

		#region ILanguageParser Members...

		/// <inheritdoc />
		public string LanguageName
		{
			get { return "Zenographics IMF"; }
		}

		/// <inheritdoc />
		public string LanguageClass
		{
			get { return ZX_CLASS; }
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

			// Both checks are required: ZIMF at offset 0 and the SDPIPE signature right after it
			// at offset 4.
			if (!stream.CheckMagic("ZIMF")) return LanguageParserConfidence.HonestlyItsNotMine; // ZIMF => ZX
			if (stream.PeekDWordAt(4) != ZxStreamAnalyser.SDPIPE_SIGNATURE) return LanguageParserConfidence.HonestlyItsNotMine; // SDPIPE

			return LanguageParserConfidence.ItsMineAndOthersAreLiars;
		}

		/// <inheritdoc />
		public bool Analyse(JobDocument document, BufferedBinaryStream stream)
		{
			Contract.NotNull(stream, "stream");

			ZxStreamAnalyser analyser = new ZxStreamAnalyser(document);

			long startPos = stream.Position;
			long startTicks = HiPerfTimer.Ticks;
			bool res = analyser.Analyse(stream, this);
			startTicks = HiPerfTimer.Ticks - startTicks;
			// startTicks and startPos now hold the elapsed ticks and the bytes consumed, for the
			// log line only.
			startPos = stream.Position - startPos;

			// The message is built only when info logging is on. Invariant culture keeps a '.'
			// decimal separator in the logged rate.
			if (Sioux.IsInfo)
				Sioux.Info("ZX analysis: " + KTL.FormatSize(startPos) + " in " + HiPerfTimer.FormatDurationMs(startTicks, 1) + " [" + 
					Math.Round(HiPerfTimer.BandwidthM(startTicks, startPos), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + " MBps]" +
					(document.CanPreview ? " (previewable)" : " (not previewable)") + " for Job[" + document.SpoolId + "]");

			return res;
		}

		/// <inheritdoc />
		public Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpiY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
		{
			throw new NotImplementedException("L'aperçu de documents ZJ n'est pas implémenté");
		}

		/// <inheritdoc />
		public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, System.IO.Stream output)
		{
			throw new NotImplementedException("La modification de documents ZJ n'est pas implémentée");
		}

		/// <inheritdoc />
		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			throw new NotImplementedException("La décompilation de documents ZJ n'est pas implémentée");
		}

		#endregion

	}

}
