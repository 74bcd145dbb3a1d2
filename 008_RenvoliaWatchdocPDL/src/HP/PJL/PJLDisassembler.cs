/*
 * Turns a PJL job into a readable text dump by overriding the parser's callbacks so that each
 * recognized line, marker or error is written to a TextWriter. PJLParser drives the work (Exec
 * calls Start, Run, then End) and calls these overrides once per line. PJL lines are echoed
 * verbatim, while stream boundaries, UEL, KPDL, embedded XPIF and errors become synthetic lines
 * prefixed with "#". On ENTER LANGUAGE, the same stream and writer are handed to the embedded
 * language's parser, so its dump follows inline.
 */
namespace Renvolia.Watchdoc.PDL.HP.PJL
{
	using System;
	using System.IO;
	using Renvolia.IO;

	/// <summary>Désassemblage d'un stream PJL en texte</summary>
	public sealed class PJLDisassembler : PJLParser
	{
		/// <summary>
		/// Shared with any embedded-language parser started in CommandPJLENTER, so both dumps
		/// interleave in one output.
		/// </summary>
		private readonly TextWriter m_output;

		public PJLDisassembler(TextWriter output)
		{
			m_output = output;
		}

		/// <summary>Callback appellé en début de parsing. Peut être utilisé pour réinitialiser les données d'un import.</summary>
		public override bool Start(BufferedBinaryStream stream)
		{
			m_output.WriteLine("# Start of PJL Stream");
			return true;
		}

		/// <summary>Callback appellé en fin d'un parsing "sain" (sans erreur). Peut être utilisé pour effectuer le traitement d'un import.</summary>
		public override bool End(BufferedBinaryStream stream)
		{
			m_output.WriteLine("# End of PJL Stream");
			return true;
		}

		public override void AddMessage(bool fatal, JobParseErrorCode code, string message, long position)
		{
			// The position is printed as unpadded lowercase hex, e.g. 4096 becomes "at 0x1000".
			m_output.WriteLine("# " + code.ToString() + " " + message + " at 0x" + position.ToString("x"));
		}

		public override bool CommandUEL(long position)
		{
			m_output.WriteLine("# <<<UEL>>>");
			// Returning the base result keeps PJLParser's behaviour, which is to continue parsing.
			return base.CommandUEL(position);
		}

		public override bool CommandPJLSET(string line, string[] tokens, long position)
		{
			m_output.WriteLine(line);
			return true;
		}

		public override bool CommandPJLCOMMENT(string line, string[] tokens, long position)
		{
			m_output.WriteLine(line);
			return true;
		}

		public override bool CommandPJLENTER(BufferedBinaryStream stream, string language, long position)
		{
			m_output.WriteLine("# Entering Language '" + language + "'");


			// on fournit toutes les méthodes de callbacks du parser courant au nouveau parser
			var parser = LanguageFactory.GetParser(language);
			// Returning false makes ProcessLine and Run stop, and Exec then skips End, so no end
			// marker is written.
			if (parser == null)
			{
				this.AddMessage(fatal: true, JobParseErrorCode.NotSupportedError, "The spool language '" + language + "' embedded inside PJL is not supported! Cannot parse the rest of the file", stream.RealPosition);
				return false;
			}
			try
			{
				// Dump starts at the stream's current position, which ProcessLine has already
				// moved past the CRLF ending the ENTER line.
				if (!parser.Dump(stream, m_output))
				{
					this.AddMessage(fatal: true, JobParseErrorCode.SystemError, "Internal error while branching from PJL to " + language, stream.RealPosition);
					return false;
				}
			}
			catch (Exception e)
			{
				// Catching here turns a sub-parser exception into a fatal message instead of
				// letting it escape Exec.
				this.AddMessage(fatal: true, JobParseErrorCode.SystemError, "Internal error while branching from PJL to " + language + " : " + e.Message, stream.RealPosition);
				return false;
			}

			return true;
		}

		public override bool CommandPJLEOJ(string line, string[] tokens, long position)
		{
			m_output.WriteLine(line);
			return base.CommandPJLEOJ(line, tokens, position);
		}

		public override bool CommandPJLJOB(string line, string[] tokens, long position)
		{
			m_output.WriteLine(line);
			return base.CommandPJLJOB(line, tokens, position);
		}

		public override bool CommandPJLOTHER(string line, string[] tokens, long position)
		{
			m_output.WriteLine(line);
			return base.CommandPJLOTHER(line, tokens, position);
		}

		public override bool CommandXPIF(MemoryStream xml, long position)
		{
			m_output.WriteLine("# Start of Embedded XPIF document");
			// The bytes are decoded with Encoding.Default, whose code page depends on the
			// platform, although the matched XPIF header declares UTF-8.
			m_output.WriteLine(System.Text.Encoding.Default.GetString(xml.ToArray()));
			m_output.WriteLine("# End of Embedded XPIF document");
			return base.CommandXPIF(xml, position);
		}

		public override bool CommandKPDL(string line, long position)
		{
			m_output.WriteLine("# KPDL " + line);
			return true;
		}

	}

}
