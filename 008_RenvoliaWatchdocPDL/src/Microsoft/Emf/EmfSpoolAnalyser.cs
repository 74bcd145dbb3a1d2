/*
 * Walks a Windows spool file, which is an SPLHEADER followed by typed, sized records, in one of
 * two modes chosen by the constructor. With a JobDocument it fills in page, copy, title and color
 * metadata; with a TextWriter it writes a readable dump through EmfDisassembler. Analyse reads the
 * header, then loops until end of stream: page records go to ProcessPage, DEVMODE records go to
 * ProcessDEVMODE, and the rest are skipped by their size. ProcessPage stores each page payload's
 * start and size in EmfPageParameters on the job page, and RenderImage later opens each non-empty
 * slot as its own Metafile. The n-up state is reset at the start of every Analyse call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.IO;
using Renvolia.Tools;
using Renvolia.Watchdoc.PDL.Microsoft.Emf.Parse;

namespace Renvolia.Watchdoc.PDL.Microsoft.Emf
{
	internal sealed class EmfSpoolAnalyser
	{
		private static readonly SiouxSink Sioux = new SiouxSink("EMF", "EmfSpoolAnalyser");
		/// <summary>
		/// This is true only after the JobDocument constructor. Branches that touch m_document are
		/// guarded by it or by a null check, while the dump path uses m_output and m_disasm.
		/// </summary>
		private bool m_analyze;
		private JobDocument m_document;
		private TextWriter m_output;
		private EmfMetaExtractor m_extractor;
		private EmfDisassembler m_disasm;

		/// <summary>Flag qui indique si on a forcé le passage en couleur à NOIR</summary>
		private bool m_blackForced;

		/// <summary>Nombre de pages imposées ensemble</summary>
		private int m_nupMode;
		/// <summary>Position courante dans le NUP courant</summary>
		private int m_nupPage;

		public EmfSpoolAnalyser(JobDocument document)
		{
			m_document = document;
			m_extractor = new EmfMetaExtractor(document);
			m_analyze = true;
		}

		public EmfSpoolAnalyser(TextWriter output)
		{
			m_output = output;
			m_disasm = new EmfDisassembler(output);
		}

		private bool ProcessPage(BufferedBinaryStream stream, ILanguageParser parser, EmfRecordType recordType, long recordSize)
		{


			if (!m_analyze)
			{
				m_output.WriteLine("void RenderPage(HDC hDC)");
				m_output.WriteLine("{");
				m_disasm.Exec(stream);
				m_output.WriteLine("}");
				m_output.WriteLine();
			}
			else
			{
				bool autoDetect = true;

				// m_nupPage cycles through the slots of one sheet. With m_nupMode 4, page records
				// fill slots 0, 1, 2, 3 and then 0 again, and only slot 0 opens a new JobPage.
				// When m_nupMode is 0 or 1, every page record opens its own page.
				int nup = m_nupPage;
				if (m_nupMode > 1)
				{
					if (nup > 0)
						autoDetect = false;
					if (nup + 1 >= m_nupMode)
						m_nupPage = 0;
					else
						m_nupPage = nup + 1;
				}

				// on extrait les méta
				EmfPageParameters pageParams;
				if (autoDetect)
				{
					pageParams = new EmfPageParameters();
					// The arrays are sized for the whole sheet up front and later slots fill them
					// in the else branch. Slots that are never reached keep size 0, which
					// RenderImage skips.
					pageParams.Count = m_nupMode < 1 ? 1 : m_nupMode;
					pageParams.RecordType = new EmfRecordType[pageParams.Count];
					pageParams.RecordSize = new long[pageParams.Count];
					pageParams.RecordStart = new long[pageParams.Count];
				
					pageParams.RecordType[0] = recordType;
					// The position here is just past the 8-byte record header, so it marks the
					// start of the metafile payload.
					pageParams.RecordStart[0] = stream.Position;
					pageParams.RecordSize[0] = recordSize;

					m_document.StartNewPage(parser.LanguageClass, m_document.DefaultFormat, 0, 0);
					m_document.CurrentPage.PosStart = stream.Position;
					m_document.CurrentPage.ParserParams = pageParams;
				}
				else
				{
					// This relies on slot 0 having created the current page's EmfPageParameters
					// earlier in the same sheet.
					pageParams = (EmfPageParameters) m_document.CurrentPage.ParserParams;
					pageParams.RecordType[nup] = recordType;
					pageParams.RecordStart[nup] = stream.Position;
					pageParams.RecordSize[nup] = recordSize;
				}

				// The forced-black flag is copied before every page, so the extractor skips color
				// detection on each page of such a job.
				m_extractor.BlackForced = m_blackForced;
				if (recordSize > 0)
				{
					m_extractor.Exec(stream);
					m_document.CurrentPage.TextLength += m_extractor.TextLength;
					m_document.CurrentPage.ImagesSurface += m_extractor.ImagesSurface;
				}
				// PosEnd is wherever the extractor left the stream, or the payload start when the
				// record is empty.
				m_document.CurrentPage.PosEnd = stream.Position;
			}

			return true;
		}

		/// <summary>Traite un DEVICE_CONTROL / DEVMODE</summary>
		private bool ProcessDEVMODE(BufferedBinaryStream stream, ILanguageParser parser, EmfRecordType recordType, long recordSize)
		{
			if (recordSize <= 0)
				return true;

			if (!m_analyze)
			{
				m_output.WriteLine("/* Embedded DEVMODE at 0x" + stream.RealPosition.ToString("x") + " (" + recordSize.ToString() + " bytes)");
				m_output.WriteLine();
				m_output.WriteLine();
				// In dump mode the DEVMODE payload is skipped without being read.
				stream.Seek(recordSize, SeekOrigin.Current);
			}
			else
			{
				byte[] pReserveBlock = stream.ReadBuffer((int) recordSize);

				// pReserveBlock+DEVMODE::dmCopies
				int nCopies = BitConverter.ToInt16(pReserveBlock, 86);

				// Copies are accepted only in the range 2 to 1000. A value of 0, 1, a negative
				// number or anything larger leaves NbCopies unchanged.
				if (nCopies > 1 && nCopies <= 1000)
					m_document.NbCopies = nCopies;
			}

			return true;
		}

		/// <summary>Analyse un flux EMF.</summary>
		public unsafe bool Analyse(BufferedBinaryStream stream, ILanguageParser parser)
		{
			// The spool must begin with the DWORD 0x00010000, the same value AutoDetect checks in
			// EmfManager. Otherwise an error is reported and nothing further is read.
			uint dwMagic = (uint)stream.ReadDWord();
			if (dwMagic != 0x00010000)
			{ // look like it's not an EMF spool!
				if (m_analyze)
				{
					string errorString = WmlMessages.CurrentApplication == null ? "ErrorNotEMF" : WmlMessages.CurrentApplication.GetLanguagePack().GetMessage("parse/error-not-emf");
					m_document.ParseError.AddMessage(true, JobParseErrorCode.ProtocolError, errorString, null, stream.Position - 4, parser.LanguageClass);
				}
				else
					m_output.WriteLine("# ERROR: SPLHEADER not found!");
				return false;
			}

			m_nupMode = m_analyze ? (int) m_document.MetaGetInt64("SHD_NUP_NUMBER", 0) : 0;
			m_nupPage = 0;

			// ignore the rest of the SPLHEADER
			uint splheaderSize = (uint)stream.ReadDWord();
			// The header size includes the magic and size DWORDs already read, so only size minus
			// 8 bytes remain. A short read means the file ends inside the header.
			byte[] splheader = new byte[splheaderSize - 2 * 4];
			if (stream.Read(splheader, 0, splheader.Length) < splheader.Length)
			{
				if (m_analyze)
				{
					m_document.ParseError.AddMessage(true, JobParseErrorCode.EOFError, "The EMF spool file is truncated after page #" + this.m_document.NbLogicalPages + " (EOF Title). This job is corrupted and cannot be printed.", null, stream.Position, parser.LanguageClass);
				}
				else
					m_output.WriteLine("# ERROR: EMF spool file seems truncated!");
				return false;
			}

			if (m_analyze)
			{
				m_document.MetaSetBool("EMF", true);

				//extract name spool name from EMF header
				string sTitle = null;
				if (splheader.Length > 8)
				{
					fixed (byte* pBuffer = splheader)
					{
						// The title is read as a null-terminated UTF-16 string starting 8 bytes
						// into the remaining header, which is 16 bytes from the start of the
						// spool.
						IntPtr ptrTitle = new IntPtr(pBuffer + 8); //offffffft- i hate peeking in the strucure, but there is no other way
						sTitle = Marshal.PtrToStringUni(ptrTitle);
					}
				}

				if (!String.IsNullOrEmpty(sTitle))
					m_document.Title = sTitle;

				// DEVMODE_BLACK marks both the document and this analyser as black-forced.
				// DEVICE_BLACK only suppresses color detection here and leaves the document flag
				// alone.
				if (m_document.MetaGetBool("DEVMODE_BLACK", false))
				{
					//we'll skip all colors r/g/b
					m_document.BlackForced = true;
					m_blackForced = true;
				}
				else if (m_document.MetaGetBool("DEVICE_BLACK", false))
				{
					m_blackForced = true;
				}
			}

			// c'est parti!! On lit les records 1 par 1!
			while (!stream.IsEof)
			{
				// Each record starts with a type DWORD and a size DWORD, and the size counts only
				// the payload that follows. The skipping branches below advance by exactly that
				// size, so the next loop turn lands on the next record header.
				EmfRecordType type = (EmfRecordType) stream.ReadDWord();
				long size = stream.ReadDWord();

				if (!m_analyze)
				{
					// The printed offset is the start of the record header, 8 bytes before the
					// current position.
					m_output.WriteLine("/// EMF Record " + type.ToString() + " (" + size.ToString() + " bytes at 0x" + ((stream.Position - 2 * 4).ToString("X")) + ")");
					if (type != EmfRecordType.MetaFileData && type != EmfRecordType.MetaFile)
						m_output.WriteLine();
				}

				try
				{
					switch (type)
					{
						case EmfRecordType.EndOfFile:
							{
								// An end-of-file record of size zero before the real end of the
								// stream means data is missing, so the walk stops and returns
								// false. In dump mode it returns false without writing a message.
								if (size == 0 && !stream.IsEof)
								{ // c'est mal! le fichier EMF est tronqué!
									if (m_document != null)
									{
										m_document.ParseError.AddMessage(true, JobParseErrorCode.EOFError, "The EMF spool file is truncated after page " + this.m_document.NbLogicalPages + " (0x00). The job will probably fail while printing.", null, stream.Position - 2 * 4, parser.LanguageClass);
									}
									return false;
								}
								break;
							}
						case EmfRecordType.MetaFile:
						case EmfRecordType.FormMetaFile:
						case EmfRecordType.BwMetaFile:
						case EmfRecordType.BwFormMetaFile:
							ProcessPage(stream, parser, type, size);
							break;
						case EmfRecordType.MetaFileData:
							ProcessPage(stream, parser, type, size);
							break;
						case EmfRecordType.DeviceControl:
							ProcessDEVMODE(stream, parser, type, size);
							break;
						case EmfRecordType.MetaFileExt:
						case EmfRecordType.BwMetaFileExt:
						case EmfRecordType.PsJobData:
							// ignore these
							if (size > 0)
								stream.SkipFast((int) size);
							break;
						case EmfRecordType.EngineFont:
						case EmfRecordType.SubsetFont:
						case EmfRecordType.DeltaFont:
						case EmfRecordType.EngineFontExt:
						case EmfRecordType.SubsetFontExt:
						case EmfRecordType.DeltaFontExt:
							// ignore these
							if (size > 0)
								stream.SkipFast((int) size);
							break;
						default:
							// Unknown types are logged with false as the first argument, whereas
							// the other errors pass true. They are then skipped by size so the
							// walk can continue.
							if (m_document != null)
							{
								m_document.ParseError.AddMessage(false, JobParseErrorCode.NotSupportedError, "Found EMF record of unknown type '" + type.ToString() + "' (0x" + KTL.Hex((long) type) + ") of size " + size.ToString(), null, stream.Position - 2 * 4, parser.LanguageClass);
							}
							if (size > 0)
								stream.SkipFast((int) size);
							break;
					}
				}
				catch (ThreadAbortException)
				{
					throw;
				}
				catch (System.Exception)
				{
					throw;
				}
			}
			return true;
		}
	}
}
