using System;
using System.IO;
using System.Text;

namespace Renvolia.Serialization.Csv
{
	/// <summary>Writes CSV lines to a text writer or a file</summary>
	public sealed class CsvStreamWriter : CsvWriter
	{
		private TextWriter? m_writer;
		private readonly bool m_closeWriter;

		/// <param name="target">Flavour of CSV</param>
		/// <param name="writer">Output</param>
		/// <param name="closeWriter">If true, closing this writer closes <paramref name="writer"/></param>
		public CsvStreamWriter(CsvTarget target, TextWriter writer, bool closeWriter = true)
		{
			m_writer = writer ?? throw new ArgumentNullException(nameof(writer));
			m_closeWriter = closeWriter;
			m_target = target;
			Reset();
		}

		/// <param name="target">Flavour of CSV</param>
		/// <param name="path">Path of the file (UTF-8)</param>
		/// <param name="append">If true, the lines are added at the end of an existing file</param>
		public CsvStreamWriter(CsvTarget target, string path, bool append = false)
			: this(target, new StreamWriter(path, append, Encoding.UTF8), true)
		{ }

		/// <summary>Writes the header line, if headers were set</summary>
		public override void Start()
		{
			if (!string.IsNullOrEmpty(m_header)) m_writer?.WriteLine(m_header);
		}

		/// <summary>Writes the current line</summary>
		public override void Commit()
		{
			m_writer?.WriteLine(this.CurrentLine);
			base.Commit();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && m_writer != null)
			{
				if (m_closeWriter) m_writer.Dispose(); else m_writer.Flush();
				m_writer = null;
			}
			base.Dispose(disposing);
		}
	}
}
