/*
 * Scans a PostScript job line by line and records its layout on a JobDocument. %%Page lines open
 * pages, while %%Pages, %%DocumentMedia, %%Orientation and the duplex feature set counts and
 * defaults. Lines that are not comments are searched for copies, duplex and non-grey RGB colour.
 * Calls go Init, StartDoc, ProcessDoc, then EndDoc: Init resets the declared count, line counter,
 * end flag and last error, and StartDoc binds the document and stream that the other calls use.
 * EndDoc adds the declared pages when none were found, then drops both references.
 */
using System;
using System.Globalization;
using Renvolia.IO;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.PDL.Adobe.PostScript.DSC
{
	/// <summary>
	/// Reads the Document Structuring Conventions comments of a PostScript job, and the page device
	/// settings beside them: pages, media, orientation, copies, duplex and colour
	/// </summary>
	internal sealed class PostScriptDSCAnalyzer : IPostScriptAnalyzer
	{
		private readonly ILanguageParser m_parser;
		private JobDocument m_document;
		private BufferedBinaryStream m_stream;
		/// <summary>
		/// Count from %%Pages, -1 until one parses; EndDoc uses it only when it is above zero.
		/// </summary>
		private int m_declaredPages;
		/// <summary>
		/// Lines read so far, which gives the line of the end-of-file error.
		/// </summary>
		private long m_line;
		/// <summary>
		/// Set by %%EOF; if it is still false after the loop, an error is recorded.
		/// </summary>
		private bool m_eof;

		public PostScriptDSCAnalyzer(ILanguageParser parser)
		{
			m_parser = parser;
		}

		public long LastErrorLine { get; private set; }

		public long LastErrorPos { get; private set; }

		public long LastErrorCode { get; private set; }

		public string LastError { get; private set; }

		public void Init()
		{
			m_declaredPages = -1;
			m_line = 0;
			m_eof = false;
			this.LastError = null;
			this.LastErrorLine = this.LastErrorPos = this.LastErrorCode = 0;
		}

		public void StartDoc(JobDocument document, BufferedBinaryStream stream)
		{
			m_document = document;
			m_stream = stream;
		}

		/// <summary>A job without %%Page comments gets the pages that %%Pages declares</summary>
		public void EndDoc()
		{
			if (m_document.NbLogicalPages == 0 && m_declaredPages > 0)
			{
				m_document.SpoofPages(m_declaredPages, m_document.ColorFound, m_parser.LanguageClass, m_document.DefaultFormat, m_document.DefaultXDPI, m_document.DefaultYDPI);
			}
			m_document = null;
			m_stream = null;
		}

		/// <summary>Reads the job to its end; a job that stops before %%EOF is reported, not refused</summary>
		public bool ProcessDoc()
		{
			string line;
			// Start of the current line, so each page's PosStart points at its %%Page: line.
			long position = m_stream.Position;
			while ((line = m_stream.ReadLine()) != null)
			{
				m_line++;
				if (line.StartsWith("%%Page:", StringComparison.Ordinal))
				{
					var page = m_document.StartNewPage(m_parser.LanguageClass, m_document.DefaultFormat, m_document.DefaultXDPI, m_document.DefaultYDPI);
					page.PosStart = position;
					page.CreateReason = "PS-Page";
				}
				else if (line.StartsWith("%%Pages:", StringComparison.Ordinal))
				{
					// Offset 8 is the length of "%%Pages:"; a word that is not an integer leaves
					// the earlier count.
					if (int.TryParse(Word(line, 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out int pages)) m_declaredPages = pages;
				}
				else if (line.StartsWith("%%DocumentMedia:", StringComparison.Ordinal))
				{
					// %%DocumentMedia: name width height weight colour type, sizes in points
					var words = line.Substring(16).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (words.Length >= 3 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double w) && double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double h))
					{
						// Converts points to centimetres: 595 x 842 pt gives about 20.99 x 29.70.
						m_document.DefaultFormat = PageFormat.FromSize(w * 2.54 / 72, h * 2.54 / 72);
					}
				}
				else if (line.StartsWith("%%Orientation:", StringComparison.Ordinal))
				{
					// Only the exact word Landscape counts; any other word, or none, means
					// portrait.
					bool landscape = Word(line, 14) == "Landscape";
					m_document.MetaSetBool("LANDSCAPE", landscape);
					if (m_document.DefaultFormat.IsLandscape != landscape) m_document.DefaultFormat = m_document.DefaultFormat.SwitchOrientation();
				}
				else if (line.StartsWith("%%BeginFeature: *Duplex", StringComparison.Ordinal))
				{
					// Offset 23 skips "%%BeginFeature: *Duplex". Any value but None turns duplex
					// on, an empty word included.
					m_document.Duplex = Word(line, 23) != "None";
				}
				else if (line.StartsWith("%%EOF", StringComparison.Ordinal))
				{
					m_eof = true;
				}
				else if (!line.StartsWith("%", StringComparison.Ordinal))
				{
					// Only lines without a leading % reach the page device search; other comments
					// are skipped.
					PageDevice(line);
				}
				// The position after ReadLine is the start of the next line.
				position = m_stream.Position;
			}

			if (!m_eof)
			{
				this.LastError = "Unexpected end of file: %%EOF expected";
				this.LastErrorLine = m_line;
				this.LastErrorPos = m_stream.Position;
				this.LastErrorCode = (long)JobParseErrorCode.EOFError;
				m_document.ParseError.AddMessage(false, JobParseErrorCode.EOFError, this.LastError, null, m_stream.Position, "PostScript");
			}
			return true;
		}

		/// <summary>Copies, duplex and colours set by the program itself</summary>
		private void PageDevice(string line)
		{
			int copies = Number(line, "/NumCopies");
			// /#copies is read only when /NumCopies is absent or has no integer after it.
			if (copies < 0) copies = Number(line, "/#copies");
			// A zero or negative count leaves NbCopies unchanged.
			if (copies > 0) m_document.NbCopies = copies;

			// If one line holds both, Duplex true wins.
			if (line.IndexOf("/Duplex true", StringComparison.Ordinal) >= 0) m_document.Duplex = true;
			else if (line.IndexOf("/Duplex false", StringComparison.Ordinal) >= 0) m_document.Duplex = false;

			// Once colour is found, later setrgbcolor lines are not parsed.
			if (!m_document.ColorFound && line.EndsWith("setrgbcolor", StringComparison.Ordinal))
			{
				var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				// The three words before the operator are scaled by 255 and truncated: "0.5 0.5
				// 0.5 setrgbcolor" gives 127, 127, 127 for ColorIsGray.
				if (words.Length >= 4
					&& double.TryParse(words[words.Length - 4], NumberStyles.Float, CultureInfo.InvariantCulture, out double r)
					&& double.TryParse(words[words.Length - 3], NumberStyles.Float, CultureInfo.InvariantCulture, out double g)
					&& double.TryParse(words[words.Length - 2], NumberStyles.Float, CultureInfo.InvariantCulture, out double b)
					&& !KTL.ColorIsGray((int)(r * 255), (int)(g * 255), (int)(b * 255)))
				{
					m_document.ColorFound = true;
					// The open page, if any, is marked too.
					if (m_document.CurrentPage != null)
					{
						m_document.CurrentPage.ColorFound = true;
						m_document.CurrentPage.ColorReason = "setrgbcolor";
					}
				}
			}
		}

		/// <summary>The integer that follows a key on the line, or -1</summary>
		private static int Number(string line, string key)
		{
			int i = line.IndexOf(key, StringComparison.Ordinal);
			if (i < 0) return -1;
			// Reads the word right after the key: "/NumCopies 3 def" gives 3, but "/NumCopies 3>>"
			// gives -1, because "3>>" does not parse.
			return int.TryParse(Word(line, i + key.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : -1;
		}

		/// <summary>First word of the line from an offset</summary>
		private static string Word(string line, int offset)
		{
			// Clamping the offset gives an empty word for a line shorter than the offset, instead
			// of an exception.
			var words = line.Substring(Math.Min(offset, line.Length)).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			return words.Length > 0 ? words[0] : string.Empty;
		}
	}
}
